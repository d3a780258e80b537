using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Opponent picker of an arena level: saved opponents ("opptoken") and, when signed in to
/// Facebook, Facebook friends ("facebook"), one row each, plus a random-opponent button.
/// </summary>
public class game_ui_friends_popup : MonoBehaviour {
	public CanvasGroup rend;
	Coroutine ShowHide;

	public GameObject item_template;
	public Transform items_container;

	string level_id = "";
	List<game_ui_friends_item> items = new List<game_ui_friends_item>();

	/// <summary>
	/// The list is rebuilt on every show. Facebook rows come in when the friends list answers.
	/// </summary>
	public void Show(string _level_id) {
		level_id = _level_id;
		if (ShowHide != null) StopCoroutine(ShowHide);
		ShowHide = null;

		item_template.SetActive(false);
		foreach (var it in items) Destroy(it.gameObject);
		items = new List<game_ui_friends_item>();

		foreach (Hashtable friend in vars.get_friends())
			add_item("opptoken", (string)friend["token"], (string)friend["name"], (string)friend["image"]);

		if (app.facebook.IsLoggedIn())
			app.facebook.get_friends(facebook_friends);

		rend.alpha = 1;
		gameObject.SetActive(true);
	}

	void facebook_friends(Dictionary<string, string> friends) {
		foreach (var friend in friends)
			add_item("facebook", friend.Key, friend.Value, app.facebook.get_image_url(friend.Key));
	}

	void add_item(string friend_type, string friend_val, string name, string image) {
		GameObject obj = Instantiate(item_template);
		obj.SetActive(true);
		obj.transform.SetParent(items_container, false);
		game_ui_friends_item item = obj.GetComponent<game_ui_friends_item>();
		item.manager = this;
		item.friend_type = friend_type;
		item.friend_val = friend_val;
		item.user_name.text = name;
		item.set_image(image);
		items.Add(item);
	}

	public void select_friend(string friend_type, string friend_val) {
		Hide();
		app.ui.level_dialog.show_start_private_match_create(level_id, friend_type, friend_val);
	}

	public void button_random() {
		Hide();
		app.ui.level_dialog.show_start_random_match(level_id);
	}

	public void button_close() {
		Hide();
	}

	public void Hide() {
		if (!gameObject.activeSelf) return;
		if (ShowHide != null) StopCoroutine(ShowHide);
		ShowHide = StartCoroutine(HideDelay());
	}

	IEnumerator HideDelay() {
		rend.alpha = 0;
		yield return new WaitForSeconds(0.5f);
		ShowHide = null;
		gameObject.SetActive(false);
	}
}
