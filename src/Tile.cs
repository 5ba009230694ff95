/*
 * Board tile that places itself on the level grid, tracks the one player standing on it and swaps
 * its visual child for a prefab chosen by type. TileTypePrefabs lists the candidate prefabs for
 * each type, and one is picked with the game manager's gameRng. ApplyTileEffect kills the occupant
 * when the tile is a hole.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class TileTypePrefabs
{
    public TileType type;
    public List<GameObject> tilePrefabs;
}

public class Tile : MonoBehaviour
{
    [NonSerialized]
    public Vector2 pos;

    [NonSerialized]
    public TileType type;

    [NonSerialized]
    public Player player;

    public List<TileTypePrefabs> tilePrefabs;

    public void OnStartGame(Vector2 tilePos)
    {
        pos = tilePos;
        transform.SetParent(LevelManager.instance.levelObj.transform);
        // Grid to world: pos (2,3) with a tileSize of (1.5,1.5) gives (3,0,4.5).
        transform.position = new Vector3(tilePos.x * LevelManager.instance.tileSize.x, 0f, tilePos.y * LevelManager.instance.tileSize.y);
        type = TileType.Empty;
        SetObj(type);
        // A new game starts with an empty tile and no occupant.
        player = null;
    }

    public void SetType(TileType newType)
    {
        type = newType;
        SetObj(type);
    }

    public void OnEndGame()
    {
    }

    public bool CanPlayerEnter()
    {
        return player == null;
    }

    public void PlayerEnter(Player newPlayer)
    {
        player = newPlayer;
    }

    public void PlayerLeft()
    {
        player = null;
    }

    public Vector3 GetPlayerPos()
    {
        // The player stands half a tile height above the tile's origin.
        return transform.position + Vector3.up * LevelManager.instance.tileHeight / 2f;
    }

    public void SetObj(TileType type)
    {
        // Only the first child is removed; because Destroy is deferred, the old child still counts
        // until the end of the frame.
        if (transform.childCount != 0)
        {
            Destroy(transform.GetChild(0).gameObject);
        }

        var ps = Instantiate(GetPrefabDromType(type));
        ps.transform.SetParent(transform);
        ps.transform.localPosition = Vector3.zero;
        ps.transform.localScale = Vector3.one;
    }

    public GameObject GetPrefabDromType(TileType type)
    {
        TileTypePrefabs element = null;
        
        // The first entry whose type matches wins; if there is none, null is returned.
        for(int i = 0; i < tilePrefabs.Count; i++)
        {
            if(tilePrefabs[i].type == type)
            {
                element = tilePrefabs[i];
                break;
            }
        }
        if(element == null)
        {
            return null;
        }

        // Next's upper bound is exclusive, so any prefab in the list can be chosen.
        int rng = GameManager.instance.gameRng.Next(0, element.tilePrefabs.Count);
        return element.tilePrefabs[rng];
    }

    public void ApplyTileEffect()
    {
        if (player == null)
        {
            return;
        }

        if (type == TileType.Hole)
        {
            player.OnKill();
        }
    }
}
