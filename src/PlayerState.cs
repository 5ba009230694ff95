/// <summary>
/// Names a player's status: in lobby, ready, in game, or spectating.
/// </summary>
public enum PlayerState
{
	Lobby,
	Ready,
	Game,
	Spectator,
}
