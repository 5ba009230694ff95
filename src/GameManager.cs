/*
 * Runs a networked, turn-based board game on Unity with Photon Fusion. The state-authority peer
 * spawns a Player for each joining PlayerRef, starts the game once every player is Ready, and
 * sends a random seed so every peer builds the same board and places players the same way. Each
 * round then runs through the networked gameFlowState: a timed input phase, then each living peer
 * sends its input bitmask to the host, which combines them into animBitMask. Every peer then plays
 * the simulation and reports back, and the host either ends the game or starts the next round.
 * Frame-driven Update calls the server and local steps, and RPCs move between phases.
 */
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

public class GameManager : NetworkBehaviour, IPlayerJoined, IPlayerLeft
{
    /// <summary>
    /// Singleton set in Awake and cleared in OnDespawn; other code reaches the manager through it.
    /// </summary>
    public static GameManager instance;

    /// <summary>
    /// Maps each connection to its spawned Player, holding at most 7 entries, and only the state
    /// authority changes it. Host-side counts for starting, leaving and ending a round are all read
    /// from here.
    /// </summary>
    [Networked, Capacity(7)] public NetworkDictionary<PlayerRef, Player> playerRefDict => default;
    public NetworkPrefabRef playerPrefabRef;

    [NonSerialized] public GameObject playersObj;

    //server
    [Networked] public GameState gameState { set; get; }
    [Networked] public GameFlowState gameFlowState { set; get; }

    /// <summary>
    /// Seeded from CreateGameData.rngSeed on every peer, so the same draws in the same order give
    /// the same results everywhere.
    /// </summary>
    [NonSerialized] public System.Random gameRng;

    //local
    [NonSerialized] public Player localPlayer;

    [NonSerialized] public Camera mainCamera;

    [NonSerialized] public GameObject lobbyCameraObject;
    [NonSerialized] public GameObject lobbyPositionsObj;

    /// <summary>
    /// Next value handed out by GetNewId.
    /// </summary>
    [Networked] public int idIndex { set; get; }

    //server
    [Networked] public float playerInputTimer { set; get; }
    /// <summary>
    /// Length in seconds of each input phase, copied into playerInputTimer when a round starts.
    /// </summary>
    public float playerInputStateDuration;

    /// <summary>
    /// Scene references are pulled here, before Spawned, because Spawned already uses winerObj and
    /// deadObj.
    /// </summary>
    public void Awake()
    {
        instance = this;
        GetObjectsFromSchene();
    }

    /// <summary>
    /// Needs SceneReferences.instance to exist before this object wakes.
    /// </summary>
    public void GetObjectsFromSchene()
    {
        playersObj = SceneReferences.instance.playersObj;

        mainCamera = SceneReferences.instance.mainCamera;

        lobbyCameraObject = SceneReferences.instance.lobbyCameraObject;
        lobbyPositionsObj = SceneReferences.instance.lobbyPositionsObj;

        winerObj = SceneReferences.instance.winnerObj;
        deadObj = SceneReferences.instance.deadObj;
    }

    /// <summary>
    /// Only the state authority sets the starting networked state. Every peer parents the object,
    /// hides both end screens, initialises the level and action managers and moves the camera to
    /// the lobby view.
    /// </summary>
    public override void Spawned()
    {
        if (Object.HasStateAuthority)
        {
            gameState = GameState.Lobby;
            gameFlowState = GameFlowState.None;
            idIndex = 0;
        }
        transform.SetParent(ServerLogic.instance.transform.parent);
        winerObj.SetActive(false);
        deadObj.SetActive(false);

        LevelManager.instance.OnInit();
        ActionManager.instance.OnInit();

        SetUpLobby();
    }

    public void OnDespawn()
    {
        LevelManager.instance.OnDespawn();
        ActionManager.instance.OnDespawn();

        instance = null;
    }

    /// <summary>
    /// Runs every frame. Once noActivity is set, nothing runs. After RPCEndGame, only the
    /// end-screen countdown runs. Otherwise the host runs its phase logic and then every peer runs
    /// its local phase logic.
    /// </summary>
    public void Update()
    {
        if(noActivity)
        {
            return;
        }

        if (isOver == true)
        {
            UpdateEndGame();
            return;
        }

        if (Object.HasStateAuthority)
        {
            FixedUpdateServer();
        }
        FixedUpdateLocal();
    }

    /// <summary>
    /// In the lobby the host only checks whether to start. In game, it only counts down the input
    /// timer during PlayerInput.
    /// </summary>
    public void FixedUpdateServer()
    {
        if (gameState == GameState.Lobby)
        {
            CheckStartGame();
            return;
        }

        if(gameFlowState == GameFlowState.PlayerInput)
        {
            UpdatePlayerInputState();
        }
    }

