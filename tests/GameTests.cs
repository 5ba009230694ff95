/*
 * Runs two game processes through a match and checks that both show the same board, players and
 * HUD at the start, after a round, and when one player leaves. Match hosts on the first copy,
 * joins with the second and readies both. It asserts that each copy has reached PageGame before
 * the test uses them, and each test disposes both copies.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static LobbyTests;

/// <summary>Two copies of the program playing one match.</summary>
public class GameTests
{
    static (Copy, Copy) Match()
    {
        Copy a = new Copy(), b = new Copy();
        b.Join(a.Host());
        a.Send("click PageLobby/Ready");
        b.Send("click PageLobby/Ready");
        Assert.Contains("PageGame", a.Show("Pages", "wait 0.5"));
        Assert.Contains("PageGame", b.Show("Pages"));
        return (a, b);
    }

    /// <summary>
    /// Returns an empty string when nothing at that anchored position matches, since a failed
    /// match's group value is empty.
    /// </summary>
    static string Sprite(string show, string anchored) => Regex.Match(show, $@"anchored=\({anchored}\) sprite=(\w+)").Groups[1].Value;

    [Fact]
    public void MatchStartsTheSameOnBothCopies()
    {
        (Copy a, Copy b) = Match();
        using (a)
        using (b)
        {
            string tiles = a.Show("LevelTilesObj");
            Assert.Equal(tiles, b.Show("LevelTilesObj"));
            // The two-space prefix counts only lines where Tile(Clone) directly follows that
            // indent, so HoleTile(Clone) and EmptyTile(Clone) lines are not counted here.
            Assert.Equal(64, Count(tiles, "\n  Tile(Clone)"));
            Assert.InRange(Count(tiles, "HoleTile(Clone)"), 1, 5);
            string players = a.Show("PlayersObj");
            Assert.Equal(players, b.Show("PlayersObj"));
            MatchCollection placed = Regex.Matches(players, @"Player\(Clone\) pos=\((\S+),0.10,(\S+)\)( yaw=(90|180|270))?\n");
            Assert.Equal(2, placed.Count);
            // Each player's x and z must match an EmptyTile at height 0.
            foreach (Match m in placed)
                Assert.Contains($"EmptyTile(Clone) pos=({m.Groups[1].Value},0.00,{m.Groups[2].Value})", tiles);
            string hud = a.Show("gameObj");
            Assert.Equal(hud, b.Show("gameObj"));
            Assert.Equal(1, Count(a.Show("CrtActionObjContainer"), "ActionIcon(Clone)"));
            Assert.Equal(3, Count(a.Show("ActionObjContainer"), "ActionIcon(Clone)"));
            Assert.Equal(2, Count(b.Show("buttonsObj"), "PlayerButton(Clone)"));
            Assert.Matches("text=\"[1-5]\"", a.Show("timerText"));
        }
    }

    [Fact]
    public void PlayerButtonsToggleTheChoice()
    {
        (Copy a, Copy b) = Match();
        using (a)
        using (b)
        {
            // Clicking the second player button on copy a turns on only that button. The choice
            // stays local, so copy b shows no Selected player, and a second click clears it again.
            string buttons = a.Show("buttonsObj", "click PlayerButton(Clone) 1");
            Assert.Equal(new[] { "ButtonOff", "ButtonOn" }, Regex.Matches(buttons, @"sprite=(\w+)").Select(m => m.Groups[1].Value));
            Assert.Equal(1, Count(a.Show("PlayersObj"), "Selected pos"));
            Assert.Equal(0, Count(b.Show("PlayersObj"), "Selected pos"));
            Assert.DoesNotContain("ButtonOn", a.Show("buttonsObj", "click PlayerButton(Clone) 1"));
            Assert.Equal(0, Count(a.Show("PlayersObj"), "Selected pos"));
        }
    }

    [Fact]
    public void RoundsPlayTheSameOnBothCopies()
    {
        (Copy a, Copy b) = Match();
        using (a)
        using (b)
        {
            string queue = a.Show("ActionObjContainer");
            a.Send("click PlayerButton(Clone) 0", "click PlayerButton(Clone) 1");
            b.Send("click PlayerButton(Clone) 1");
            // After 13.5 s, the action that sat at (-150,0) in a's queue before the round must be
            // the current action at (-50,0).
            Assert.Equal(Sprite(queue, "-150,0"), Sprite(a.Show("CrtActionObjContainer", "wait 13.5"), "-50,0"));
            Assert.Equal(a.Show("gameObj"), b.Show("gameObj"));
            Assert.Equal(a.Show("PlayersObj"), b.Show("PlayersObj"));
        }
    }

    [Fact]
    public void LeavingMidMatchLetsTheOtherFinish()
    {
        (Copy a, Copy b) = Match();
        using (a)
        using (b)
        {
            // After b leaves with Escape, a drops to one player button, shows WinnerObj within 6
            // s, and returns to the main page about 4 s later.
            Assert.Contains("PageMain", b.Show("Pages", "key Escape"));
            Assert.Equal(1, Count(a.Show("buttonsObj", "wait 0.5"), "PlayerButton(Clone)"));
            Assert.Contains("WinnerObj", a.Show("gameObj", "wait 6"));
            Assert.Contains("PageMain", a.Show("Pages", "wait 4"));
        }
    }
}
