using UnityEngine;

/// <summary>
/// The ground of one tile. init() picks one of its textures from the seed, so a level always looks
/// the same. The level stitches the overlap textures of higher-priority neighbours over it.
/// </summary>
public class ground_base : MonoBehaviour
{
	public int seed;
	public Texture2D[] textures; // variants; when empty texTexture is used as set
	public Texture2D texTexture;
	public Texture2D texOverlap; // drawn over lower-priority neighbours, from the top edge
	public int overlap_priority;

	// set by the level's stitching: this tile already carries that seam
	[HideInInspector] public bool overlap_bottom;
	[HideInInspector] public bool overlap_right;

	public void init()
	{
		overlap_bottom = false;
		overlap_right = false;

		if (textures != null && textures.Length > 0)
		{
			texTexture = textures[new System.Random(seed).Next(textures.Length)];
		}
		SetTexture(texTexture);
	}

	public string GetTextureName()
	{
		return texTexture ? texTexture.name : name;
	}

	public void SetTexture(Texture2D tex)
	{
		if (!tex) return;
		Renderer rend = GetComponentInChildren<Renderer>();
		if (rend) rend.material.mainTexture = tex;
	}
}
