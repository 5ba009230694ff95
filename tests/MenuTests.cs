/*
 * Single-copy checks of the menu pages: the start state, quitting, opening and closing the join
 * page, and creating and closing a room.
 */
using System.IO;
using Xunit;

public class MenuTests
{
    [Fact]
    public void StartShowsTheMainPageAlone()
    {
        using Copy game = new Copy();
        string pages = game.Show("Pages");
        Assert.Contains("PageMain", pages);
        Assert.DoesNotContain("PageJoin", pages);
        Assert.DoesNotContain("PageLobby", pages);
        Assert.DoesNotContain("PageLoadConnection", pages);
    }

    [Fact]
    public void QuitEndsTheProgram()
    {
        using Copy game = new Copy();
        game.Send("click PageMain/Quit");
        Assert.True(game.Exited(10));
    }

    [Fact]
    public void JoinPageOpensOverTheMainPageAndCloses()
    {
        using Copy game = new Copy();
        string pages = game.Show("Pages", "click PageMain/JoinRoom");
        Assert.Contains("PageJoin", pages);
        Assert.Contains("PageMain", pages);
        // The join page closes both through its close button and through Escape, and either way
        // the main page stays.
        Assert.DoesNotContain("PageJoin", game.Show("Pages", "click PageJoin/ClosePage"));
        Assert.Contains("PageJoin", game.Show("Pages", "click PageMain/JoinRoom"));
        pages = game.Show("Pages", "key Escape");
        Assert.DoesNotContain("PageJoin", pages);
        Assert.Contains("PageMain", pages);
    }

    [Fact]
    public void CreateRoomShowsContinueThenTheLobby()
    {
        using Copy game = new Copy();
        string loading = game.Show("PageLoadConnection", "click PageMain/CreateRoom", "wait 0.3");
        Assert.Contains("Continue", loading);
        // A successful create offers only Continue, the opposite of what WrongCodeOffersAbort
        // expects.
        Assert.DoesNotContain("Abort", loading);
        string scene = game.Show("", "click Continue");
        Assert.Matches("roomIDText .* text=\"[A-Z0-9]{6}\"", scene);
        Assert.Contains("readyButtonBlocker", scene);
        // The host's player appears at (-4,0,2) facing yaw 180, with a six-digit hex body colour.
        Assert.Matches(@"Player\(Clone\) pos=\(-4.00,0.00,2.00\) yaw=180\s+Body .* color=#[0-9A-F]{6}", scene);
    }

    [Fact]
    public void LeavingTheLobbyClosesTheRoom()
    {
        using Copy game = new Copy();
        string code = game.Host();
        string scene = game.Show("", "click PageLobby/ClosePage");
        Assert.Contains("PageMain", scene);
        Assert.DoesNotContain("GameManager", scene);
        Assert.DoesNotContain("Player(Clone)", scene);
        // Closing the room deletes the session file named by its code, and the next room gets a
        // different code.
        Assert.False(File.Exists(Path.Combine(Copy.Sessions, code)));
        Assert.NotEqual(code, game.Host());
        // Escape from the second room's lobby also returns to the main page and leaves no
        // NetworkRunner.
        scene = game.Show("", "key Escape");
        Assert.Contains("PageMain", scene);
        Assert.DoesNotContain("NetworkRunner", scene);
    }
}
