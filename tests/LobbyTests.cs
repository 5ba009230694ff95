/*
 * Drives two or three game processes through the room flow: joining by code, a wrong code, joining
 * a started match, readying up and leaving. Players and Count parse `show` output and are also
 * used by GameTests.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class LobbyTests
{
    /// <summary>Each player listed under PlayersObj: its position and body colour.</summary>
    public static string[] Players(string show) => Regex.Matches(show, @"Player\(Clone\) pos=(\S+).*\n\s+Body .*(color=#\w+)").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();

    /// <summary>
    /// Regex.Escape makes the part literal, and matches do not overlap, so "aa" counts once in
    /// "aaa".
    /// </summary>
    public static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void SecondCopyJoinsByCode()
    {
        using Copy a = new Copy(), b = new Copy();
        b.Join(a.Host());
        string[] onA = Players(a.Show("PlayersObj", "wait 0.5")), onB = Players(b.Show("PlayersObj"));
        Assert.Equal(2, onA.Length);
        Assert.StartsWith("(-4.00,0.00,2.00)", onA[0]);
        Assert.StartsWith("(-2.00,0.00,2.00)", onA[1]);
        // Both copies list the same two players with the same colours, but the x positions -4 and
        // -2 are swapped between the copies.
        Assert.Equal(onA[0].Replace("-4.00", "-2.00"), onB[0]);
        Assert.Equal(onA[1].Replace("-2.00", "-4.00"), onB[1]);
        // With two players in the room, the ready button is no longer blocked on either copy.
        Assert.DoesNotContain("readyButtonBlocker", a.Show("PageLobby"));
        Assert.DoesNotContain("readyButtonBlocker", b.Show("PageLobby"));
    }

    [Fact]
    public void WrongCodeOffersAbort()
    {
        using Copy a = new Copy(), b = new Copy();
        string code = a.Host();
        // Changes only the first character, so the code keeps its length and form but cannot equal
        // the real one.
        b.Join((code[0] == 'A' ? "B" : "A") + code.Substring(1));
        string loading = b.Show("PageLoadConnection");
        Assert.Contains("Abort", loading);
        Assert.DoesNotContain("Continue", loading);
        Assert.Contains("PageMain", b.Show("Pages", "click Abort"));
        b.Send("click PageMain/Quit");
        Assert.True(b.Exited(10));
    }

    [Fact]
    public void JoiningAGameOnIsRefused()
    {
        using Copy a = new Copy(), b = new Copy(), c = new Copy();
        string code = a.Host();
        b.Join(code);
        b.Send("click Ready");
        a.Send("click Ready");
        Assert.Contains("PageGame", a.Show("Pages", "wait 0.5"));
        Assert.Contains("Abort", c.Join(code));
        // The host refuses the third copy and keeps its match running with two player buttons.
        a.WaitFor("Connection refused: room full");
        Assert.Contains("PageGame", a.Show("Pages"));
        Assert.Equal(2, Count(a.Show("buttonsObj"), "PlayerButton(Clone)"));
    }

    [Fact]
    public void ReadyShowsOnBothCopiesAndAllReadyStartsTheGame()
    {
        using Copy a = new Copy(), b = new Copy();
        b.Join(a.Host());
        b.Send("click PageLobby/Ready");
        // b's ready state reaches a within half a second, and both copies agree on it.
        Assert.Equal(1, Count(a.Show("PlayersObj", "wait 0.5"), " Ready pos"));
        Assert.Equal(1, Count(b.Show("PlayersObj"), " Ready pos"));
        b.Send("click PageLobby/Unready");
        Assert.Equal(0, Count(a.Show("PlayersObj", "wait 0.5"), " Ready pos"));
        Assert.Equal(0, Count(b.Show("PlayersObj"), " Ready pos"));
        a.Send("click PageLobby/Ready");
        b.Send("click PageLobby/Ready");
        Assert.Contains("PageGame", a.Show("Pages", "wait 0.5"));
        Assert.Contains("PageGame", b.Show("Pages"));
    }

    [Fact]
    public void LeavingTheLobby()
    {
        using Copy a = new Copy(), b = new Copy();
        string code = a.Host();
        b.Join(code);
        a.Send("click PageLobby/Ready");
        // When b leaves after a has readied, a is back to one player, its ready button is blocked
        // again, and its own ready state is cleared.
        Assert.Contains("PageMain", b.Show("Pages", "wait 0.5", "click PageLobby/ClosePage"));
        Assert.Single(Players(a.Show("PlayersObj", "wait 0.5")));
        string lobby = a.Show("");
        Assert.Contains("readyButtonBlocker", lobby);
        Assert.DoesNotContain("Unready", lobby);
        Assert.Equal(0, Count(lobby, " Ready pos=(-4"));

        b.Join(code);
        a.Send("key Escape");
        // After the host presses Escape in the lobby, b still shows its lobby page but has no
        // NetworkRunner and no players until it closes the page.
        string left = b.Show("", "wait 0.5");
        Assert.DoesNotContain("NetworkRunner", left);
        Assert.DoesNotContain("Player(Clone)", left);
        Assert.Contains("PageMain", b.Show("Pages", "click PageLobby/ClosePage"));
    }
}
