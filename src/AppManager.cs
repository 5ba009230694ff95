/*
 * Sets up the app on Start, forwards each frame to PageManager, and shuts everything down once a
 * quit has been requested.
 */
using System;
using UnityEngine;

public class AppManager : MonoBehaviour
{
    public static AppManager instance;
    [NonSerialized]
    public bool shouldQuit;
    
    public void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        shouldQuit = false;

        SceneReferences.instance.GetReferences();
        PageManager.instance.OnInit();
        ServerLogic.instance.OnInit();
    }

    public void LogQuit()
    {
        shouldQuit = true;
    }

    public void OnQuit()
    {
        ServerLogic.instance.OnQuit();
        PageManager.instance.OnQuit();
        Application.Quit();
    }

    private void Update()
    {
        if (shouldQuit)
        {
            return;
        }
        PageManager.instance.OnUpdate();

        // Checked after the page update, so a LogQuit made during it quits at the end of the same
        // frame; the first check stops any later updates.
        if (shouldQuit)
        {
            OnQuit();
        }
    }

}
