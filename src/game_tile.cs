/*
 * A board tile that places itself on the grid, creates its ground and optional rescue object, and
 * shows one highlight for moves, weapon targets or team. mark always calls unmark first, which
 * hides every square and triangle and clears the visible references. mark then shows either a top
 * and bottom triangle pair or a single square. Click scaling and blinking act on whatever
 * highlight mark left visible, so they only have an effect after mark.
 */
using UnityEngine;
using System.Collections;

public class game_tile : MonoBehaviour
{
	private GameObject tile_ground;
	public game_unit tile_unit;
	public game_entity tile_entity;
	public game_pickup tile_pickup;
    private bool onclick;
    
    // square colors (normal)
	public GameObject square_move;
	public GameObject square_damage;
	public GameObject square_heal;
	public GameObject square_player;
	public GameObject square_enemy;
	public GameObject square_civilian;
    public GameObject square_booster;
    
    // trigangle (colors when weapon block is enabled)
	public GameObject trig_move;
	public GameObject trig_damage;
	public GameObject trig_heal;
	public GameObject trig_player;
	public GameObject trig_enemy;
    public GameObject trig_civilian;

    // visible 3d number
    public TextMesh tile_text;

    private GameObject visible_top_trig;
	private GameObject visible_bottom_trig;
	private GameObject visible_square;

    // rescue mission object
    [HideInInspector]
    public int rescue_times;
    public GameObject rescue_object;
	public GameObject rescue_prefab;

	private bool blinking;
	private AudioSource aud;
    public AudioClip sound_click;

	void Awake()
	{
        instance_id = gameObject.GetInstanceID();
		aud = GetComponent<AudioSource>();
	}

	void Start()
	{
	}
	
	/// <summary>
	/// Swaps the player and enemy objects for both squares and triangles, so later mark calls show
	/// each team in the other's color; a second call restores them.
	/// </summary>
	public void swap_colors_of_player_and_enemy()
	{
		GameObject player, enemy;
		player = square_player;
		enemy = square_enemy;
		square_player = enemy;
		square_enemy = player;
		player = trig_player;
		enemy = trig_enemy;
		trig_player = enemy;
		trig_enemy = player;
	}

	[HideInInspector]
	public int instance_id;
	public int tile_x = -1;
	public int tile_y = -1;
	public ground_base ground;
	public Vector3 _position;
	/// <summary>
	/// Rows grow along negative z: tile 3x2 gets local position (3, 0, -2). Without a prefab no
	/// ground is made and ground stays null.
	/// </summary>
	public void SetTile(int x, int y, GameObject prefab, Transform container, int tile_seed)
	{
		tile_x = x;
		tile_y = y;
		transform.localPosition = new Vector3(tile_x, 0, -tile_y);
		name = x + "x" + y;
		transform.parent = container;
        _position = transform.position;

        // The ground is parented and zeroed on the tile, then receives the seed before init runs.
        if (prefab)
		{
			tile_ground = Instantiate(prefab, Vector3.zero, Quaternion.identity) as GameObject;
			tile_ground.name = prefab.name;
			tile_ground.transform.parent = transform;
            tile_ground.transform.localPosition = Vector3.zero;
            ground = tile_ground.GetComponent<ground_base>();
            ground.seed = tile_seed;
            ground.init();
        }
	}

    /// <summary>
    /// A count below 1 creates no rescue object and leaves rescue_times unchanged.
    /// </summary>
    public void SetRescue(int times)
    {
        if (times < 1) return;
		rescue_times = times;
		rescue_object = Instantiate(rescue_prefab, Vector3.zero, Quaternion.identity) as GameObject;
		rescue_object.name = rescue_prefab.name;
		rescue_object.transform.SetParent(transform);
        rescue_object.transform.localPosition = Vector3.zero;
	}

