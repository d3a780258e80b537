/*
 * Fills one store tile from a product. set_product adds a reward grid from product_value_prefab,
 * starts loading the optional image, and locks the tile when the product's campaign level is above
 * vars.campaign_level(-1). It also shows the ribbon and an end-date countdown and labels the buy
 * button by cost type. The countdown refreshes every second and destroys the tile a minute before
 * the end date. button_image fades the image panel in or out, and button_buy passes the purchase
 * to the product.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections;
using System.Collections.Generic;

public class game_product_item : MonoBehaviour
{
	private game_product product;

	public CanvasGroup wrapper;

	public CanvasGroup locked;
	public Text locked_level;

	public GameObject product_value_container;
	public GameObject product_value_prefab;

	public CanvasGroup product_image_container;
	public CanvasGroup product_image_object;
	public RawImage product_image;
	/// <summary>
	/// Target of the image fade. It starts true because set_product shows the image panel, so the
	/// first click hides it.
	/// </summary>
	private bool show_image						= true;

	public CanvasGroup ribbon;
	public Text ribbon_text;

	public Text prodcut_name;

	public CanvasGroup enddate_container;
	public Text enddate_text;

	public Text buy_text;

	public CanvasGroup buy_icon_cash, buy_icon_gold, buy_icon_stars, buy_icon_spins;

	public CanvasGroup buy_button;
	public CanvasGroup mask_image;

	private float timer_start						= 0.0f;
	private int seconds_left						= 0;

	private bool have_image							= false;

	private Coroutine update_image_coroutine;

	void Start () 
	{
		
	}

	private void display(CanvasGroup el, bool show)
	{
		el.alpha						= (show) ? 1.0f : 0.0f;
		el.interactable					= (show) ? true : false;
		el.blocksRaycasts				= (show) ? true : false;
	}
	private void update_seconds()
	{
		int seconds						= Mathf.RoundToInt (Time.realtimeSinceStartup - timer_start);
		int l							= seconds_left - seconds;

		// Same countdown as the banner item: a minute is held back and the tile is destroyed once
		// that runs out. For example, 125 remaining seconds read "02:05".
		l								-= 60;

		if (l < 0)
		{
			Destroy (gameObject);
			return;
		}

		int hours						= l / 3600;
		l								-= (hours * 3600);

		int minutes						= l / 60;
		l								-= (minutes * 60);

		string time						= "";

		if (hours > 0)
		{
			time						+= hours.ToString () + ":";
		}

		time							+= (minutes < 10) ? "0" + minutes.ToString () : minutes.ToString ();
		time							+= ":";
		time							+= (l < 10) ? "0" + l.ToString () : l.ToString ();

		enddate_text.text				= time;
	}
	private IEnumerator update_product()
	{
		while (true)
		{
			update_seconds ();

			yield return new WaitForSeconds (1.0f);
		}
	}

	private void product_image_loaded(game_cache_file file)
	{
		if (file.error ())
		{
			return;
		}

		product_image.texture		= file.texture ();
		
		// The panel is shown when loading starts; the picture object appears only once its texture
		// is in place.
		display (product_image_object, true);
	}
	public void button_image()
	{
		if (!have_image)
		{
			return;
		}

		show_image					= !show_image;

		// Stopping the running fade lets a second click reverse it mid-way. update_image starts
		// from the panel's current alpha, so there is no jump.
		if (update_image_coroutine != null) {
			StopCoroutine (update_image_coroutine);
		}

		update_image_coroutine = StartCoroutine (update_image ());
	}
	private IEnumerator update_image()
	{
		float duration				= 0.4f;

		// Uses level time, which Time.timeScale scales, so the 0.4-second fade slows or pauses
		// with the game clock.
		float start					= Time.timeSinceLevelLoad;
		float end					= start + duration;

		float from					= product_image_container.alpha;
		float to					= (show_image) ? 1.0f : 0.0f;

		while (end > Time.timeSinceLevelLoad)
		{
			float f					= Mathf.Clamp ( (Time.timeSinceLevelLoad - start) / (end - start), 0.0f, 1.0f);
			product_image_container.alpha	= Mathf.Lerp (from, to, f);
			yield return 0;
		}

		// Ends with display so that interactable and blocksRaycasts match the final alpha.
		display (product_image_container, show_image);
	}

	public void set_product(game_product _product)
	{
		product						= _product;

		GameObject c				= Instantiate(product_value_prefab);
		c.transform.SetParent (product_value_container.transform, false);

		game_product_value pc		= c.GetComponent<game_product_value> ();
		pc.display_shop (product);

		if (!string.IsNullOrEmpty (product.image))
		{
			// Only a product with an image lets button_image toggle the panel.
			have_image				= true;

			display (product_image_container, true);
			display (product_image_object, false);

			app.load (product.image, product_image_loaded);
		} else {
			display (product_image_container, false);
		}

		prodcut_name.text			= product.product_name;

		// When locked, the mask dims to 0.1 and neither the wrapper nor the buy button takes
		// input.
		if (product.campaign_level > vars.campaign_level (-1))
		{
			display (locked, true);
			locked_level.text		= product.campaign_level.ToString ();

			mask_image.alpha		= 0.1f;

			wrapper.interactable		= false;
			wrapper.blocksRaycasts		= false;

			display (buy_button, false);
		} else {
			display (buy_button, true);
			display (locked, false);

			mask_image.alpha		= 1.0f;
		}

		if (string.IsNullOrEmpty (product.ribbon))
		{
			display (ribbon, false);
		} else {
			display (ribbon, true);
			ribbon_text.text		= product.ribbon;
		}

		if (!string.IsNullOrEmpty (product.enddate) && vars.datetime (product.enddate) > vars.datetime (null))
		{
			seconds_left			= ((int)(vars.datetime (product.enddate) - vars.datetime (null)).TotalSeconds);
		}

		// seconds_left stays 0 unless the end date is later than vars.datetime(null). The
		// countdown shows only below 360000 seconds, that is, under 100 hours.
		if (seconds_left > 0 && seconds_left < 360000)
		{
			display (enddate_container, true);

			timer_start				= Time.realtimeSinceStartup;
			seconds_left			= ((int)(vars.datetime (product.enddate) - vars.datetime (null)).TotalSeconds);
			update_seconds();

			StartCoroutine (update_product ());	
		} else {
			display (enddate_container, false);
		}

		// Currency types show their icon only for a positive amount and read "FREE" otherwise.
		// "iap" shows the price app.iap returns for cost_code. Any other type leaves buy_text
		// unchanged.
		switch (product.cost_type)
		{
		case "cash":
			if (product.cost_amount > 0)
			{
				buy_text.text		= product.cost_amount.ToString ();
				display (buy_icon_cash, true);
			} else {
				buy_text.text		= "FREE";
			}
			break;
		case "gold":
			if (product.cost_amount > 0)
			{
				buy_text.text		= product.cost_amount.ToString ();
				display (buy_icon_gold, true);
			} else {
				buy_text.text		= "FREE";
			}
			break;
		case "stars":
			if (product.cost_amount > 0)
			{
				buy_text.text		= product.cost_amount.ToString ();
				display (buy_icon_stars, true);
			} else {
				buy_text.text		= "FREE";
			}
			break;
		case "spins":
			if (product.cost_amount > 0)
			{
				buy_text.text		= product.cost_amount.ToString ();
				display (buy_icon_spins, true);
			} else {
				buy_text.text		= "FREE";
			}
			break;
		case "ad":
			buy_text.text			= "WATCH AD";
			break;
		case "iap":
			buy_text.text			= app.iap.GetPriceFromCode (product.cost_code);
			break;
		}
	}
	public void button_buy()
	{
		product.buy ();
	}
}
