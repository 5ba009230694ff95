/*
 * Resolves a simultaneous move step on the grid. Start plans one step forward for every player and
 * cancels head-on swaps, steps with no tile ahead and any two players ending on one tile, then
 * labels each plan Move, Fail or None. Update animates the planned motion, and end commits only
 * the Move results through MovePlayer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Per-player plan: destination is the tile actually taken, or null to stay; virtualDestination is
/// where the animation heads, kept even for a failed move so it can bump toward it.
/// </summary>
public class PlayerMoveData
{
    public Player player;
    public Tile virtualDestination;
    public Tile destination;
    public MoveType moveType;

    /// <summary>
    /// moveType is left at its default value; the start step treats NotSet as still unresolved.
    /// </summary>
    public PlayerMoveData(Player player)
    {
        this.player = player;
    }
}

public class ActionMove : Action
{
    [NonSerialized]
    public List<PlayerMoveData> playerData;
    public float animDuration;
    [NonSerialized]
    public float animTimer;

    public override void OnStartSimulation()
    {
        playerData = new();
        List<Player> players = GameManager.instance.GetPlayerOrderedList();

        for (int i = 0; i < players.Count; i++)
        {
            playerData.Add(new PlayerMoveData(players[i]));
        }

        for (int i = 0; i < playerData.Count; i++)
        {
            if (!playerData[i].player.activate)
            {
                playerData[i].moveType = MoveType.None;
            }

            // The rules below only replace NotSet, so the earliest reason found for a player
            // stays.
            Vector2 p = playerData[i].player.facingDir;
            Tile destination = LevelManager.instance.GetTileInDir(playerData[i].player.playerTile, p);
            
            if (destination == null)
            {
                // This writes activate on the Player itself, which the shoot and turn actions read
                // to skip the player.
                playerData[i].player.activate = false;
                if (playerData[i].moveType == MoveType.NotSet)
                {
                    playerData[i].moveType = MoveType.None;
                }
            }

            // Head-on case: the tile ahead holds a player whose own next tile is this player's
            // tile.
            if (destination != null && destination.player != null && 
            LevelManager.instance.GetTileInDir(destination.player.playerTile, destination.player.facingDir) == playerData[i].player.playerTile)
            {
                playerData[i].player.activate = false;
                if (playerData[i].moveType == MoveType.NotSet)
                {
                    playerData[i].moveType = MoveType.Fail;
                }
            }

            if (playerData[i].moveType != MoveType.None)
            {
                playerData[i].virtualDestination = destination;
            }
            if (playerData[i].player.activate)
            {
                playerData[i].destination = destination;
            }
            else
            {
                playerData[i].destination = null;
            }
        }

        // Resolve collisions
        bool solved = false;
        // Each pass compares where every pair would stand after the step, its destination or else
        // its current tile, and cancels both on a match. It repeats because a cancelled player now
        // holds its own tile: if A aims at B's tile and B stays, A is cancelled, and a C aiming at
        // A's tile clashes only on the next pass.
        while (!solved)
        {
            solved = true;
            for (int i = 0; i < playerData.Count; i++)
            {
                Tile d1 = playerData[i].destination != null ? playerData[i].destination : playerData[i].player.playerTile;

                for (int j = 0; j < playerData.Count; j++)
                {
                    if (i != j)
                    {
                        Tile d2 = playerData[j].destination != null ? playerData[j].destination : playerData[j].player.playerTile;
                        if (d1 == d2 && d1 != null)
                        {
                            playerData[i].destination = null;
                            if (playerData[i].moveType == MoveType.NotSet)
                            {
                                playerData[i].moveType = MoveType.Fail;
                            }

                            playerData[j].destination = null;
                            if (playerData[j].moveType == MoveType.NotSet)
                            {
                                playerData[j].moveType = MoveType.Fail;
                            }
                            solved = false;
                        }
                    }
                }
            }
        }

        // Anyone left unresolved passed every check and moves.
        for (int i = 0; i < playerData.Count; i++)
        {
            if (playerData[i].moveType == MoveType.NotSet)
            {
                playerData[i].moveType = MoveType.Move;
            }
        }

        animTimer = 0;
    }

    public override void OnEndSimulation()
    {
        for (int i = 0; i < playerData.Count; i++)
        {
            // Fail and None plans leave the player on its tile.
            if (playerData[i].destination != null && playerData[i].moveType == MoveType.Move)
            {
                playerData[i].player.MovePlayer(playerData[i].destination);
            }
        }
        playerData.Clear();
        playerData = null;
    }

    public override bool OnUpdateSimulation()
    {
        animTimer += Time.deltaTime;
        animTimer = Mathf.Clamp(animTimer, 0, animDuration);
        float t = animTimer / animDuration;

        for (int i = 0; i < playerData.Count; i++)
        {
            if (playerData[i].virtualDestination != null)
            {
                // The animation runs from the current tile; playerTile changes only when
                // MovePlayer runs in the end step.
                Vector3 start = playerData[i].player.playerTile.GetPlayerPos();
                Vector3 end = playerData[i].virtualDestination.GetPlayerPos();
                if (playerData[i].moveType == MoveType.Move)
                {
                    playerData[i].player.transform.position = GetMoveAnimPos(start, end, t);
                }
                else if (playerData[i].moveType == MoveType.Fail)
                {
                    playerData[i].player.transform.position = GetFailAnimPos(start, end, t);
                }
            }
        }
        return animTimer >= animDuration;
    }

    public Vector3 GetMoveAnimPos(Vector3 start, Vector3 end, float t)
    {
        return Vector3.Lerp(start, end, t);
    }

    public Vector3 GetFailAnimPos(Vector3 start, Vector3 end, float t)
    {
        // Fail goes halfway and back: at t = 0.5 both branches give the midpoint, at t = 0.75 the
        // second gives a point a quarter of the way from start, and at t = 1 it returns to start.
        if (t <= 0.5f)
        {
            return Vector3.Lerp(start, end, t);
        }
        return Vector3.Lerp(end, start, t);
    }
}