    /// <summary>
    /// WaitForInput sends this peer's input once, and WaitForAnim drives the local simulation.
    /// </summary>
    public void FixedUpdateLocal()
    {
        if (gameFlowState == GameFlowState.WaitForInput)
        {
            UpdateLocalWaitForInputState();
            return;
        }

        if (gameFlowState == GameFlowState.WaitForAnim)
        {
            UpdateLocalSimulation();
            return;
        }
    }

    #region Lobby
    public void SetUpLobby()
    {
        mainCamera.transform.position = lobbyCameraObject.transform.position;
        mainCamera.transform.rotation = lobbyCameraObject.transform.rotation;
    }

    /// <summary>
    /// Only the host spawns the player object, giving input authority to the joining connection,
    /// and records it in playerRefDict.
    /// </summary>
    public void PlayerJoined(PlayerRef playerRef)
    {
        if (Object.HasStateAuthority)
        {
            NetworkObject player = ServerLogic.instance.runner.Spawn(playerPrefabRef, Vector3.zero, Quaternion.identity, playerRef);
            Player playerComp = player.GetComponent<Player>();
            playerRefDict.Add(playerRef, playerComp);
        }
    }
    /// <summary>
    /// After the game is over, the host stays until only it remains, then leaves too. This works
    /// with UpdateEndGame, which keeps the host in place while others are still connected. During
    /// play, each peer rebuilds its game buttons.
    /// </summary>
    public void PlayerLeft(PlayerRef playerRef)
    {
        if (Object.HasStateAuthority)
        {
            if(playerRefDict.TryGet(playerRef, out Player playerComp))
            {
                playerRefDict.Remove(playerRef);
                ServerLogic.instance.runner.Despawn(playerComp.Object);
            }

            if (isOver == true && gameState == GameState.Game)
            {
                if(playerRefDict.Count == 1)
                {
                    ServerLogic.instance.LeaveGame();
                }
            }
        }
        if(isOver == false && gameState == GameState.Game)
        {
            (PageManager.instance.GetPageByName("PageGame") as PageGame).RebuildButtons();
        }
    }

    /// <summary>
    /// Returns the value before the increment, so with idIndex at 0 this returns 0 and leaves
    /// idIndex at 1.
    /// </summary>
    public int GetNewId()
    {
        idIndex++;
        return idIndex - 1;
    }

    /// <summary>
    /// A lone player never starts a game. Otherwise one player who is not Ready blocks the start.
    /// </summary>
    public void CheckStartGame()
    {
        if (playerRefDict.Count == 1)
        {
            return;
        }

        foreach (KeyValuePair<PlayerRef, Player> item in playerRefDict)
        {
            if (item.Value.state != PlayerState.Ready)
            {
                return;
            }
        }

        StartGame();
    }

    /// <summary>
    /// The local player always takes child 0. For any other player, the loop takes the first child
    /// from index 1 with no player within 0.1 units of it. If every spot is taken, that player also
    /// falls back to child 0.
    /// </summary>
    public void SetPlayerInLobby(Player p)
    {
        GameObject obj=lobbyPositionsObj.transform.GetChild(0).gameObject;
        if(p != localPlayer)
        {
            for (int i = 1; i < lobbyPositionsObj.transform.childCount; i++)
            {
                Vector3 pos = lobbyPositionsObj.transform.GetChild(i).position;
                bool isOccupied = true;
                foreach (KeyValuePair<PlayerRef, Player> item in playerRefDict)
                {
                    if((item.Value.transform.position-pos).magnitude <= 0.1f)
                    {
                        isOccupied = false;
                        break;
                    }
                }

                if(isOccupied == true)
                {
                    obj = lobbyPositionsObj.transform.GetChild(i).gameObject;
                    break;
                }
            }
        }

        p.transform.position = obj.transform.position;
        p.transform.rotation = obj.transform.rotation;
    }

    /// <summary>
    /// Host only. It switches the networked state, marks every player as in game, then sends the
    /// board data to all peers.
    /// </summary>
    public void StartGame()
    {
        gameState = GameState.Game;
        gameFlowState = GameFlowState.PlayerInput;

        foreach (KeyValuePair<PlayerRef, Player> item in playerRefDict)
        {
            item.Value.state = PlayerState.Game;
        }

        RPCStartGame(GetGameData());
    }

