/// <summary>
/// Names game-loop phases: none, player input, waiting on input or animation, finished.
/// </summary>
public enum GameFlowState
{
	None,
	PlayerInput,
	WaitForInput,
	WaitForAnim,
	FinishedGameLoop,
}
