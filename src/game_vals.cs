using UnityEngine;

/// <summary>
/// Values kept on a UI row for its click handler, such as the tile of a mission objective.
/// </summary>
public class game_vals : MonoBehaviour
{
	public int x;
	public int y;
	public bool b;
}
