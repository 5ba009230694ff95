/*
 * Scene-wide singleton that finds key scene objects by name. Awake sets instance, and
 * GetReferences sets it again before filling every field through GameObject.Find. The fields are
 * not serialized, so they stay null until GetReferences runs.
 */
using System;
using UnityEngine;

public class SceneReferences : MonoBehaviour
{
    public static SceneReferences instance;

    [NonSerialized]
    public GameObject lobbyCameraObject;

    [NonSerialized]
    public GameObject lobbyPositionsObj;

    [NonSerialized]
    public GameObject playersObj;

    [NonSerialized]
    public GameObject levelObj;

    [NonSerialized]
    public GameObject actionObjContainer;

    [NonSerialized]
    public GameObject crtActionObjContainer;

    [NonSerialized]
    public GameObject winnerObj;

    [NonSerialized]
    public GameObject deadObj;

    [NonSerialized]
    public Camera mainCamera;

    public void Awake()
    {
        instance = this;
    }

    public void GetReferences()
    {
        instance = this;

        // GameObject.Find returns null when no active object has the name, so each of these fields
        // can end up null.
        lobbyCameraObject = GameObject.Find("LobbyCameraObj");
        lobbyPositionsObj = GameObject.Find("LobbyPositionsObj");
        playersObj = GameObject.Find("PlayersObj");
        levelObj = GameObject.Find("LevelTilesObj");
        actionObjContainer = GameObject.Find("ActionObjContainer");
        crtActionObjContainer = GameObject.Find("CrtActionObjContainer");
        winnerObj = GameObject.Find("WinnerObj");
        deadObj = GameObject.Find("DeadObj");
        // The Camera is read straight from the result of Find, so this line needs an active object
        // named MainCamera to be present.
        mainCamera = GameObject.Find("MainCamera").GetComponent<Camera>();
    }
}
