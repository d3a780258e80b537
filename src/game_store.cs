using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;

/// <summary>
/// Store screen that builds a tab per category with active products and a card per active product,
/// hidden by alpha until the cards exist.
/// </summary>
public class game_store : MonoBehaviour
{
	public CanvasGroup rend;
	private Coroutine ShowHide;

	public UnityEngine.UI.Text store_name;
	public Transform categories_container;
	public Transform items_container;
	public GameObject category_template;
	public GameObject item_template;
	
	private string container_title = "";
	private string container_code = "";
	private string category_code = "";
	private List<game_product_category> categories = new List<game_product_category>();
	private List<game_product_item> items = new List<game_product_item>();
	private Coroutine category_loading;

	// set category and create items
	// you can also scroll to specific id
    public void set_category(string category_code, int scroll_to_product_id = 0)
    {
        // A store with no active products shows empty.
        if (string.IsNullOrEmpty(category_code))
        {
            app.ui.miniloader.HideFast();
            rend.alpha = 1f;
            return;
        }
        // A category still loading is stopped, so its cards never mix with this one's. Hide stops
        // it too.
        if (category_loading != null) StopCoroutine(category_loading);
        category_loading = StartCoroutine(set_category_coroutine(category_code, scroll_to_product_id));
    }
    private IEnumerator set_category_coroutine(string category_code, int scroll_to_product_id = 0)
    {
        if (string.IsNullOrEmpty(category_code))
        {
            yield break;
        }

        app.ui.miniloader.Show("LOADING ITEMS...");
        app.screenshot.use_cache = true; // use cached memory screenshot to improve performance

        // get current category
        // hide all others and DESTROY all items
        foreach (game_product_category cat in categories)
        {
            if (category_code == cat.category_code) cat.category_active.alpha = 1f;
            else cat.category_active.alpha = 0f;
        }
        // DestroyImmediate removes the old cards at once, so they are not laid out next to the new
        // ones in this frame.
        foreach (game_product_item item in items)
            DestroyImmediate(item.gameObject);
        items = new List<game_product_item>();
        
        // scroll_to_index is the 1-based position among created cards. Skipped inactive products
        // don't count, so the third card created gives 3, and 0 means no scroll.
        int item_creation_count = 0;    // count items to determine scroll_to_index
        int scroll_to_index = 0;
        List<System.Collections.Hashtable> tables = app.bundle.get_category_items(category_code);
        foreach (System.Collections.Hashtable item in tables)
        {
            // One frame per table entry, skipped ones included, to spread instantiation over
            // frames.
            yield return 0;
            
            game_product p = new game_product();
            p.load_by_code(item["code"].ToString());
            if (!p.is_active(false)) continue;

            GameObject copy_item = Instantiate(item_template) as GameObject;
            copy_item.SetActive(true);
            // false keeps the template's local layout values instead of its world position.
            copy_item.transform.SetParent(items_container, false);
            game_product_item product_item = copy_item.GetComponent<game_product_item>();
            product_item.set_product(p);
            items.Add(product_item);

            if (scroll_to_product_id == p.product_id)
                scroll_to_index = ++item_creation_count;
            else
                item_creation_count++;
        }

        app.screenshot.use_cache = false;
        app.ui.miniloader.HideFast();
        // The store becomes visible only here, after Show set alpha to 0.
        rend.alpha = 1f;
        category_loading = null;

        if (scroll_to_index > 0)
            StartCoroutine( scroll_to(scroll_to_index) );
    }

    /// <summary>
    /// Loads products one by one and stops at the first active one.
    /// </summary>
    private bool category_have_active_items(string category_code)
    {
        List<System.Collections.Hashtable> tables = app.bundle.get_category_items(category_code);
        foreach (System.Collections.Hashtable item in tables)
        {
            game_product p = new game_product();
            p.load_by_code(item["code"].ToString());
            if (p.is_active(false))
                return true;
        }
        return false;
    }

    IEnumerator scroll_to(int no)
    {
        // Waits a frame so the layout has placed the new cards before measuring.
        yield return 0;
        RectTransform item_rect = item_template.GetComponent<RectTransform>();
        RectTransform container_rect = items_container.GetComponent<RectTransform>();
        Canvas.ForceUpdateCanvases();
        // Every card is taken to have the template's width. With width 200 and no = 3 the
        // container moves to x = -400.
        float left_offset = item_rect.rect.width * (no - 1);
        Vector3 v = container_rect.anchoredPosition;
        v.x = -left_offset;
        container_rect.anchoredPosition = v;
    }

