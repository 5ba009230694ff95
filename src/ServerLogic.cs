/*
 * Manages the Fusion NetworkRunner lifecycle. JoinGame creates a runner from a prefab, registers
 * this object for callbacks and starts a session named after the room id on the active scene. If
 * the start fails or throws, it tells the connection loading page to abort and shuts the runner
 * down. isBusy keeps JoinGame and ShutdownRunner from overlapping. The server spawns the game
 * manager when its own player joins, and it accepts connection requests only while the lobby has
 * room.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fusion;
using Fusion.Sockets;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

public class ServerLogic : MonoBehaviour, INetworkRunnerCallbacks, IPublicFacingInterface
{
public static ServerLogic instance;

public GameObject networkRunnerPrefab;

[NonSerialized]
public NetworkRunner runner;

[NonSerialized]
public string roomId;

[NonSerialized]
public bool isBusy;

public GameObject gameManagerPrefab;

public void Awake()
{
    instance = this;
}

public void OnInit()
{
    runner = null;
    isBusy = false;
}

public void OnQuit()
{
    if (runner != null)
    {
        LeaveGame();
    }

    runner = null;
}

public async Task<bool> JoinGame(string roomId, GameMode mode)
{
    // Returns false at once while another join or a shutdown is in progress.
    if (isBusy)
    {
        return false;
    }

    isBusy = true;

    var go = Instantiate(networkRunnerPrefab);
    go.transform.SetParent(gameObject.transform);

    runner = go.GetComponent<NetworkRunner>();
    // ProvideInput lets this runner collect local input, and AddCallbacks routes runner events to
    // the methods below.
    runner.ProvideInput = true;
    runner.AddCallbacks(this);

    var sceneRef = SceneRef.FromIndex(SceneManager.GetActiveScene().buildIndex);

    this.roomId = roomId;

    try
    {
        // The pattern binds the StartGame result and tests it for failure in one condition.
        if (
            await runner.StartGame(new StartGameArgs()
            {
                GameMode = mode,
                SessionName = roomId,
                Scene = sceneRef,
                SceneManager = runner.GetComponent<NetworkSceneManagerDefault>()
            }
            ).ConfigureAwait(continueOnCapturedContext: true) is var result &&
            result.Ok == false)
        {
            var loadingPage = (PageManager.instance.GetPageByName("PageLoadConnection") as PageLoadConnection);
            loadingPage.mustAbort = true;

            // isBusy must be cleared before ShutdownRunner, because that method returns without
            // doing anything while isBusy is set.
            isBusy = false;
            ShutdownRunner();

            return false;
        }
    }
    catch
    {
        var loadingPage = (PageManager.instance.GetPageByName("PageLoadConnection") as PageLoadConnection);
        loadingPage.mustAbort = true;

        isBusy = false;
        ShutdownRunner();

        return false;
    }

    isBusy = false;
    return true;
}

public void OnPlayerJoined(NetworkRunner runner, PlayerRef player)
{
    // The check passes only on the server, for its own local player, so the game manager is
    // spawned once per session, by the host.
    if (runner.IsServer && player == runner.LocalPlayer)
    {
        runner.Spawn(gameManagerPrefab, Vector3.zero, Quaternion.identity);
    }
}

public void LeaveGame()
{
    // The game manager is told to despawn before the runner is shut down and the main page is
    // shown.
    GameManager.instance.OnDespawn();

    if (runner != null)
    {
        ShutdownRunner();
    }

    PageManager.instance.ReturnToPageMain();
}

/// <summary>
/// Declared async void, so callers cannot await it; isBusy stays true until Shutdown completes.
/// </summary>
public async void ShutdownRunner()
{
    if (isBusy)
    {
        return;
    }

    isBusy = true;

    if (runner.IsRunning)
    {
        // The runner's object is captured before the await so that this same object is destroyed
        // afterwards; roomId is cleared whether or not the runner was running.
        GameObject runnerObj = runner.gameObject;
        await runner.Shutdown();
        Destroy(runnerObj);
    }

    roomId = "";

    isBusy = false;
}

public string GenerateNewRoomId()
{
    return GenerateRandomID(6);
}

public string GenerateRandomID(int length)
{
    char[] stringChars = new char[length];

    for (int i = 0; i < length; i++)
    {
        // Each character is chosen from 36 symbols, with an index from 0 to 35 because the upper
        // bound is exclusive; six characters give 36^6, about 2.18 billion, possible ids.
        stringChars[i] = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[Random.Range(0, "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".Length)];
    }

    return new string(stringChars);
}


public void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token)
{
    if (CanPlayerJoin())
    {
        request.Accept();
    }
    else
    {
        Debug.Log("Connection refused: room full");
        request.Refuse();
    }
}

public bool CanPlayerJoin()
{
    // With maxPlayerCount 4, a fourth player is accepted when 3 are present and a fifth is
    // refused; any join is refused once the game has left the lobby.
    return GameManager.instance.playerRefDict.Count < GameManager.instance.maxPlayerCount && GameManager.instance.gameState == GameState.Lobby;
}

/// <summary>
/// The empty handlers below are required by INetworkRunnerCallbacks.
/// </summary>
public void OnPlayerLeft(NetworkRunner runner, PlayerRef player)
{
}

public void OnInput(NetworkRunner runner, NetworkInput input)
{
}

public void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input)
{
}

public void OnConnectedToServer(NetworkRunner runner)
{
}

public void OnDisconnectedFromServer(NetworkRunner runner, NetDisconnectReason reason)
{
}

public void OnShutdown(NetworkRunner runner, ShutdownReason reason)
{
}

public void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason)
{
}

public void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message)
{
}

public void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList)
{
}

public void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data)
{
}

public void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken)
{
}

public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, ArraySegment<byte> data)
{
}

public void OnSceneLoadDone(NetworkRunner runner)
{
}

public void OnSceneLoadStart(NetworkRunner runner)
{
}

public void OnObjectExitAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player)
{
}

public void OnObjectEnterAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player)
{
}

public void OnReliableDataProgress(NetworkRunner runner, PlayerRef player, ReliableKey key, float progress)
{
}

}