    /// <summary>
    /// CreateGame must run before PlacePlayers, because placement reads the board and draws from
    /// gameRng.
    /// </summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    public void RPCStartGame(CreateGameData data)
    {
        CreateGame(data);
        PlacePlayers(data);

        (PageManager.instance.GetPageByName("PageLobby") as PageLobby).OnStartGame();

        gameFlowState = GameFlowState.PlayerInput;
        StartPlayerInputState();
    }

    /// <summary>
    /// Random.Range with int bounds excludes the maximum, so the seed lies in [int.MinValue,
    /// int.MaxValue - 1].
    /// </summary>
    public CreateGameData GetGameData()
    {
        CreateGameData toReturn = new CreateGameData();
        toReturn.boardSize = boardSize;
        toReturn.rngSeed = UnityEngine.Random.Range(int.MinValue,int.MaxValue);

        return toReturn;
    }

    public void CreateGame(CreateGameData data)
    {
        gameRng = new System.Random(data.rngSeed);

        LevelManager.instance.OnStartGame(data);
        LevelManager.instance.SetGameCamera(mainCamera.transform);

        ActionManager.instance.OnStartGame(data);
    }

    /// <summary>
    /// The viable list is rebuilt for each player. Each player takes one draw for the tile and a
    /// second for the facing, so every peer makes the same picks in the same order.
    /// </summary>
    public void PlacePlayers(CreateGameData data)
    {
        foreach (KeyValuePair<PlayerRef, Player> item in playerRefDict)
        {
            Vector2 brdSize = LevelManager.instance.boardSize;

            List<Tile> viableTile = new List<Tile>();
            for (int i = 0; i < brdSize.y; i++)
            {
                for (int j = 0; j < brdSize.x; j++)
                {
                    // The board is indexed column first, as board[x][y].
                    Tile tileToCheck = LevelManager.instance.board[j][i];
                    if(tileToCheck.type == TileType.Empty && tileToCheck.CanPlayerEnter())
                    {
                        viableTile.Add(tileToCheck);
                    }
                }
            }

            // Next(0, n) returns 0 to n-1, which covers every index of the list.
            Tile tile = viableTile[gameRng.Next(0, viableTile.Count)];
            Vector2 dir = LevelManager.instance.tileDirs[gameRng.Next(0, LevelManager.instance.tileDirs.Count)];

            item.Value.OnStartGame(tile, dir);
        }
    }

    #endregion

