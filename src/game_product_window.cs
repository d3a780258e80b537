/*
 * Shows a popup for one product. Show loads the product by code, cancels any pending hide,
 * replaces the previous reward grid with a new one filled by display_shop, sets the header and
 * plays the popup's sound. Both buttons call Hide, which clears the alpha at once and deactivates
 * the popup half a second later.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections;
using System.Collections.Generic;

public class game_product_window : MonoBehaviour 
{
	public CanvasGroup rend;
	private Coroutine ShowHide;

	private GameObject product_value_object	= null;
	public GameObject product_container;
	public GameObject product_value_prefab;

	public Text header;

	public void button_close()
	{
		Hide ();
	}
	public void button_thanks()
	{
		Hide ();
	}

	public void Show(string product_code)
	{
		if (string.IsNullOrEmpty (product_code))
		{
			return;
		}

		game_product product = new game_product ();
		product.load_by_code (product_code);

		// An empty code or an inactive product leaves the popup as it was, a pending hide included.
		if (!product.is_active (true))
		{
			return;
		}

		if (ShowHide != null) {
			StopCoroutine (ShowHide);
		}

		rend.alpha = 1.0f;
		rend.gameObject.SetActive (true);

		// Only one reward grid lives in the container at a time: the old one is destroyed at once,
		// before the new one is parented.
		if (product_value_object != null)
		{
			DestroyImmediate (product_value_object);
		}

		product_value_object = Instantiate(product_value_prefab);
		product_value_object.transform.SetParent (product_container.transform, false);

		game_product_value pc = product_value_object.GetComponent<game_product_value> ();
		pc.display_shop (product);

		header.text = product.product_name;

		gameObject.GetComponent<AudioSource> ().Play ();
	}
	public void Hide()
	{
		// If the popup is already hidden, nothing happens. Otherwise a repeated Hide restarts the
		// half-second wait.
		if (!rend.gameObject.activeSelf)
		{
			return;
		}

		if (ShowHide != null) {
			StopCoroutine (ShowHide);
		}

		ShowHide = StartCoroutine (HideDelay ());
	}
	private IEnumerator HideDelay()
	{
		rend.alpha = 0.0f;
		yield return new WaitForSeconds (0.5f);
		rend.gameObject.SetActive (false);

		ShowHide = null;
	}
}
