/*
 * Resolves a shooting step in which each active player fires along its facing direction and hits
 * the first player in that line. Start picks the shooters and shows their shoot objects, update
 * runs a timer up to animDuration, and end resolves the hits and kills the targets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ActionShoot : Action
{
    [NonSerialized]
    public List<Player> shootingPlayers;
    public float animDuration;
    [NonSerialized]
    public float animTimer;

    public override void OnStartSimulation()
    {
        shootingPlayers = GameManager.instance.GetPlayerOrderedList();
        for (int i = 0; i < shootingPlayers.Count; i++)
        {
            // RemoveAt shifts later players down one slot, so i-- makes the loop recheck the same
            // index.
            if (!shootingPlayers[i].activate)
            {
                shootingPlayers.RemoveAt(i);
                i--;
            }
        }

        for (int i = 0; i < shootingPlayers.Count; i++)
        {
            shootingPlayers[i].shootObj.SetActive(true);
        }

        animTimer = 0;
    }

    public override void OnEndSimulation()
    {
        List<Player> diedPlayers = new();
        // All targets are gathered before any OnKill runs, so each shot is judged against the
        // board as it stood, whatever the list order.
        for (int i = 0; i < shootingPlayers.Count; i++)
        {
            Player shotPlayer = GetShotPlayer(shootingPlayers[i]);
            if (shotPlayer != null)
            {
                diedPlayers.Add(shotPlayer);
            }
        }

        for (int i = 0; i < shootingPlayers.Count; i++)
        {
            shootingPlayers[i].shootObj.SetActive(false);
        }

        for (int i = 0; i < diedPlayers.Count; i++)
        {
            diedPlayers[i].OnKill();
        }

        diedPlayers.Clear();
        diedPlayers = null;
        shootingPlayers.Clear();
        shootingPlayers = null;
    }

    public override bool OnUpdateSimulation()
    {
        animTimer += Time.deltaTime;
        // Clamped so the timer stops at animDuration and the step reports done.
        animTimer = Mathf.Clamp(animTimer, 0, animDuration);

        return animTimer >= animDuration;
    }

    public Player GetShotPlayer(Player shootingPlayer)
    {
        // Walks tile by tile in the shooter's facing direction until GetTileInDir returns null,
        // returning the first player met or null.
        Tile destination = LevelManager.instance.GetTileInDir(shootingPlayer.playerTile,shootingPlayer.facingDir);
        while (destination != null)
        {
            if (destination.player != null)
            {
                return destination.player;
            }
            destination = LevelManager.instance.GetTileInDir(destination, shootingPlayer.facingDir);
        }

        return null;
    }

}
