/*
 * Builds and tears down a grid of tile objects for one game, and answers neighbour and camera
 * queries about that grid. OnInit must run first, because it reads the tile dimensions from the
 * prefab's scale. OnStartGame then fills board column by column, indexed as board[x][y], and
 * scatters random holes. OnDespawn destroys the tiles only if a game was started. GetTileInDir
 * uses the same indexing and bounds as the build loop, and SetGameCamera frames the board from
 * boardSize and tileSize.
 */
using System.Collections.Generic;
using UnityEngine;

public class LevelManager : MonoBehaviour
{
	public static LevelManager instance;

	[System.NonSerialized] public bool started;
	public GameObject tilePrefab;
	[System.NonSerialized] public Vector2 tileSize;
	[System.NonSerialized] public float tileHeight;
	/// <summary>
	/// Four unit steps, right, up, left and down in grid terms, usable as the dir argument of
	/// GetTileInDir.
	/// </summary>
	[System.NonSerialized] public List<Vector2> tileDirs = new List<Vector2>()
		{
			new Vector2( 1, 0),
			new Vector2( 0, 1),
			new Vector2(-1, 0),
			new Vector2( 0,-1)
		};

	[System.NonSerialized] public GameObject levelObj;
	[System.NonSerialized] public Vector2 boardSize;
	[System.NonSerialized] public List<List<Tile>> board;
	/// <summary>
	/// x and y are passed as the two bounds to gameRng.Next, which picks how many holes to place.
	/// </summary>
	public Vector2 holeTileNrRange;

	public void Awake()
	{
		instance = this;
	}

	public void OnInit()
	{
		started = false;
		levelObj = SceneReferences.instance.levelObj;
		tileSize = new Vector2(tilePrefab.transform.localScale.x, tilePrefab.transform.localScale.z);
		tileHeight = tilePrefab.transform.localScale.y;
	}

	public void OnDespawn()
	{
		// Keeps this from tearing down a board that OnStartGame never built.
		if (!started)
			return;

		for (int i = 0; i < boardSize.x; i++)
		{
			for (int k = 0; k < boardSize.y; k++)
			{
				board[i][k].OnEndGame();
				Destroy(board[i][k].gameObject);
			}

			board[i].Clear();
			board[i] = null;
		}

		board.Clear();
		board = null;
	}

	public void OnStartGame(CreateGameData data)
	{
		started = true;

		boardSize = data.boardSize;
		board = new List<List<Tile>>();
		for (int i = 0; i < data.boardSize.x; i++)
		{
			board.Add(new List<Tile>());
			for (int k = 0; k < data.boardSize.y; k++)
			{
				Tile tile = GameObject.Instantiate(tilePrefab).GetComponent<Tile>();
				// Each tile receives its grid coordinates, which GetTileInDir later reads back
				// through tile.pos.
				tile.OnStartGame(new Vector2(i, k));
				board[i].Add(tile);
			}
		}

		int holeCount = GameManager.instance.gameRng.Next((int)holeTileNrRange.x, (int)holeTileNrRange.y);
		for (int i = 0; i < holeCount; i++)
		{
			// Each position is drawn independently, so the same tile can be picked twice and end
			// up with fewer distinct holes than holeCount.
			int x = GameManager.instance.gameRng.Next(0, (int)boardSize.x);
			int y = GameManager.instance.gameRng.Next(0, (int)boardSize.y);
			board[x][y].SetType(TileType.Hole);
		}
	}

	public Vector3 GetCameraPosition()
	{
		float width = boardSize.x * tileSize.x;
		float offsetx = tileSize.x / 2.0f;
		float height = boardSize.y * tileSize.y;
		// Example: boardSize (4,6) and tileSize (1,1) give width 4, offset 0.5 and height 6, so
		// the camera sits at (1.5, 5, -3).
		return new Vector3(width / 2 - offsetx, height - 1, -height / 2);
	}

	public void SetGameCamera(Transform camera)
	{
		camera.position = GetCameraPosition();
		camera.eulerAngles = new Vector3(45, 0, 0);
	}

	public Tile GetTileInDir(Tile tile, Vector2 dir)
	{
		if (tile == null)
			return null;

		Vector2 newPos = tile.pos + dir;
		// Both a null tile and an off-board neighbour return null, so callers must check the
		// result.
		if (newPos.x < 0 || newPos.x >= boardSize.x || newPos.y < 0 || newPos.y >= boardSize.y)
			return null;

		return board[(int)newPos.x][(int)newPos.y];
	}
}
