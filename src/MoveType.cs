/// <summary>
/// Names a move outcome; NotSet is the default zero value, distinct from None.
/// </summary>
public enum MoveType
{
	NotSet,
	None,
	Fail,
	Move,
}
