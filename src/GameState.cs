/// <summary>
/// Names the top-level mode: none, in the lobby, or in a game.
/// </summary>
public enum GameState
{
	None,
	Lobby,
	Game,
}