	// find and show first category of the active products when this store will be created
	public void ShowOnlyIfHaveActiveItems(string StoreName, string category_name_contain)
	{
        // Opens the first category whose name contains the text and has active products. If none
        // matches, nothing is shown.
        List<System.Collections.Hashtable> tables = app.bundle.get_container_categories(StoreName);
        foreach (System.Collections.Hashtable item in tables)
		{
			string category_name = item["name"].ToString();
			string category_code = item["code"].ToString();
			// Case-sensitive substring match. Show then needs the exact category name.
			if (category_name.IndexOf(category_name_contain) == -1) continue;
			if (category_have_active_items(category_code) == false) continue;
			Show(StoreName, category_name);
			return;
		}
	}

	public void Show(string StoreName = "shop")
    {
        Show(StoreName, null, 0);
    }
    public void Show(string StoreName = "shop", string SelectedCategoryName = null)
    {
        Show(StoreName, SelectedCategoryName, 0);
    }
	public void Show(string StoreName, string SelectedCategoryName, int scroll_to_product_id = 0)
	{
		// An empty store name falls back to "shop".
		if (string.IsNullOrEmpty(StoreName)) StoreName = "shop";
		app.ui.miniloader.Show("LOADING ITEMS...");
        // Stops a pending HideDelay so it cannot deactivate the store after reopening.
        if (ShowHide != null) StopCoroutine(ShowHide);
        rend.alpha = 0f;
		// Must be active before StartCoroutine, since Unity cannot start coroutines on an inactive
		// object.
		gameObject.SetActive(true);
        StartCoroutine(ShowCoroutine(StoreName, SelectedCategoryName, scroll_to_product_id));
	}
	private IEnumerator ShowCoroutine(string StoreName, string SelectedCategoryName, int scroll_to_product_id)
	{
		yield return 0;

		string SelectedCategoryCode = "";
		category_code = "";
		container_code = StoreName;
		container_title = app.bundle.get_container_title(container_code);
		store_name.text = container_title;
		// Templates stay inactive inside the containers; each copy is activated on its own.
		item_template.SetActive(false);
		category_template.SetActive(false);
		
		// destroy all categories and items
		foreach (game_product_item item in items)
			DestroyImmediate(item.gameObject);
		foreach (game_product_category cat in categories)
			DestroyImmediate(cat.gameObject);
        categories = new List<game_product_category>();
        items = new List<game_product_item>();

		// crate categories of this store
        // get first category code to set default view when opening store
        List<System.Collections.Hashtable> tables = app.bundle.get_container_categories(container_code);
        foreach (System.Collections.Hashtable item in tables)
		{
			string code = item["code"].ToString();
			// Categories with an empty code get no tab and cannot be the default.
			if (string.IsNullOrEmpty(code)) continue;
			if (category_have_active_items(code) == false) continue;
			if (string.IsNullOrEmpty(category_code)) category_code = code;
			
			// save selected category
			if (!string.IsNullOrEmpty(SelectedCategoryName) && SelectedCategoryName == item["name"].ToString())
				SelectedCategoryCode = code;

			// don't create tabs for store with 1 category
			if (tables.Count == 1) continue;	// skip this category if single category
			
			GameObject copy = Instantiate(category_template) as GameObject;
			copy.SetActive(true);
			copy.transform.SetParent(categories_container, false);
			game_product_category category = copy.GetComponent<game_product_category>();
			category.category_name.text = item["name"].ToString();
			category.category_code = code;
			categories.Add(category);
		}

		// set selected category
		if (!string.IsNullOrEmpty(SelectedCategoryCode))
		{
            // scroll to item when user open selected category
            // when click on category, dont scroll to product (when category changed, store will scroll to 0 index, not selected)
            // scroll only when selected category = current category
            set_category(SelectedCategoryCode, SelectedCategoryCode == category_code ? scroll_to_product_id : 0);
		}
		else set_category(category_code, scroll_to_product_id);
		
	}
	public void Hide()
	{
        // Already hidden: nothing to do, and a coroutine could not start here.
        if (!gameObject.activeSelf) return;
		if (ShowHide != null) StopCoroutine(ShowHide);
		// The cards still loading stop with their loader and screenshot cache; the next Show builds
		// them again.
		if (category_loading != null)
		{
			StopCoroutine(category_loading);
			category_loading = null;
			app.screenshot.use_cache = false;
			app.ui.miniloader.HideFast();
		}
		ShowHide = StartCoroutine(HideDelay());
	}
	private IEnumerator HideDelay()
	{
        rend.alpha = 0f;
        // Scaled time, so with Time.timeScale at 0 the object stays active.
        yield return new WaitForSeconds(0.5f);
		gameObject.SetActive(false);
        // Cleared so Show knows no hide is pending.
        ShowHide = null;
	}
}
