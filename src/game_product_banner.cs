/*
 * Runs the on-sale banner strip. StartBanners destroys earlier clones, then clones the hidden
 * template once for each product in the "onsale" bundle container that is active and has an image,
 * and shows one of them. With two or more banners, banner_rotation cycles them until none remain:
 * it shrinks the shown banner, grows the next, and keeps current, current_product_id and the
 * button's target graphic on the visible one. banner_click opens the store on that product. Items
 * can destroy themselves when their countdown ends, so the list may hold destroyed entries.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections;
using System.Collections.Generic;

public class game_product_banner : MonoBehaviour
{
	List<game_product_banner_item> banners = new List<game_product_banner_item>();
	public game_product_banner_item banner;
	public Button button;

	private float banner_duration = 10.0f;
	private int current_product_id = 0;
	private int current = 0;

	public void StartBanners ()
	{
		app.ui.loader.trace ("StartBanners 0");

		// Stops any earlier banner_rotation before the list it indexes is replaced.
		StopAllCoroutines ();

		foreach (game_product_banner_item b in banners)
		{
			// Destroyed immediately so the old banners are gone before the new clones are parented
			// to the same transform. One whose countdown ran out is gone already.
			if (b != null) DestroyImmediate (b.gameObject);
		}
		banners = new List<game_product_banner_item>();

		banner.gameObject.SetActive (false);

		string container = "onsale";
		app.ui.loader.trace ("StartBanners 1");
		List<Hashtable> container_products = app.bundle.get_container_items (container);
		app.ui.loader.trace ("StartBanners 2");

		foreach (Hashtable container_product in container_products)
		{
			game_product product = new game_product ();
			product.load_by_code (container_product["code"].ToString());

			if (!product.is_active (true))
			{
				continue;
			}

			if (string.IsNullOrEmpty (product.image))
			{
				continue;
			}

			GameObject b = Instantiate(banner.gameObject) as GameObject;
			// The clone copies the hidden template and is activated before set_product runs, so
			// the item's OnEnable sees no countdown yet.
			b.SetActive (true);
			b.transform.SetParent (transform, false);
		
			game_product_banner_item i = b.GetComponent<game_product_banner_item> ();
			i.set_product (product);

			// animation scale
			i.transform.localScale = Vector3.zero;

			i.product_id = product.product_id;

			banners.Add (i);
		}
		app.ui.loader.trace ("StartBanners 3");

		// If none qualify, the whole strip hides. With one, it is shown without rotation. With
		// more, the start index is random; for 3 banners Random.Range(0, 3) gives 0, 1 or 2.
		if (banners.Count < 1)
		{
			gameObject.SetActive (false);
		} else
		if (banners.Count == 1)
		{
			gameObject.SetActive (true);
			// The button's colour transitions act on the visible banner's image.
			button.targetGraphic = banners [0].product_image;
			banners [0].transform.localScale = Vector3.one;
			current_product_id = banners [0].product_id;
		} else {
			gameObject.SetActive (true);
			current = Random.Range (0, banners.Count);
			button.targetGraphic = banners [current].product_image;
			banners [current].transform.localScale = Vector3.one;
			current_product_id = banners [current].product_id;
			StartCoroutine (banner_rotation ());
		}
		app.ui.loader.trace ("StartBanners 4");
	}

	void OnEnable()
	{
	}

	IEnumerator banner_rotation()
	{
		Vector3 from	= Vector3.one;
		Vector3 to		= Vector3.zero;
		float start 	= 0.0f;
		float end		= 0.0f;

		float duration	= 0.25f;

		while (true)
		{
			// This wait runs on scaled time, while the scale animations below use real time.
			yield return new WaitForSeconds (banner_duration);

			// A banner whose countdown ran out has destroyed itself: it leaves the rotation, which
			// goes on with the one after it.
			bool shown_gone = banners [current] == null;
			// Moves current back by the number of destroyed entries at or before it, so it still
			// points at the same place after removal. For example, [A, null, C] with current 2
			// becomes [A, C] with current 1. If the shown entry was itself destroyed, current
			// lands one before it, so the increment below moves to the banner that followed it.
			current -= banners.GetRange (0, current + 1).RemoveAll (b => b == null);
			banners.RemoveAll (b => b == null);
			if (banners.Count < 1)
			{
				gameObject.SetActive (false);
				yield break;
			}

			from	= Vector3.one;
			to		= Vector3.zero;

			start	= Time.realtimeSinceStartup;
			end		= start + duration;

			// A destroyed banner has no transform to shrink, so its shrink is skipped.
			while (!shown_gone && Time.realtimeSinceStartup < end) {
				float f 	= Mathf.Clamp( (Time.realtimeSinceStartup - start) / (end - start), 0.0f, 1.0f);
				banners [current].transform.localScale = Vector3.Slerp (from, to, f);
				yield return 0;
			}

			if (!shown_gone) banners [current].transform.localScale	= Vector3.zero;

			current++;
			if (current >= banners.Count)
			{
				current = 0;
			}

			// This is set before the grow animation, so a click during the animation opens the
			// incoming product.
			current_product_id = banners [current].product_id;

			from	= Vector3.zero;
			to		= Vector3.one;

			start	= Time.realtimeSinceStartup;
			end		= start + duration;

			while (Time.realtimeSinceStartup < end) {
				float f 	= Mathf.Clamp( (Time.realtimeSinceStartup - start) / (end - start), 0.0f, 1.0f);
				banners [current].transform.localScale = Vector3.Slerp (from, to, f);
				yield return 0;
			}
				

			button.targetGraphic = banners [current].product_image;

			banners [current].transform.localScale	= Vector3.one;
		}
	}

	public void banner_click()
	{
		app.LogEvent ("Banner", "Placeholder", "ON SALE", 1);
		app.ui.store.Show ("onsale", null, current_product_id);
	}

}
