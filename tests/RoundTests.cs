/*
 * Runs the game inside the test process and advances it by hand through Engine, so tests can place
 * players, set tiles and read game state directly. Host builds a fresh game whose extra players
 * exist only as PlayerRefs, readies everyone and empties the board. Round plays one action by
 * setting the host's choice directly and sending the others' choices and end-of-animation reports
 * as RPC calls. Every wait goes through Until.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fusion;
using UnityEngine;
using Xunit;

/// <summary>A game hosted in this test process; the other players have no copy of their own, so the test sends their inputs.</summary>
public class RoundTests
{
    static GameManager gm => GameManager.instance;
    static Player[] players => gm.GetPlayerOrderedList().ToArray();
    static readonly Vector2 east = new Vector2(1, 0), west = new Vector2(-1, 0), north = new Vector2(0, 1);

    static void Host(int count)
    {
        Environment.SetEnvironmentVariable("FUSION_SESSION_DIR", Copy.Sessions);
        // The reset comes first, so one test can host several games in a row, as the last test
        // does.
        Engine.Reset();
        Program.Build();
        // Both durations are changed on the prefab before the clicks below create the room.
        GameManager prefab = NetworkRunner.Prefabs[0].GetComponent<GameManager>();
        (prefab.playerInputStateDuration, prefab.endGameDuration) = (0.2f, 0.2f);
        Engine.Enter("click PageMain/CreateRoom", "wait 0.1", "click Continue");
        Until(() => gm != null && gm.localPlayer != null);
        // Extra players get PlayerRefs 11, 12 and so on, so Host(5) adds four.
        for (int i = 1; i < count; i++)
            gm.PlayerJoined(new PlayerRef(10 + i));
        Array.ForEach(players, p => p.RPCReadyUpSend(true));
        Until(() => gm.gameFlowState == GameFlowState.PlayerInput);
        // Every tile is made Empty so generated holes cannot affect placement; tests that need a
        // hole set it afterwards.
        LevelManager.instance.board.SelectMany(column => column).ToList().ForEach(t => t.type = TileType.Empty);
    }

    static void Until(Func<bool> done)
    {
        // The condition is checked before each step, so one that is already true costs no step;
        // after 10 s the test fails with "timed out".
        for (DateTime end = DateTime.Now.AddSeconds(10); !done(); Thread.Sleep(5))
        {
            Assert.True(DateTime.Now < end, "timed out");
            Engine.Step();
        }
    }

    static void Place(Player p, int x, int y, Vector2 dir)
    {
        p.MovePlayer(LevelManager.instance.board[x][y]);
        p.RotateTowards(dir);
    }

    /// <summary>
    /// Sets one bit per player id; players with ids 0 and 2 give 1 + 4 = 5.
    /// </summary>
    static int Mask(params Player[] chosen) => chosen.Sum(p => 1 << p.id);

    /// <summary>One round of the action: the host picks hostMask, the first other living player otherMask, the rest nobody.</summary>
    static void Round(ActionType type, int hostMask, int otherMask = 0)
    {
        Until(() => gm.gameFlowState == GameFlowState.PlayerInput);
        ActionManager.instance.crtActionList[0].type = type;
        gm.localPlayer.playerBitMask = hostMask;
        Until(() => gm.gameFlowState == GameFlowState.WaitForInput);
        // Only living players other than the host send a choice; the first gets otherMask and the
        // rest 0.
        Player[] others = gm.GetLivingPlayerList().Where(p => p != gm.localPlayer).ToArray();
        for (int i = 0; i < others.Length; i++)
            gm.RPCSendDataToHost(others[i].id, i == 0 ? otherMask : 0);
        Until(() => gm.finishedAnimState);
        foreach (Player p in players.Where(p => p != gm.localPlayer))
            gm.RPCEndLocalSimulation(p.id);
        Engine.Step();
    }

    static (float, float) At(Player p) => (p.playerTile.pos.x, p.playerTile.pos.y);

    [Fact]
    public void MoveBouncesOnCollisionsAndLetsPlayersFollow()
    {
        Host(5);
        Player[] p = players;
        Place(p[0], 0, 0, west);
        Place(p[1], 2, 2, east);
        Place(p[2], 3, 2, west);
        Place(p[3], 5, 5, east);
        Place(p[4], 6, 5, east);
        // All five move. p[0] faces the west edge and stays, p[1] and p[2] face each other and
        // both stay, and p[3] follows p[4] as it moves from 6,5 to 7,5.
        Round(ActionType.Move, Mask(p));
        Assert.Equal((0f, 0f), At(p[0]));
        Assert.Equal((2f, 2f), At(p[1]));
        Assert.Equal((3f, 2f), At(p[2]));
        Assert.Equal((6f, 5f), At(p[3]));
        Assert.Equal((7f, 5f), At(p[4]));
        Assert.Same(p[3], LevelManager.instance.board[6][5].player);

        Place(p[2], 4, 2, west);
        // p[1] and p[2] both aim at 3,2 and stay. p[3] is blocked by p[4], which does not move, so
        // it stays at 6,5 with its transform at height 0.1.
        Round(ActionType.Move, Mask(p[1], p[2], p[3]));
        Assert.Equal((2f, 2f), At(p[1]));
        Assert.Equal((4f, 2f), At(p[2]));
        Assert.Equal((6f, 5f), At(p[3]));
        Assert.Equal((6f, 0.1f, 5f), (p[3].transform.position.x, p[3].transform.position.y, p[3].transform.position.z));
    }

    [Fact(Timeout = 30000)]
    public async Task MoveEndsWithTwoDeadPlayers()
    {
        // The body runs in a task because xUnit applies Timeout only to async tests.
        await Task.Run(() =>
        {
            Host(4);
            Player[] p = players;
            p[2].OnKill();
            p[3].OnKill();
            Place(p[0], 1, 1, east);
            Place(p[1], 5, 5, north);
            // With p[2] and p[3] dead, p[0] moves east from 1,1 to 2,1 and p[1] moves north from
            // 5,5 to 5,6.
            Round(ActionType.Move, Mask(p[0], p[1]));
            Assert.Equal((2f, 1f), At(p[0]));
            Assert.Equal((5f, 6f), At(p[1]));
        });
    }

    [Fact]
    public void TurnsAQuarterAndOnlyTheChosenOnesAfterXor()
    {
        Host(2);
        Player[] p = players;
        Place(p[0], 1, 1, east);
        Place(p[1], 5, 5, east);
        // p[1] is chosen by both players and stays facing east, while p[0], chosen only by the
        // host, turns left from east to north.
        Round(ActionType.TurnLeft, Mask(p[0], p[1]), Mask(p[1]));
        Assert.Equal(north, p[0].facingDir);
        Assert.Equal(east, p[1].facingDir);
        Round(ActionType.TurnRight, Mask(p[0]));
        Assert.Equal(east, p[0].facingDir);

        Until(() => gm.gameFlowState == GameFlowState.WaitForInput);
        // A player-button click once WaitForInput has begun leaves the host's mask at 0.
        Engine.Enter("click PlayerButton(Clone) 1");
        Engine.Step();
        Assert.Equal(0, gm.localPlayer.playerBitMask);
    }

    [Fact]
    public void ShotKillsTheFirstInLineAndHolesKill()
    {
        Host(4);
        Player[] p = players;
        Place(p[0], 0, 3, east);
        Place(p[1], 2, 3, west);
        Place(p[2], 4, 3, west);
        Place(p[3], 6, 6, north);
        LevelManager.instance.board[6][7].type = TileType.Hole;
        // p[0] shoots east along row 3. p[1] at 2,3 becomes a spectator with its body hidden, p[2]
        // behind it stays in the game, and the second player button shows as disabled.
        Round(ActionType.Shoot, Mask(p[0]));
        Assert.Equal(PlayerState.Spectator, p[1].state);
        Assert.False(p[1].body.activeSelf);
        Assert.Equal(PlayerState.Game, p[2].state);
        Assert.True(GameObject.Find("buttonsObj").transform.GetChild(1).GetComponent<GameButton>().disabledObj.activeSelf);

        // p[3] steps north onto the hole at 6,7, becomes a spectator, has no tile, and the hole
        // tile holds no player.
        Round(ActionType.Move, Mask(p[3]));
        Assert.Equal(PlayerState.Spectator, p[3].state);
        Assert.Null(p[3].playerTile);
        Assert.Null(LevelManager.instance.board[6][7].player);
    }

    [Fact]
    public void LastStandingWinsThenAllReturnToTheMainPage()
    {
        Host(2);
        Player[] p = players;
        Place(p[0], 0, 3, east);
        Place(p[1], 2, 3, west);
        Round(ActionType.Shoot, Mask(p[0]));
        Until(() => GameObject.Find("WinnerObj") != null);
        Assert.True(gm.isOver);
        // Once the match is over, the other player leaving returns the host to the main page and
        // removes the GameManager.
        gm.PlayerLeft(p[1].Object.InputAuthority);
        Engine.Step();
        Assert.NotNull(GameObject.Find("PageMain"));
        Assert.Null(GameObject.Find("GameManager(Clone)"));

        Host(2);
        p = players;
        LevelManager.instance.board[1][0].type = TileType.Hole;
        LevelManager.instance.board[1][7].type = TileType.Hole;
        Place(p[0], 0, 0, east);
        Place(p[1], 0, 7, east);
        // Both move east onto holes, so the host sees DeadObj and no winner.
        Round(ActionType.Move, Mask(p));
        Until(() => GameObject.Find("DeadObj") != null);
        Assert.Null(GameObject.Find("WinnerObj"));

        Host(2);
        p = players;
        Place(p[0], 0, 3, east);
        Place(p[1], 2, 3, west);
        // Here p[1] shoots the host, who then sees DeadObj instead of WinnerObj.
        Round(ActionType.Shoot, Mask(p[1]));
        Until(() => gm.isOver);
        Engine.Step();
        Assert.NotNull(GameObject.Find("DeadObj"));
        Assert.Null(GameObject.Find("WinnerObj"));
        Engine.Reset();
    }
}
