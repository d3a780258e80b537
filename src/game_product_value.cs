/*
 * Builds the list of rewards a product grants and lays it out for different screens. set_product
 * hides every reward container. If the product is active, it then shows and fills one container
 * per reward in a fixed order: currencies, boosters, hero skin, weapon, health, move, attack. Each
 * shown reward adds its image, text and CanvasGroup to three parallel lists. The public display
 * methods call set_product and then adjust the grid or entries. display_shop enlarges a lone
 * reward, display_wheel hides labels, display_level_rewards sets a six-column grid, and
 * display_collected floats the entries upward before destroying the object.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections;
using System.Collections.Generic;

public class game_product_value : MonoBehaviour
{
	/// <summary>
	/// Parallel lists: entry k in each belongs to the same reward, in the order set_product adds
	/// them.
	/// </summary>
	private List<CanvasGroup> containers		= new List<CanvasGroup>();
	private List<Text> texts					= new List<Text>();
	private List<Image> images					= new List<Image>();

	/// <summary>
	/// Used only by display_shop for a lone reward. set_product replaces these values for the hero
	/// skin and the weapon.
	/// </summary>
	private float one_item_image_scale			= 2.0f;
	private float one_item_image_y				= 50.0f;

	private float one_item_text_scale			= 1.5f;
	private float one_item_text_y				= -50.0f;


	// cash/gold/stars/spins
	public GameObject container_cash;
	public GameObject container_gold;
	public GameObject container_stars;
	public GameObject container_spins;

	// boosters
	public GameObject container_booster_duplicator;
	public GameObject container_booster_medibomber;
	public GameObject container_booster_terminator;
	public GameObject container_booster_exterminator;
	public GameObject container_booster_groundster;
	public GameObject container_booster_snatcher;

	// items for hero
	public GameObject container_hero_health;
	public GameObject container_hero_move;
	public GameObject container_hero_attack;
	public GameObject container_hero_skin;
	public GameObject container_hero_weapon;

	// values
	public Text text_cash;
	public Text text_gold;
	public Text text_stars;
	public Text text_spins;

	// booster values
	public Text text_booster_duplicator;
	public Text text_booster_medibomber;
	public Text text_booster_terminator;
	public Text text_booster_exterminator;
	public Text text_booster_groundster;
	public Text text_booster_snatcher;

	// hero item values
	public Text text_hero_health;
	public Text text_hero_move;
	public Text text_hero_attack;
	public Text text_hero_weapon;

	// cash/gold/stars/spins
	public Image image_cash;
	public Image image_gold;
	public Image image_stars;
	public Image image_spins;

	// boosters
	public Image image_booster_duplicator;
	public Image image_booster_medibomber;
	public Image image_booster_terminator;
	public Image image_booster_exterminator;
	public Image image_booster_groundster;
	public Image image_booster_snatcher;

	// items for hero
	public Image image_hero_health;
	public Image image_hero_move;
	public Image image_hero_attack;
	public Image image_hero_skin;
	public Image image_hero_weapon;

	public GridLayoutGroup grid;

	public void display_wheel(game_product product)
	{
		// Sixteen columns of near-zero cells, centred.
		grid.constraintCount = 16;
		grid.cellSize = new Vector2 (2, 0);
		grid.childAlignment	= TextAnchor.MiddleCenter;

		set_product (product);

		// The weapon description is hidden on the wheel even when it is the only reward.
		text_hero_weapon.gameObject.SetActive (false);

		// reminder: after calling set_product
		if (texts.Count > 1)
		{
			foreach (Text tx in texts)
			{
				// The hero skin adds a null text, which this check skips.
				if (tx)
				{
					tx.gameObject.SetActive (false);
				}
			}
		}
	}
	public void display_level_rewards(game_product product)
	{
		// Six columns of 80 by 100 cells, aligned to the top.
		grid.constraintCount = 6;
		grid.childAlignment	= TextAnchor.UpperCenter;
		grid.cellSize = new Vector2 (80, 100);

		set_product (product);
	}
	public void display_shop(game_product product)
	{
		set_product (product);

		// A lone reward is moved and scaled to fill the tile. By default the image moves up 50 and
		// doubles in size, and the text moves down 50 and grows by 1.5. The null checks cover the
		// hero skin, which has no text.
		if (images.Count == 1)
		{
			if (images [0] != null) {
				images [0].transform.localPosition += Vector3.up * one_item_image_y;
			}

			if (texts [0] != null) {
				texts [0].transform.localPosition += Vector3.up * one_item_text_y;
			}
		
			if (images [0] != null) {
				images [0].transform.localScale *= one_item_image_scale;
			}

			if (texts [0] != null) {
				texts [0].transform.localScale *= one_item_text_scale;
			}
		}
	}
	public float display_collected(game_product product)
	{
		set_product (product);

		float duration		= 0.5f;
		float spread		= 0.25f;

		StartCoroutine (display_collected_coroutine (duration, spread));

		// Returns how long the animation runs. Entries start spread seconds apart and each lasts
		// duration. With 3 entries this is 3 × 0.5 − 2 × 0.25 = 1.0, the moment the last entry,
		// started at 0.5, ends. With no entries it is 0.25.
		return (((float)containers.Count) * duration) - (((float)(containers.Count - 1)) * spread);
	}
	private IEnumerator display_collected_coroutine(float duration, float spread)
	{
		Vector3 from		= Vector3.up * 100.0f;
		Vector3 to			= Vector3.up * 300.0f;

		// Disables the layout so the grid does not overwrite the positions set below.
		grid.enabled		= false;

		foreach (CanvasGroup c in containers)
		{
			c.transform.localPosition		= from;
		}

		Billboard b			= this.GetComponent<Billboard> ();
		b.enabled			= true;
		b.FixedScale		= true;

		float edge			= 0.25f;

		float start			= Time.realtimeSinceStartup;
		float end			= start + (((float)containers.Count) * duration) - (((float)(containers.Count - 1)) * spread);

		while (Time.realtimeSinceStartup < end) {

			int index		= -1;

			foreach (CanvasGroup c in containers)
			{
				index++;

				float s		= start + (((float)index) * spread);
				float e		= s + duration;

				// Each entry's progress runs from 0 to 1 over its own window and is clamped before
				// the window starts and after it ends.
				float f 	= Mathf.Clamp01 ((Time.realtimeSinceStartup - s) / (e - s));

				c.transform.localPosition		= Vector3.Lerp (from, to, f);

				// Alpha ramps up over the first quarter and down over the last. For example, f 0.1
				// gives 0.4, f 0.5 gives 1, and f 0.9 gives 0.4.
				if (f < edge)
				{
					c.alpha = f / edge;
				} else
				if (1.0f - f < edge)
				{
					c.alpha = (1.0f - f) / edge;
				} else {
					c.alpha = 1.0f;
				}
			}
			yield return 0;
		}

		// The object removes itself as soon as the last entry ends, so the caller must not use it
		// afterwards.
		DestroyImmediate (gameObject);
	}

	// do not call this manualy
	private void set_product(game_product product)
	{
		reset_all ();

		// The check comes after the reset, so an inactive product leaves every container hidden.
		if (!product.is_active(false))
		{
			return;
		}

		if (product.value_cash > 0)
		{
			images.Add (image_cash);
			texts.Add (text_cash);

			container_cash.SetActive (true);
			containers.Add (container_cash.GetComponent<CanvasGroup> ());

			text_cash.text = product.value_cash.ToString ();
		} 

		if (product.value_gold > 0)
		{
			images.Add (image_gold);
			texts.Add (text_gold);

			container_gold.SetActive (true);
			containers.Add (container_gold.GetComponent<CanvasGroup> ());

			text_gold.text = product.value_gold.ToString ();
		} 

		if (product.value_stars > 0)
		{
			images.Add (image_stars);
			texts.Add (text_stars);

			container_stars.SetActive (true);
			containers.Add (container_stars.GetComponent<CanvasGroup> ());

			text_stars.text = product.value_stars.ToString ();
		}

		if (product.value_spins > 0)
		{
			images.Add (image_spins);
			texts.Add (text_spins);

			container_spins.SetActive (true);
			containers.Add (container_spins.GetComponent<CanvasGroup> ());

			text_spins.text = product.value_spins.ToString ();
		}

		// boosters
		if (product.value_boosters.ContainsKey ("duplicator") && product.value_boosters["duplicator"] > 0)
		{
			images.Add (image_booster_duplicator);
			texts.Add (text_booster_duplicator);

			container_booster_duplicator.SetActive (true);
			containers.Add (container_booster_duplicator.GetComponent<CanvasGroup> ());

			text_booster_duplicator.text = product.value_boosters["duplicator"].ToString();
		}
		// As with duplicator, the key is tested before it is read, so a booster missing from
		// value_boosters is skipped. So is a count of 0 or less.
		if (product.value_boosters.ContainsKey ("medibomber") && product.value_boosters["medibomber"] > 0)
		{
			images.Add (image_booster_medibomber);
			texts.Add (text_booster_medibomber);

			container_booster_medibomber.SetActive (true);
			containers.Add (container_booster_medibomber.GetComponent<CanvasGroup> ());

			text_booster_medibomber.text = product.value_boosters["medibomber"].ToString();
		}
		if (product.value_boosters.ContainsKey ("terminator") && product.value_boosters["terminator"] > 0)
		{
			images.Add (image_booster_terminator);
			texts.Add (text_booster_terminator);

			container_booster_terminator.SetActive (true);
			containers.Add (container_booster_terminator.GetComponent<CanvasGroup> ());

			text_booster_terminator.text = product.value_boosters["terminator"].ToString();
		}
		if (product.value_boosters.ContainsKey ("exterminator") && product.value_boosters["exterminator"] > 0)
		{
			images.Add (image_booster_exterminator);
			texts.Add (text_booster_exterminator);

			container_booster_exterminator.SetActive (true);
			containers.Add (container_booster_exterminator.GetComponent<CanvasGroup> ());

			text_booster_exterminator.text = product.value_boosters["exterminator"].ToString();
		}
		if (product.value_boosters.ContainsKey ("groundster") && product.value_boosters["groundster"] > 0)
		{
			images.Add (image_booster_groundster);
			texts.Add (text_booster_groundster);

			container_booster_groundster.SetActive (true);
			containers.Add (container_booster_groundster.GetComponent<CanvasGroup> ());

			text_booster_groundster.text = product.value_boosters["groundster"].ToString();
		}
		if (product.value_boosters.ContainsKey ("snatcher") && product.value_boosters["snatcher"] > 0)
		{
			images.Add (image_booster_snatcher);
			texts.Add (text_booster_snatcher);

			container_booster_snatcher.SetActive (true);
			containers.Add (container_booster_snatcher.GetComponent<CanvasGroup> ());

			text_booster_snatcher.text = product.value_boosters["snatcher"].ToString();
		}

		if (!string.IsNullOrEmpty (product.value_hero_model))
		{
			// The hero skin sets a lone-entry layout with no shift and 3.5× scale. It adds null as
			// its text to keep the three lists aligned.
			one_item_image_y		= 0.0f;
			one_item_image_scale	= 3.5f;

			images.Add (image_hero_skin);
			texts.Add (null);

			container_hero_skin.SetActive (true);
			containers.Add (container_hero_skin.GetComponent<CanvasGroup> ());

			// Gets a texture for the model from app.screenshot, passing 512, and wraps the whole
			// texture in a sprite pivoted at its centre.
			Texture2D skin = app.screenshot.entity_skin_texture(product.value_hero_model, 512);
			Sprite image = Sprite.Create(skin, new Rect(0.0f, 0.0f, (float)skin.width, (float)skin.height), new Vector2(0.5f, 0.5f));

			image_hero_skin.sprite = image;
		} 

		if (!string.IsNullOrEmpty (product.value_hero_weapon_model) &&
			!string.IsNullOrEmpty (product.value_hero_weapon_type) && 
			!string.IsNullOrEmpty (product.value_hero_weapon_mode) &&
			product.value_hero_weapon_type != "none")
		{
			// A weapon needs model, type and mode set and a type other than "none". Its lone-entry
			// layout replaces any layout set by the skin above.
			one_item_image_scale	= 3.0f;
			one_item_image_y		= 100.0f;

			one_item_text_scale		= 1.5f;
			one_item_text_y			= -75.0f;

			images.Add (image_hero_weapon);
			texts.Add (text_hero_weapon);

			container_hero_weapon.SetActive (true);
			containers.Add (container_hero_weapon.GetComponent<CanvasGroup> ());

			Texture2D skin = app.screenshot.model_weapon_texture(product.value_hero_weapon_model, 512);
			Sprite image = Sprite.Create(skin, new Rect(0.0f, 0.0f, (float)skin.width, (float)skin.height), new Vector2(0.5f, 0.5f));

			image_hero_weapon.sprite = image;

			// Builds three lines: range and force as min - max, then the explode radius, for
			// example "Range: 1 - 3".
			string desc =  "";
			desc += "Range: " + product.value_hero_weapon_range_min.ToString() 
				+ " - "
				+ product.value_hero_weapon_range_max.ToString() 
				+ "\n";

			desc += "Force: " + product.value_hero_weapon_force_min.ToString() 
				+ " - "
				+ product.value_hero_weapon_force_max.ToString() 
				+ "\n";

			desc += "Affect Radius: " + product.value_hero_weapon_explode_radius.ToString();

			text_hero_weapon.text = desc;
		} 


		// Health, move range and move range with weapon follow the same pattern as the currencies
		// and come after the skin and weapon.
		if (product.value_hero_health > 0)
		{
			images.Add (image_hero_health);
			texts.Add (text_hero_health);

			container_hero_health.SetActive (true);
			containers.Add (container_hero_health.GetComponent<CanvasGroup> ());

			text_hero_health.text = product.value_hero_health.ToString ();
		}

		if (product.value_hero_move_range > 0)
		{
			images.Add (image_hero_move);
			texts.Add (text_hero_move);

			container_hero_move.SetActive (true);
			containers.Add (container_hero_move.GetComponent<CanvasGroup> ());

			text_hero_move.text = product.value_hero_move_range.ToString ();
		}

		if (product.value_hero_move_range_with_weapon > 0)
		{
			images.Add (image_hero_attack);
			texts.Add (text_hero_attack);

			container_hero_attack.SetActive (true);
			containers.Add (container_hero_attack.GetComponent<CanvasGroup> ());

			text_hero_attack.text = product.value_hero_move_range_with_weapon.ToString ();
		}


	}

	private void reset_all()
	{
		// Every container starts hidden, so set_product shows only what the current product
		// grants.
		container_cash.SetActive(false);
		container_gold.SetActive(false);
		container_stars.SetActive(false);
		container_spins.SetActive(false);

		// boosters
		container_booster_duplicator.SetActive (false);
		container_booster_medibomber.SetActive (false);
		container_booster_terminator.SetActive (false);
		container_booster_exterminator.SetActive (false);
		container_booster_groundster.SetActive (false);
		container_booster_snatcher.SetActive (false);

		// hero
		container_hero_health.SetActive (false);
		container_hero_move.SetActive (false);
		container_hero_attack.SetActive (false);
		container_hero_skin.SetActive (false);
		container_hero_weapon.SetActive (false);
	}
}
