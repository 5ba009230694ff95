/*
 * Turns every active player a quarter turn to the right, using the same timer, filtering and
 * end-of-step commit as the left turn but the opposite rotation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ActionTurnRight : Action
{
    [NonSerialized]
    public List<Player> turningPlayers;
    public float animDuration;
    [NonSerialized]
    public float animTimer;

    public override void OnStartSimulation()
    {
        turningPlayers = GameManager.instance.GetPlayerOrderedList();
        for (int i = 0; i < turningPlayers.Count; i++)
        {
            // Inactive players are dropped; i-- rechecks the slot the next player shifted into.
            if (!turningPlayers[i].activate)
            {
                turningPlayers.RemoveAt(i);
                i--;
            }
        }

        animTimer = 0;
    }

    public override void OnEndSimulation()
    {
        for (int i = 0; i < turningPlayers.Count; i++)
        {
            // Written only after the animation; until then OnUpdateSimulation keeps reading the
            // old facingDir as its starting rotation.
            turningPlayers[i].facingDir = GetNewDir(turningPlayers[i].facingDir);
        }
        turningPlayers.Clear();
        turningPlayers = null;
    }

    public override bool OnUpdateSimulation()
    {
        animTimer += Time.deltaTime;
        animTimer = Mathf.Clamp(animTimer, 0, animDuration);
        float t = animTimer / animDuration;

        for (int i = 0; i < turningPlayers.Count; i++)
        {
            // Grid direction (x, y) becomes world (x, 0, y), so LookRotation turns the player
            // about the vertical axis.
            Vector3 oldDir = new Vector3(turningPlayers[i].facingDir.x, 0, turningPlayers[i].facingDir.y);
            Vector2 newDir = GetNewDir(turningPlayers[i].facingDir);
            Vector3 newDir3 = new Vector3(newDir.x, 0, newDir.y);

            Quaternion oldRot = Quaternion.LookRotation(oldDir);
            Quaternion newRot = Quaternion.LookRotation(newDir3);
            turningPlayers[i].transform.rotation = Quaternion.Lerp(oldRot, newRot, t);
        }

        return animTimer >= animDuration;
    }

    public Vector2 GetNewDir(Vector2 oldDir)
    {
        // Quarter turn clockwise: (1,0) becomes (0,-1), and (0,1) becomes (1,0).
        return new Vector2(oldDir.y, - oldDir.x);
    }
}
