/*
 * Builds the level-selection screen: category buttons for the current container from bundle data,
 * then level rows for a chosen story category, the weekly challenges or the arena.
 * StartCategoriesAndItems must run first. It rebuilds the category list, then calls
 * set_current_story_level, which finds the category holding the player's campaign level and hands
 * it to set_category. set_category marks the active category, destroys the previous rows and
 * dispatches on the container name to one of three builders. Each builder clones template_item
 * under levels_container and may scroll to one row. The categories and items lists hold every
 * clone so the next rebuild can destroy them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class game_level_manager : MonoBehaviour {
	public GameObject categories_container;
	public game_level_category template_category;
	public Text level_container_title;
	public GameObject button_multiplayer;
	public Scrollbar categories_scrollbar;
	public game_level_category arena;
	public game_level_category challenge;

	public Scrollbar levels_scrollbar;
	public GameObject levels_viewport;
	public GameObject levels_container;
	public game_level_item template_item;

	/// <summary>
	/// Container whose categories StartCategoriesAndItems loads and stamps on each category.
	/// set_current_story_level passes it to set_category, so the story builder is the one chosen
	/// there.
	/// </summary>
	private string container_code = "story";
	/// <summary>
	/// Hold every clone made from the templates. Each rebuild destroys the entries and replaces the
	/// list, so a list never outlives its objects.
	/// </summary>
	private List<game_level_category> categories = new List<game_level_category>();
	private List<game_level_item> items = new List<game_level_item>();

	public void StartCategoriesAndItems() {
		// The templates stay hidden so only clones show; each clone is switched on after
		// Instantiate.
		template_category.gameObject.SetActive(false);
		template_item.gameObject.SetActive(false);

		// DestroyImmediate takes the old clones out of the hierarchy at once, before new ones are
		// parented. Without it, stale rows would still count in the sibling indices used for
		// scrolling during this frame.
		foreach (game_level_item item in items) {
			DestroyImmediate(item.gameObject);
		}
		foreach (game_level_category category in categories) {
			DestroyImmediate(category.gameObject);
		}

		categories = new List<game_level_category>();
		items = new List<game_level_item>();

		List<Hashtable> category_rows = app.bundle.get_container_categories(container_code);

		foreach (Hashtable row in category_rows) {
			// Rows with no code are skipped. Each kept row must also carry a name value, since it
			// is read below without a key check.
			string code = row.ContainsKey("code") ? row["code"].ToString() : "";

			if (string.IsNullOrEmpty(code))
				continue;

			GameObject g = (GameObject) Instantiate(template_category.gameObject);

			g.SetActive(true);

			g.transform.SetParent(categories_container.transform, false);

			game_level_category category = g.GetComponent<game_level_category>();

			category.category_name.text = row["name"].ToString();
			category.category_code = code;
			category.container_code = container_code;
			// Every marker starts hidden; set_category turns on only the matching one.
			category.category_active.gameObject.SetActive(false);

			this.categories.Add(category);
		}

		// This must come after the loop, because it searches the categories list just filled.
		set_current_story_level();

		// The multiplayer button is shown only while at least one arena row is currently playable.
		button_multiplayer.SetActive(multiplayer_have_levels());
	}

	/// <summary>
	/// Returns true at the first arena row that passes three checks: its start date is not in the
	/// future, its end date has not passed, and it names either no valid product or an active one.
	/// Empty date strings and a product that fails is_valid do not block a row. An empty arena list
	/// returns false.
	/// </summary>
	private bool multiplayer_have_levels() {

		List<Hashtable> items = app.bundle.get_container_items("arena");

		foreach (Hashtable row in items) {

			string startdate = row.ContainsKey("startdate") ? row["startdate"].ToString() : "";
			string enddate = row.ContainsKey("enddate") ? row["enddate"].ToString() : "";

			if (!String.IsNullOrEmpty(startdate)) {
				if (vars.datetime(startdate) > vars.datetime())
					continue;
			}

			if (!String.IsNullOrEmpty(enddate)) {
				if (vars.datetime(enddate) < vars.datetime())
					continue;
			}

			game_product game_product = new game_product();

			game_product.load_by_string(row.ContainsKey("level_pay_product") ? row["level_pay_product"].ToString() : "");

			if (game_product.is_valid()) {
				if (!game_product.is_active())
					continue;
			}
			
			return true;
		}

		return false;
	}

	/// <summary>
	/// Scans the categories in list order, and each category's rows, for the first row whose "no"
	/// equals vars.campaign_level(). A missing or unparseable number becomes 0 through TryParse and
	/// is skipped with the other values below 1. The first match selects that story category and
	/// scrolls the category list to it. If nothing matches, the arena container is shown instead.
	/// </summary>
	private void set_current_story_level() {
		int campaignLevel = vars.campaign_level();

		bool found = false;

		foreach (game_level_category category in categories) {

			List<Hashtable> items = app.bundle.get_category_items(category.category_code);

			foreach (Hashtable row in items) {

				string _level_number = row.ContainsKey("no") ? row["no"].ToString() : "0";
				int level_number = 0;

				Int32.TryParse(_level_number, out level_number);
				
				if (level_number < 1) {
					continue;
				}

				if (level_number == campaignLevel) {
					set_category(container_code, category.category_code, level_number);

					RectTransform category_rect = category.GetComponent<RectTransform>();
					RectTransform categories_container_rect = categories_container.GetComponent<RectTransform>();

					// Forces layout so rect heights reflect the freshly created category clones
					// before they are measured.
					Canvas.ForceUpdateCanvases();
					
					// The target index drops by one for each of the challenge and arena objects
					// that is inactive. Example: categories 100 high, sibling index 6, challenge
					// hidden and arena shown give offset 1, so new_y = 100 * (6 - 1 - 1) = 400.
					int offset = 0;
					if (!challenge.gameObject.activeSelf) offset += 1;
					if (!arena.gameObject.activeSelf) offset += 1;

					float new_y = category_rect.rect.height * (category_rect.GetSiblingIndex() - 1 - offset);
					
					Vector3 newPosition = categories_container_rect.anchoredPosition;
					newPosition.y = new_y;
					categories_container_rect.anchoredPosition = newPosition;

					found = true;

					// This leaves the row loop; the check on found below then leaves the category
					// loop too.
					break;
				}
			}

			if (found)
				break;
		}

		if (!found)
			set_category("arena");
	}

	/// <summary>
	/// Switches the visible container. challenge's own GameObject is shown only for the challenge
	/// container, while arena only toggles its active marker. A story category's marker lights only
	/// when both container and category code match. Old rows are then destroyed and one builder
	/// runs for "story", "arena" or "challenge"; any other name leaves the list empty. scroll_to_no
	/// reaches only the story builder and scroll_to_level_id only the challenge builder.
	/// </summary>
	public void set_category(string containerName, string categoryName = "", int scroll_to_no = -1, string scroll_to_level_id = null) {

		challenge.gameObject.SetActive(containerName == challenge.container_code);
		arena.category_active.gameObject.SetActive(containerName == arena.container_code);

		foreach (game_level_category category in categories) {
			category.category_active.gameObject.SetActive(
				(containerName == category.container_code) && 
				(categoryName == category.category_code)
			);
		}

		foreach (game_level_item item in items) {
			DestroyImmediate(item.gameObject);
		}

		items = new List<game_level_item>();

		if (containerName == "story")
			set_category_story(categoryName, scroll_to_no);

		if (containerName == "arena")
			set_category_arena();

		if (containerName == "challenge")
			set_category_challenge(scroll_to_level_id);
	}

	/// <summary>
	/// Builds one row per category entry with a "no" of 1 or more, in bundle order. Each row's
	/// state comes from comparing its number with vars.campaign_level(): equal shows play and the
	/// selected marker, greater shows locked, smaller shows done. Example with campaign level 5:
	/// row 3 is done, row 5 is playable and row 7 is locked.
	/// </summary>
	public void set_category_story(string categoryName, int scroll_to_no = -1) {
		level_container_title.text = app.bundle.get_category_title(categoryName);

		List<Hashtable> items = app.bundle.get_category_items(categoryName);

		RectTransform scroll_transform = null;

		foreach (Hashtable row in items) {
			string _level_number = row.ContainsKey("no") ? row["no"].ToString() : "0";
			int level_number = 0;

			Int32.TryParse(_level_number, out level_number);
			
			if (level_number < 1) {
				continue;
			}

			GameObject g = (GameObject) Instantiate(template_item.gameObject);

			g.SetActive(true);

			g.transform.SetParent(levels_container.transform, false);

			game_level_item item = g.GetComponent<game_level_item>();

			this.items.Add(item);

			item.selected.SetActive(level_number == vars.campaign_level());
			item.icon.SetActive(false);
			item.no_container.SetActive(true);
			item.no.text = level_number.ToString();
			item.title.text = row.ContainsKey("name") ? row["name"].ToString() : "";
			item.description.text = row.ContainsKey("description") ? row["description"].ToString() : "";

			// All three state objects are cleared first, so exactly one is re-enabled by the
			// comparison below.
			item.button_play.SetActive(false);
			item.button_done.SetActive(false);
			item.locked.SetActive(false);

			item.level_id = row.ContainsKey("id") ? row["id"].ToString() : "";
			item.level_type = "story";
			item.level_number = level_number.ToString();

			if (level_number == vars.campaign_level())
				item.button_play.SetActive(true);
			else
				if (level_number > vars.campaign_level())
					item.locked.SetActive(true);
				else
					if (level_number < vars.campaign_level())
						item.button_done.SetActive(true);

			// If several rows share the requested number, the last one becomes the scroll target.
			if (scroll_to_no == level_number)
				scroll_transform = item.GetComponent<RectTransform>();
		}

		// With no target row, the list is reset through its scrollbar instead of being positioned.
		if (scroll_transform == null) {
			levels_scrollbar.value = 1;
			return;
		}

		RectTransform levels_container_rect = levels_container.GetComponent<RectTransform>();

		Canvas.ForceUpdateCanvases();

		// The container moves one row less than the target's sibling index, using the target's
		// height for every row. Example: rows 80 high and a target at index 4 give y = 80 * 3 =
		// 240.
		float new_y = scroll_transform.rect.height * (scroll_transform.GetSiblingIndex() - 1);
		Vector3 newPosition = levels_container_rect.anchoredPosition;
		newPosition.y = new_y;
		levels_container_rect.anchoredPosition = newPosition;
	}

	/// <summary>
	/// Lists the challenge rows that pass the same date and product checks as
	/// multiplayer_have_levels. A row is playable once its "campaign_level" is at or below the
	/// player's campaign level; a missing or unparseable value counts as 0. Otherwise the row is
	/// locked. The row whose id equals scroll_to_level_id is marked selected and scrolled to.
	/// </summary>
	public void set_category_challenge(string scroll_to_level_id = null) {
		level_container_title.text = "WEEKLY CHALLENGES";

		List<Hashtable> items = app.bundle.get_container_items("challenge");

		RectTransform scroll_transform = null;

		foreach (Hashtable row in items) {

			string _campaign_level = row.ContainsKey("campaign_level") ? row["campaign_level"].ToString() : "0";
			int level_number = 0;

			Int32.TryParse(_campaign_level, out level_number);

			string startdate = row.ContainsKey("startdate") ? row["startdate"].ToString() : "";
			string enddate = row.ContainsKey("enddate") ? row["enddate"].ToString() : "";

			if (!String.IsNullOrEmpty(startdate)) {
				if (vars.datetime(startdate) > vars.datetime())
					continue;
			}

			if (!String.IsNullOrEmpty(enddate)) {
				if (vars.datetime(enddate) < vars.datetime())
					continue;
			}

			game_product game_product = new game_product();

			game_product.load_by_string(row.ContainsKey("level_pay_product") ? row["level_pay_product"].ToString() : "");

			if (game_product.is_valid()) {
				if (!game_product.is_active())
					continue;
			}
			
			GameObject g = (GameObject) Instantiate(template_item.gameObject);

			g.SetActive(true);

			g.transform.SetParent(levels_container.transform, false);

			game_level_item item = g.GetComponent<game_level_item>();

			this.items.Add(item);

			item.selected.SetActive(false);
			item.icon.SetActive(true);
			item.no_container.SetActive(false);
			item.title.text = row.ContainsKey("name") ? row["name"].ToString() : "";
			item.description.text = row.ContainsKey("description") ? row["description"].ToString() : "";
			item.level_id = row.ContainsKey("id") ? row["id"].ToString() : "";

			item.level_type = "challenge";
			item.level_number = "0";

			item.button_play.SetActive(false);
			item.button_done.SetActive(false);
			item.locked.SetActive(false);

			// level_id is set to a string above and is never null, so a null argument selects and
			// scrolls to no row.
			if (item.level_id == scroll_to_level_id) {
				item.selected.SetActive(true);

				scroll_transform = item.GetComponent<RectTransform>();
			}

			if (level_number <= vars.campaign_level())
				item.button_play.SetActive(true);
			else
				item.locked.SetActive(true);
		}

		// The category list is reset through its scrollbar whenever the challenge list is shown.
		this.categories_scrollbar.value = 1;

		if (scroll_transform == null) {
			levels_scrollbar.value = 1;
			return;
		}

		RectTransform levels_container_rect = levels_container.GetComponent<RectTransform>();

		Canvas.ForceUpdateCanvases();

		float new_y = scroll_transform.rect.height * (scroll_transform.GetSiblingIndex() - 1);
		Vector3 newPosition = levels_container_rect.anchoredPosition;
		newPosition.y = new_y;
		levels_container_rect.anchoredPosition = newPosition;
	}

	/// <summary>
	/// Applies the same filtering and the same play-or-locked rule as the challenge list. Arena
	/// rows, however, get no selection or scroll target, and both scrollbars are reset.
	/// </summary>
	public void set_category_arena() {
		level_container_title.text = "MULTIPLAYER ONLINE BATTLE ARENA";

		List<Hashtable> items = app.bundle.get_container_items("arena");

		foreach (Hashtable row in items) {

			string _campaign_level = row.ContainsKey("campaign_level") ? row["campaign_level"].ToString() : "0";
			int level_number = 0;

			Int32.TryParse(_campaign_level, out level_number);

			string startdate = row.ContainsKey("startdate") ? row["startdate"].ToString() : "";
			string enddate = row.ContainsKey("enddate") ? row["enddate"].ToString() : "";

			if (!String.IsNullOrEmpty(startdate)) {
				if (vars.datetime(startdate) > vars.datetime())
					continue;
			}

			if (!String.IsNullOrEmpty(enddate)) {
				if (vars.datetime(enddate) < vars.datetime())
					continue;
			}

			game_product game_product = new game_product();

			game_product.load_by_string(row.ContainsKey("level_pay_product") ? row["level_pay_product"].ToString() : "");

			if (game_product.is_valid()) {
				if (!game_product.is_active())
					continue;
			}

			GameObject g = (GameObject) Instantiate(template_item.gameObject);

			g.SetActive(true);

			g.transform.SetParent(levels_container.transform, false);

			game_level_item item = g.GetComponent<game_level_item>();

			this.items.Add(item);

			item.selected.SetActive(false);
			item.icon.SetActive(true);
			item.no_container.SetActive(false);
			item.title.text = row.ContainsKey("name") ? row["name"].ToString() : "";
			item.description.text = row.ContainsKey("description") ? row["description"].ToString() : "";
			item.level_id = row.ContainsKey("id") ? row["id"].ToString() : "";

			item.level_type = "arena";
			item.level_number = "0";

			item.button_play.SetActive(false);
			item.button_done.SetActive(false);
			item.locked.SetActive(false);

			if (level_number <= vars.campaign_level())
				item.button_play.SetActive(true);
			else
				item.locked.SetActive(true);
		}

		this.categories_scrollbar.value = 1;

		levels_scrollbar.value = 1;
	}

	public void button_multiplayer_click() {
		set_category("arena");
	}
}
