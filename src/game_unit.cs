using UnityEngine;

/// <summary>
/// A prop standing on a tile. It may block moves through the tile and bullets over it.
/// </summary>
public class game_unit : MonoBehaviour
{
	public int seed; // set by the level from the tile and level id
	public bool block_move = true;
	public bool block_bullet = false;
}
