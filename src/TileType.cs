/// <summary>
/// Names tile kinds; Empty is first, so it is the default value.
/// </summary>
public enum TileType
{
	Empty,
	Hole,
}
