/// <summary>
/// Names how a game ended for a player: won, died, or drawn.
/// </summary>
public enum EndGameState {
    Win,
    Dead,
    Draw,
}
