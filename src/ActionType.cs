/// <summary>
/// Enumerates four player actions: moving, turning left or right, and shooting.
/// </summary>
public enum ActionType
{
	Move,
	TurnLeft,
	TurnRight,
	Shoot,
}