    #region Players
    /// <summary>
    /// Linear search; returns null if no player has that id.
    /// </summary>
    public Player GetPlayerById(int id)
    {
        foreach (KeyValuePair<PlayerRef, Player> item in playerRefDict)
        {
            if (item.Value.id == id)
            {
                return item.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Sorted by id in ascending order, so players with ids 2, 0 and 1 come out as 0, 1, 2.
    /// </summary>
    public List<Player> GetPlayerOrderedList()
    {
        List<Player> toRet = new List<Player>();
        
        foreach (KeyValuePair<PlayerRef, Player> item in playerRefDict)
        {
            toRet.Add(item.Value);
        }

        toRet.Sort((Player a, Player b) =>
        {
            return a.id.CompareTo(b.id);
        });

        return toRet;
    }

    /// <summary>
    /// Only players whose state is still Game count as living, and this count drives both input
    /// collection and the end-game check.
    /// </summary>
    public List<Player> GetLivingPlayerList()
    {
        List<Player> toRet = new List<Player>();
        foreach (KeyValuePair<PlayerRef, Player> item in playerRefDict)
        {
            if(item.Value.state == PlayerState.Game)
            {
                toRet.Add(item.Value);
            }
        }
        return toRet;
    }
    #endregion

    #region GameLoop

    //server
    //player input state
    public void StartPlayerInputState()
    {
        // Resets the countdown and reopens input, then tells every peer a new round has begun.
        playerInputTimer = playerInputStateDuration;
        gameFlowState = GameFlowState.PlayerInput;
        RPCStartPlayerInputState();
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    public void RPCStartPlayerInputState()
    {
        (PageManager.instance.GetPageByName("PageGame") as PageGame).RebuildButtons();
        // Clearing finishedAnimState lets UpdateLocalSimulation run again in the next WaitForAnim
        // phase.
        localPlayer.StartPlayerInputState();
        finishedAnimState = false;
    }

    /// <summary>
    /// The timer drops by each frame's deltaTime. Only a value below zero ends the phase, so
    /// exactly 0 waits one more frame.
    /// </summary>
    public void UpdatePlayerInputState()
    {
        playerInputTimer -= Time.deltaTime;
        if (playerInputTimer < 0.0f)
        {
            EndPlayerInputState();
        }
    }

    /// <summary>
    /// The timer is zeroed so it does not hold a negative leftover.
    /// </summary>
    public void EndPlayerInputState()
    {
        playerInputTimer = 0.0f;

        gameFlowState = GameFlowState.WaitForInput;
        StartWaitForInputState();
        RPCEndPlayerInputState();
    }

    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    public void RPCEndPlayerInputState()
    {
        // Eliminated peers return here and so never clear sentInput. Combined with the check in
        // UpdateLocalWaitForInputState, only living players send input, which matches the count
        // the host waits for.
        if (localPlayer.state != PlayerState.Game)
        {
            return;
        }

        (PageManager.instance.GetPageByName("PageGame") as PageGame).ResetPlayerInput();

        foreach (KeyValuePair<PlayerRef, Player> item in playerRefDict)
        {
            item.Value.AllPlayersEndPlayerInputState();
        }

        sentInput = false;
    }

    //wait for inputs
    public void StartWaitForInputState()
    {

    }

    [NonSerialized] public bool sentInput;
    /// <summary>
    /// sentInput makes this send once per round, even though it is called every frame during
    /// WaitForInput.
    /// </summary>
    public void UpdateLocalWaitForInputState()
    {
        if (localPlayer.state != PlayerState.Game)
        {
            return;
        }

        if (sentInput == false)
        {
            sentInput = true;
            RPCSendDataToHost(localPlayer.id, localPlayer.playerBitMask);
        }
    }
    /// <summary>
    /// Host-side inputs for the current round, keyed by player id. Add rejects a repeated id, so
    /// each id reports once per round.
    /// </summary>
    [NonSerialized] public Dictionary<int, int> playerBitMasksDict = new Dictionary<int, int>();
    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]//de la toti, la host
    public void RPCSendDataToHost(int playerId, int bitMask)
    {
        playerBitMasksDict.Add(playerId, bitMask);
        // The phase ends when every living player has reported.
        if(playerBitMasksDict.Count == GetLivingPlayerList().Count)
        {
            EndWaitForInputState();
        }
    }

    /// <summary>
    /// Masks are combined with XOR, so masks 1 and 4 give 5, and two equal masks cancel to 0. The
    /// dictionary is replaced so the next round starts empty.
    /// </summary>
    public void EndWaitForInputState()
    {
        int data = 0;
        foreach (KeyValuePair<int, int> item in playerBitMasksDict)
        {
            data = data ^ item.Value;
        }
        playerBitMasksDict.Clear();
        playerBitMasksDict = null;
        playerBitMasksDict = new Dictionary<int, int>();

        gameFlowState = GameFlowState.WaitForAnim;
        StartWaitForAnimsState();
        animBitMask = data;
    }

    [Networked] public int animBitMask { set; get; }
    //wait for anims
    [NonSerialized] public bool startedAnimState;

    public void StartWaitForAnimsState()
    {
        // A fresh list for counting who has finished the simulation this round;
        // EndWaitForAnimState drops it again.
        finishedPlayerIds = new List<int>();
    }
    [NonSerialized] public bool finishedAnimState;
    [NonSerialized] public List<int> finishedPlayerIds;

    /// <summary>
    /// Every player, living or not, gets the same combined mask, then the current action from
    /// ActionManager is started.
    /// </summary>
    public void StartLocalAnim()
    {
        foreach (KeyValuePair<PlayerRef, Player> item in playerRefDict)
        {
            item.Value.StartSimulationState(animBitMask);
        }

        crtAction = ActionManager.instance.GetCrtAction();
        crtAction.OnStartSimulation();
    }

    [NonSerialized] public Action crtAction;
    /// <summary>
    /// startedAnimState makes StartLocalAnim run once per round. The simulation advances every
    /// frame until the action's OnUpdateSimulation returns true.
    /// </summary>
    public void UpdateLocalSimulation()
    {
        if (finishedAnimState == true)
        {
            return;
        }

        if (startedAnimState == false)
        {
            startedAnimState = true;
            StartLocalAnim();
        }

        if (crtAction.OnUpdateSimulation() == true)
        {
            EndLocalSimulationState();
        }
    }

    /// <summary>
    /// Tile effects are applied on every peer after the action ends. The flags are then reset so
    /// the next round starts cleanly, and actions are pushed before this peer reports to the host.
    /// </summary>
    public void EndLocalSimulationState()
    {
        crtAction.OnEndSimulation();

        foreach (KeyValuePair<PlayerRef, Player> item in playerRefDict)
        {
            if(item.Value.playerTile != null)
            {
                item.Value.playerTile.ApplyTileEffect();
            }
        }

        crtAction = null;
        animBitMask = 0;
        startedAnimState = false;
        finishedAnimState = true;
        ResetLocalGameLoop();

        RPCEndLocalSimulation(localPlayer.id);
    }

    /// <summary>
    /// Counts against all players, not only living ones, because every peer runs the simulation
    /// whatever its player's state.
    /// </summary>
    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void RPCEndLocalSimulation(int playerId)
    {
        finishedPlayerIds.Add(playerId);
        if (finishedPlayerIds.Count == playerRefDict.Count)
        {
            EndWaitForAnimState();
        }
    }

    public void EndWaitForAnimState()
    {
        finishedPlayerIds.Clear();
        finishedPlayerIds = null;

        gameFlowState = GameFlowState.FinishedGameLoop;

        ResetServerGameLoop();
    }

    //FinishedGameLoopState
    public void ResetServerGameLoop()
    {
        if (GetLivingPlayerList().Count == 1)
        {
            RPCEndGame(EndGameState.Win);
        }
        else if (GetLivingPlayerList().Count == 0)
        {
            RPCEndGame(EndGameState.Dead);
        }

        if (isOver == false)
        {
            gameFlowState = GameFlowState.PlayerInput;
            StartPlayerInputState();
        }
    }
    //FinishedGameLoopState

    //server
    #endregion

    #region Actions
    public void ResetLocalGameLoop()
    {
        ActionManager.instance.PushActions();
    }
    #endregion

    #region GameEnd
    [NonSerialized] public EndGameState endGameState;
    [NonSerialized] public bool isOver;

    //End game logic
    [NonSerialized] public float endGameTmer;
    public float endGameDuration;
    [NonSerialized] public bool startLeaveGame;

    [NonSerialized] public bool noActivity;
    [NonSerialized] public GameObject winerObj;
    [NonSerialized] public GameObject deadObj;

    /// <summary>
    /// Sent to every peer; it freezes normal updates and starts the end-screen countdown.
    /// </summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    public void RPCEndGame(EndGameState e)
    {
        isOver = true;

        // Only the one left standing sees the win; the eliminated players see the dead screen.
        endGameState = e == EndGameState.Win && localPlayer.state != PlayerState.Game ? EndGameState.Dead : e;
        endGameTmer = 0.0f;
        startLeaveGame = false;
        noActivity = false;
    }

    /// <summary>
    /// After endGameDuration seconds, startLeaveGame is set. On the next frame noActivity stops all
    /// updates, and clients leave. The host leaves only if it is the last one connected; otherwise
    /// PlayerLeft makes it leave once the others are gone.
    /// </summary>
    public void UpdateEndGame()
    {
        if (noActivity == true)
        {
            return;
        }

        //visual
        if (startLeaveGame == true)
        {
            noActivity = true;
            if (Object.HasStateAuthority == false ||
                (Object.HasStateAuthority == true && playerRefDict.Count == 1))
            {
                ServerLogic.instance.LeaveGame();
            }
            return;
        }

        endGameTmer += Time.deltaTime;
        if (endGameTmer >= endGameDuration)
        {
            startLeaveGame = true;
        }

        //visual
        UpdateEndGameVisual();
    }

    /// <summary>
    /// Only one of the two screens is ever shown, chosen by endGameState.
    /// </summary>
    public void UpdateEndGameVisual()
    {
        if (endGameState == EndGameState.Win)
        {
            winerObj.SetActive(true);
        }
        else if(endGameState == EndGameState.Dead)
        {
            deadObj.SetActive(true);
        }
    }
    #endregion

    #region DEBUG
    public int maxPlayerCount = 5;
    /// <summary>
    /// Copied into CreateGameData in GetGameData and sent to every peer when the game starts.
    /// </summary>
    public Vector2 boardSize = new Vector2(8, 8);
    #endregion
}

/// <summary>
/// Single actions use one bit each, from bit 0 to bit 7, so values from 1 to 128.
/// </summary>
[Flags]
public enum PlayerInputState
{
    None = 0,
    MoveNorth = 1 << 0,
    MoveSouth = 1 << 1,
    MoveEast  = 1 << 2,
    MoveWest =  1 << 3,
    Attack  =   1 << 4,
    Lock =      1 << 5,
    Scout =     1 << 6,
    Push =      1 << 7,

    /// <summary>
    /// The last four members combine two movement bits each: 1|4=5, 4|2=6, 2|8=10 and 8|1=9.
    /// </summary>
    North = MoveNorth | MoveEast,
    East  = MoveEast  | MoveSouth,
    South = MoveSouth | MoveWest,
    West  = MoveWest  | MoveNorth
}

