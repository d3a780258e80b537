/*
 * Shows one product in the on-sale strip. set_product keeps the wrapper at zero scale until the
 * product image loads. When the end date is 1 to 359999 seconds past vars.datetime(null), it shows
 * a countdown that update_product refreshes every second. Once the time held for the countdown
 * runs out, update_seconds destroys the banner's game object.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections;
using System.Collections.Generic;

public class game_product_banner_item : MonoBehaviour
{
	private game_product product;

	public int product_id;

	public Transform wrapper;
	public RawImage product_image;
	public CanvasGroup enddate_container;
	public Text enddate_text;

	private float timer_start			= 0.0f;
	private int seconds_left			= 0;
	private void display(CanvasGroup el, bool show)
	{
		el.alpha						= (show) ? 1.0f : 0.0f;
		el.interactable					= (show) ? true : false;
		el.blocksRaycasts				= (show) ? true : false;
	}
	private void update_seconds()
	{
		int seconds						= Mathf.RoundToInt (Time.realtimeSinceStartup - timer_start);
		// Elapsed real seconds since timer_start come off seconds_left, and one more minute is
		// held back, so the banner goes a minute early. For example, seconds_left 3725 after 5
		// seconds gives l = 3660, which reads "1:01:00". Hours are omitted when zero, as in
		// "02:05".
		int l							= seconds_left - seconds;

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
	void OnEnable()
	{
		// Coroutines stop when the object is disabled, so re-enabling restarts the countdown.
		// timer_start is kept, so elapsed time still counts from set_product.
		if (seconds_left > 0 && seconds_left < 360000)
		{
			update_seconds ();
			StartCoroutine (update_product ());
		}
	}
	private void product_image_loaded(game_cache_file file)
	{
		if (file.error ())
		{
			return;
		}

		product_image.texture		= file.texture ();
		wrapper.localScale			= Vector3.one;
	}
	public void set_product(game_product _product)
	{
		product						= _product;

		wrapper.localScale			= Vector3.zero;

		if (!string.IsNullOrEmpty (product.image))
		{
			app.load (product.image, product_image_loaded);
		}

		if (!string.IsNullOrEmpty (product.enddate) && vars.datetime (product.enddate) > vars.datetime (null))
		{
			seconds_left			= ((int)(vars.datetime (product.enddate) - vars.datetime (null)).TotalSeconds);
		}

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
	}
}
