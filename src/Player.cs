/*
 * Networked player for Fusion. On spawn, the state authority assigns the id, lobby state and a
 * random colour. Every client then parents the player under the players object and sets up its
 * lobby visuals. Ready-up goes from any client to the state authority through RPCReadyUpSend,
 * which then broadcasts RPCReadyUp to every peer. During play the local player toggles bits in
 * playerBitMask, one bit per chosen player id, and StartSimulationState reads such a mask to set
 * activate. MovePlayer keeps the tile's occupant and the player's own tile reference pointing at
 * each other.
 */
using System;
using UnityEngine;
using Fusion;

public class Player : NetworkBehaviour
{
    [Networked]
    public int id { get; set; }

    [Networked]
    public Color32 playerColor { get; set; }

    [Networked]
    public PlayerState state { get; set; }

    [NonSerialized]
    public Tile playerTile;

    [NonSerialized]
    public Vector2 facingDir;

    public GameObject body;
    public GameObject selectedObj;
    public GameObject shootObj;
    public GameObject readyObj;

    [NonSerialized]
    public int playerBitMask;

    [NonSerialized]
    public bool activate;

    public override void Spawned()
    {
        if (Object.HasStateAuthority)
        {
            // Only the state authority writes the networked fields here; other peers receive the
            // replicated values.
            id = GameManager.instance.GetNewId();
            state = PlayerState.Lobby;

            // Unity's integer Random.Range excludes its upper bound, so each channel falls in
            // 0..254; alpha is always opaque.
            playerColor = new Color32
                (
                (byte)UnityEngine.Random.Range(0, 255),
                (byte)UnityEngine.Random.Range(0, 255),
                (byte)UnityEngine.Random.Range(0, 255),
                255
                );
        }

        if (Object.HasInputAuthority)
        {
            // PlayerButtonPressed reads localPlayer to check the local player's state.
            GameManager.instance.localPlayer = this;
        }

        // Runs on every peer, not only the authority, so each client places its own copy of the
        // player in the scene.
        transform.SetParent(GameManager.instance.playersObj.transform);
        transform.position = Vector3.zero;

        InitLobbyOnNewClient();
    }

    [Rpc(sources: RpcSources.All, targets: RpcTargets.StateAuthority)]
    public void RPCChangeState(PlayerState newState)
    {
        state = newState;
    }

    public void InitLobbyOnNewClient()
    {
        readyObj.SetActive(state == PlayerState.Ready);

        GameManager.instance.SetPlayerInLobby(this);

        body.GetComponent<SetPlayerColor>().SetColor(playerColor);
    }

    public void OnReadyUpEvent(bool ready)
    {
        RPCReadyUpSend(ready);
    }

    [Rpc(sources: RpcSources.All, targets: RpcTargets.StateAuthority)]
    public void RPCReadyUpSend(bool ready)
    {
        // Ready toggles are ignored once the game has left the lobby.
        if (GameManager.instance.gameState != GameState.Lobby)
        {
            return;
        }

        // The authority sets state first and then broadcasts, so every peer, including the
        // authority, also switches the ready marker.
        state = ready ? PlayerState.Ready : PlayerState.Lobby;

        RPCReadyUp(ready);
    }

    [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
    public void RPCReadyUp(bool ready)
    {
        state = ready ? PlayerState.Ready : PlayerState.Lobby;
        readyObj.SetActive(ready);
    }

    public void OnStartGame(Tile startGameTile, Vector2 stardGameDir)
    {
        MovePlayer(startGameTile);
        RotateTowards(stardGameDir);

        readyObj.SetActive(false);
    }

    public void MovePlayer(Tile t)
    {
        // The old tile is cleared only if it still points at this player, so a tile that another
        // player has since entered keeps its occupant.
        if (playerTile != null && playerTile.player == this)
        {
            playerTile.PlayerLeft();
        }

        playerTile = t;

        // A null tile, as OnKill passes, leaves the player on no tile and does not move the
        // transform.
        if(playerTile != null)
        {
            playerTile.PlayerEnter(this);

            transform.position = t.GetPlayerPos();
        }
    }

    public void RotateTowards(Vector2 dir)
    {
        facingDir = dir;
        // Maps the 2D direction onto the XZ plane; for example, (0,1) becomes (0,0,1), so the
        // player faces +Z.
        Vector3 v = new Vector3(dir.x, 0f, dir.y);

        transform.rotation = Quaternion.LookRotation(v, transform.up);
    }

    public void StartPlayerInputState()
    {
        // Each input phase starts with no players selected, and the page visuals are reset to
        // match.
        playerBitMask = 0;
        (PageManager.instance.GetPageByName("PageGame") as PageGame).SetVisualsFromMask(playerBitMask);
    }

    public void PlayerButtonPressed(int playerID)
    {
        // Selection only happens while both the local player and the target are in the Game state.
        if (
            GameManager.instance.localPlayer.state != PlayerState.Game ||
            GameManager.instance.GetPlayerById(playerID).state != PlayerState.Game
            )
        {
            return;
        }

        // toggle mask
        playerBitMask ^= 1 << playerID;

        (PageManager.instance.GetPageByName("PageGame") as PageGame).SetVisualsFromMask(playerBitMask);

        // For playerID 3, a first press turns the mask from 0 into 8, so bit 3 is 1 and the target
        // is selected; a second press turns it back to 0 and deselects it.
        GameManager.instance.GetPlayerById(playerID).SetSelect((playerBitMask >> playerID & 1) == 1);
    }

    public void AllPlayersEndPlayerInputState()
    {
        SetSelect(false);
    }

    public void SetSelect(bool selected)
    {
        selectedObj.SetActive(selected);
    }

    public void StartSimulationState(int mask)
    {
        if(state != PlayerState.Game)
        {
            activate = false;
            return;
        }

        // For an id of 2 and a mask of 0b0100, activate is true; players not in the Game state are
        // never activated.
        activate = ((mask >> id & 1) == 1);
    }

    public void OnKill()
    {
        // A killed player becomes a spectator, frees its tile through MovePlayer(null) and hides
        // its body.
        state = PlayerState.Spectator;
        MovePlayer(null);
        RotateTowards(Vector2.up);

        body.gameObject.SetActive(false);
    }
}