    /// <summary>
    /// weapon 1 means heal, -1 damage and -9 booster. Triangles appear only for 1 or -1 together
    /// with move or team. For example, move with weapon -1 shows trig_damage on top and trig_move
    /// below. Weapon 0 with team, on a tile whose entity has team 1, shows square_player.
    /// </summary>
    public void mark(bool move, int weapon, bool team)
 	{
 		unmark();
		if (weapon == 1 || weapon == -1)
		{
			if (move || team)
			{
				if (weapon == 1)
				{
					trig_heal.SetActive(true);
					visible_top_trig = trig_heal;
				}
				else if (weapon == -1)
				{
					trig_damage.SetActive(true);
					visible_top_trig = trig_damage;
				}
				
				if (move)
				{
					trig_move.SetActive(true);
					visible_bottom_trig = trig_move;
				}
				else if (team && tile_entity)
				{
					if (tile_entity.team == -1)
					{
						trig_enemy.SetActive(true);
						visible_bottom_trig = trig_enemy;
					}
					else if (tile_entity.team == 0)
					{
						trig_civilian.SetActive(true);
						visible_bottom_trig = trig_civilian;
					}
					else if (tile_entity.team == 1)
					{
						trig_player.SetActive(true);
						visible_bottom_trig = trig_player;
					}
				}
				// When team is set but the tile has no entity, only the top triangle is shown.
				return;
			}
		}
		
		// Reached with weapon 1 or -1 only when neither move nor team is set, so a plain heal or
		// damage square is shown.
		if (weapon == 1)
		{
			square_heal.SetActive(true);
			visible_square = square_heal;
            return;
        }
		
		if (weapon == -9)
		{
			square_booster.SetActive(true);
			visible_square = square_booster;
            return;
        }
		
		if (weapon == -1)
		{
			square_damage.SetActive(true);
			visible_square = square_damage;
            return;
        }
		
		if (move)
		{
			square_move.SetActive(true);
            visible_square = square_move;
			return;
        }
		
		if (team && tile_entity)
		{
			if (tile_entity.team == -1)
			{
				square_enemy.SetActive(true);
                visible_square = square_enemy;
				return;
            }
			else if (tile_entity.team == 0)
			{
				square_civilian.SetActive(true);
                visible_square = square_civilian;
				return;
            }
			else if (tile_entity.team == 1)
			{
				square_player.SetActive(true);
                visible_square = square_player;
				return;
			}
		}
	}
     public void click_sound()
     {
        aud.PlayOneShot(sound_click);
    }
    /// <summary>
    /// A visible square always takes precedence; otherwise tile_side 1 enlarges the top triangle
    /// and -1 the bottom one. The onclick flag keeps repeated presses from stacking.
    /// </summary>
    public void mark_to_click_start(int tile_side)
	{
		if (onclick) return;
		onclick = true;
		if (visible_square) visible_square.transform.localScale = Vector3.one * 1.1f;
		else if (visible_top_trig && tile_side == 1) visible_top_trig.transform.localScale = Vector3.one * 1.1f;
		else if (visible_bottom_trig && tile_side == -1) visible_bottom_trig.transform.localScale = Vector3.one * 1.1f;
	}
	
	public void mark_to_click_cancel()
	{
		if (onclick == false) return;
		onclick = false;
		if (visible_top_trig) visible_top_trig.transform.localScale = Vector3.one;
		if (visible_bottom_trig) visible_bottom_trig.transform.localScale = Vector3.one;
		if (visible_square) visible_square.transform.localScale = Vector3.one;
	}

    /// <summary>
    /// unblink must run before the references are cleared, because it needs visible_square to
    /// restore that square's color.
    /// </summary>
    public void unmark()
	{
		unblink();
		
		if (visible_top_trig) visible_top_trig.transform.localScale = Vector3.one;
		if (visible_bottom_trig) visible_bottom_trig.transform.localScale = Vector3.one;
		if (visible_square) visible_square.transform.localScale = Vector3.one;

		visible_top_trig = null;
		visible_bottom_trig = null;
		visible_square = null;
		
        square_move.SetActive(false);
        square_damage.SetActive(false);
        square_heal.SetActive(false);
        square_player.SetActive(false);
		square_enemy.SetActive(false);
		square_civilian.SetActive(false);
		square_booster.SetActive(false);
		
		trig_move.SetActive(false);
        trig_damage.SetActive(false);
        trig_heal.SetActive(false);
		trig_player.SetActive(false);
		trig_enemy.SetActive(false);
		trig_civilian.SetActive(false);

		// Resets onclick so the next press can enlarge a highlight again.
		mark_to_click_cancel();
    }

    // blink visible square (unit life lost or kill)
    public void blink()
	{
		// unblink clears the square's reference, which the new blink still needs.
		var square = visible_square;
		unblink();
		visible_square = square;
		StartCoroutine(blinkLoop());
    }
	/// <summary>
	/// StopAllCoroutines ends blinkLoop before it reaches its own color reset, so the color is
	/// restored here instead. This also clears visible_square, which is why blink saves that
	/// reference first.
	/// </summary>
	private void unblink()
	{
		StopAllCoroutines();
		if (blinking == false) return;
		blinking = false;
		if (!visible_square) return;

        Renderer rend = visible_square.GetComponentInChildren<Renderer>();
		visible_square = null;
        if (!rend) return;
        rend.material.color = new Color(1, 1, 1, 1);
    }
	IEnumerator blinkLoop()
	{
		if (!visible_square) yield break;
		Renderer rend = visible_square.GetComponentInChildren<Renderer>();
		if (!rend) yield break;
		blinking = true;
        float duration = 0.95f;
        while (blinking)
		{
			// Alpha follows a cosine with a period of 0.95 seconds: at a multiple of 0.95 s it is
			// 1, and half a period later it is 0.
			float alpha = Mathf.Cos(Time.time / duration * 2 * Mathf.PI) * 0.5f + 0.5f;
            rend.material.color = new Color(1, 1, 1, alpha);
			yield return 0;
		}
        rend.material.color = new Color(1, 1, 1, 1);
    }

    /// <summary>
    /// hasChanged is cleared here so that only later movement refreshes the cached _position.
    /// </summary>
    void Update()
	{
        if (transform.hasChanged)
        {
            transform.hasChanged = false;
            _position = transform.position;
        }
    }
}
