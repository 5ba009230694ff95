// The start (does the host's part, in place of Unity loading the scene): builds the scene and the prefabs with their
// serialized values and blank, named placeholder art, then runs the engine stand-in's frame loop on the console.
// Prefabs stay under the inactive root "Prefabs", so they never wake; the scene wakes once it is whole.
using System;
using System.Linq;
using System.Collections.Generic;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Program
{
    public static void Main()
    {
        // Build must finish before the loop starts, because it fills NetworkRunner.Prefabs and
        // activates the scene that the frames then update.
        Build();
        Engine.Run(Console.In);
    }

    static GameObject Make(string name, GameObject parent, params Type[] components)
    {
        // RectTransform is the only type handed to the constructor, so the object is created with
        // it as its transform, and every other type is added after parenting.
        GameObject go = new GameObject(name, components.Where(t => t == typeof(RectTransform)).ToArray());
        // Parenting comes before AddComponent, so each component joins an object that already sits
        // under an inactive root and does not wake until that root is activated; a null parent
        // leaves the object at the top level.
        go.transform.SetParent(parent?.transform);
        foreach (Type t in components.Where(t => t != typeof(RectTransform)))
            go.AddComponent(t);
        return go;
    }

    /// <summary>
    /// Positions and sizes are relative to the parent's anchor: Ui("x", page, 0, -60, 200, 50)
    /// gives a 200 by 50 rectangle placed 60 below the page's anchor.
    /// </summary>
    static GameObject Ui(string name, GameObject parent, float x, float y, float width, float height, params Type[] components)
    {
        // Append adds RectTransform even when the caller did not list it, so the GetComponent
        // below finds one on every UI object.
        GameObject go = Make(name, parent, components.Append(typeof(RectTransform)).ToArray());
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return go;
    }

    static GameObject Hidden(GameObject go)
    {
        go.SetActive(false);
        return go;
    }

    static GameObject Art(string name, GameObject parent)
    {
        GameObject go = Make(name, parent, typeof(Renderer));
        go.GetComponent<Renderer>().materials = new[] { new Material(name) };
        return go;
    }

    static T Page<T>(GameObject pages, string name, params string[] buttons) where T : Page
    {
        GameObject page = Ui(name, pages, 0, 0, 800, 600, typeof(T));
        // Buttons stack 60 apart downward from the page anchor. For PageLobby, Ready sits at y 0,
        // Unready at -60 and ClosePage at -120, each with a buttonName equal to its object name.
        for (int i = 0; i < buttons.Length; i++)
            Ui(buttons[i], page, 0, -60 * i, 200, 50, typeof(Image), typeof(UIButton)).GetComponent<UIButton>().buttonName = buttons[i];
        T p = page.GetComponent<T>();
        p.pageName = name;
        return p;
    }

    /// <summary>Builds the prefabs and the scene, then wakes the scene; returns the scene's root.</summary>
    public static GameObject Build()
    {
        // Both roots are deactivated before anything is parented under them, which keeps every
        // component that Make adds asleep.
        GameObject prefabs = Hidden(new GameObject("Prefabs"));
        GameObject scene = Hidden(new GameObject("Scene"));

        GameObject runnerPrefab = Make("NetworkRunner", prefabs, typeof(NetworkRunner), typeof(NetworkSceneManagerDefault));

        GameObject playerPrefab = Make("Player", prefabs, typeof(NetworkObject), typeof(Player));
        Player player = playerPrefab.GetComponent<Player>();
        player.body = Art("Body", playerPrefab);
        player.body.AddComponent<SetPlayerColor>().rendererComp = player.body.GetComponent<Renderer>();
        player.selectedObj = Hidden(Make("Selected", playerPrefab));
        player.shootObj = Hidden(Make("Shoot", playerPrefab, typeof(ParticleSystem), typeof(PlayEffectOnEnable)));
        player.readyObj = Hidden(Make("Ready", playerPrefab));

        GameObject gameManagerPrefab = Make("GameManager", prefabs, typeof(NetworkObject), typeof(GameManager));
        GameManager gameManager = gameManagerPrefab.GetComponent<GameManager>();
        gameManager.playerPrefabRef = playerPrefab;
        gameManager.playerInputStateDuration = 5;
        gameManager.endGameDuration = 3;
        // Clearing first keeps entries from an earlier Build call out of the list. The order
        // matters because Spawn sends a prefab's index (GameManager 0, Player 1) and each copy of
        // the program looks that index up in its own list, so every copy must build the list in
        // this order.
        NetworkRunner.Prefabs.Clear();
        NetworkRunner.Prefabs.AddRange(new[] { gameManagerPrefab, playerPrefab });

        GameObject tilePrefab = Make("Tile", prefabs, typeof(Tile));
        tilePrefab.transform.localScale = new Vector3(1, 0.2f, 1);
        // The tile art objects are parented to Prefabs and not to the tile, so copies of the tile
        // prefab do not carry them; each TileType maps to one art object.
        tilePrefab.GetComponent<Tile>().tilePrefabs = new List<TileTypePrefabs>
        {
            new TileTypePrefabs { type = TileType.Empty, tilePrefabs = new List<GameObject> { Art("EmptyTile", prefabs) } },
            new TileTypePrefabs { type = TileType.Hole, tilePrefabs = new List<GameObject> { Art("HoleTile", prefabs) } },
        };
        GameObject actionIcon = Ui("ActionIcon", prefabs, 0, 0, 80, 80, typeof(Image));
        GameObject playerButton = Ui("PlayerButton", prefabs, 0, 0, 80, 80, typeof(Image), typeof(UIButton), typeof(GameButton));
        GameButton gameButton = playerButton.GetComponent<GameButton>();
        gameButton.imageComp = playerButton.GetComponent<Image>();
        gameButton.onSprite = new Sprite { name = "ButtonOn" };
        gameButton.offSprite = new Sprite { name = "ButtonOff" };
        gameButton.imageComp.sprite = gameButton.offSprite;
        // The Disabled overlay covers the whole 80 by 80 button but starts hidden.
        gameButton.disabledObj = Hidden(Ui("Disabled", playerButton, 0, 0, 80, 80, typeof(Image)));

        Make("MainCamera", scene, typeof(Camera));
        GameObject lobbyCamera = Make("LobbyCameraObj", scene);
        // The lobby camera sits 6 behind and 3 above the origin, pitched 20 degrees down.
        lobbyCamera.transform.position = new Vector3(0, 3, -6);
        lobbyCamera.transform.eulerAngles = new Vector3(20, 0, 0);
        GameObject lobbyPositions = Make("LobbyPositionsObj", scene);
        // This loop builds five lobby spots along x: i = 0 gives -4, i = 2 gives 0 and i = 4 gives
        // 4. All sit at z 2 and are turned 180 degrees about y, so they face back towards the
        // camera at z -6.
        for (int i = 0; i < 5; i++)
        {
            Transform position = Make("LobbyPosition" + i, lobbyPositions).transform;
            position.position = new Vector3(i * 2 - 4, 0, 2);
            position.eulerAngles = new Vector3(0, 180, 0);
        }
        Make("PlayersObj", scene);
        Make("LevelTilesObj", scene);
        Make("EventSystem", scene, typeof(EventSystem));

        // One Managers object holds all five managers, so each GetComponent below finds its
        // manager on the same object.
        GameObject managers = Make("Managers", scene, typeof(AppManager), typeof(SceneReferences), typeof(PageManager), typeof(ServerLogic), typeof(LevelManager));
        ServerLogic serverLogic = managers.GetComponent<ServerLogic>();
        serverLogic.networkRunnerPrefab = runnerPrefab;
        serverLogic.gameManagerPrefab = gameManagerPrefab;
        managers.GetComponent<LevelManager>().tilePrefab = tilePrefab;
        managers.GetComponent<LevelManager>().holeTileNrRange = new Vector2(3, 6);
        ActionManager actionManager = Make("ActionManager", managers, typeof(ActionManager)).GetComponent<ActionManager>();
        actionManager.actionObjPrefab = actionIcon;
        actionManager.crtActionNr = 4;
        // Each action type is paired with its own component class, and one child is built per
        // pair; for example, TurnLeft gives an object named ActionTurnLeft with an ActionTurnLeft
        // component and a sprite of the same name.
        foreach ((ActionType type, Type kind) in new[] { (ActionType.Move, typeof(ActionMove)), (ActionType.TurnLeft, typeof(ActionTurnLeft)), (ActionType.TurnRight, typeof(ActionTurnRight)), (ActionType.Shoot, typeof(ActionShoot)) })
        {
            Action action = (Action)Make("Action" + type, actionManager.gameObject, kind).GetComponent(kind);
            action.type = type;
            action.actionSprite = new Sprite { name = "Action" + type };
            // animDuration is set by reflection as a public instance field of the concrete class.
            // GetField returns null and this line throws if a class lacks that field, and SetValue
            // throws if the field is not a float.
            kind.GetField("animDuration").SetValue(action, 0.5f);
        }

        GameObject pages = Ui("Pages", Ui("Canvas", scene, 0, 0, 800, 600), 0, 0, 800, 600);
        managers.GetComponent<PageManager>().pagesObj = pages;
        Page<PageMain>(pages, "PageMain", "CreateRoom", "JoinRoom", "Quit");
        PageJoin join = Page<PageJoin>(pages, "PageJoin", "JoinRoom", "ClosePage");
        // The room id input sits at y 60, just above the first button (JoinRoom at y 0).
        join.roomIdInput = Ui("roomIdInput", join.gameObject, 0, 60, 200, 50, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        Page<PageLoadConnection>(pages, "PageLoadConnection", "Continue", "Abort");
        PageLobby lobby = Page<PageLobby>(pages, "PageLobby", "Ready", "Unready", "ClosePage");
        lobby.roomIDText = Ui("roomIDText", lobby.gameObject, 0, 60, 200, 50, typeof(TMP_Text)).GetComponent<TMP_Text>();
        // The blocker has the same place and size as the Ready button (y 0, 200 by 50), so it lies
        // exactly over it.
        lobby.readyButtonBlocker = Ui("readyButtonBlocker", lobby.gameObject, 0, 0, 200, 50, typeof(Image));
        lobby.lobbyObj = Make("lobbyObj", lobby.gameObject);
        PageGame game = Page<PageGame>(pages, "PageGame", "ClosePage");
        game.buttonsObj = Ui("buttonsObj", game.gameObject, -250, -250, 500, 100);
        game.buttonPrefab = playerButton;
        game.timerText = Ui("timerText", game.gameObject, 0, 250, 100, 50, typeof(TMP_Text)).GetComponent<TMP_Text>();
        game.gameObj = Ui("gameObj", game.gameObject, 0, 0, 800, 600);
        // The four containers under gameObj get no field here. ActionObjContainer sits at (300,
        // 250) and CrtActionObjContainer at (0, 250), while WinnerObj and DeadObj overlap at the
        // centre, each 400 by 100.
        Ui("ActionObjContainer", game.gameObj, 300, 250, 300, 100);
        Ui("CrtActionObjContainer", game.gameObj, 0, 250, 100, 100);
        Ui("WinnerObj", game.gameObj, 0, 0, 400, 100, typeof(Image));
        Ui("DeadObj", game.gameObj, 0, 0, 400, 100, typeof(Image));

        // The scene is activated only after every field above is set, so components waking here
        // already see their prefabs, pages and durations.
        scene.SetActive(true);
        return scene;
    }
}
