/*
 * A friend list row that shows a friend's name, level and picture, and reports its type and value
 * to the popup when clicked.
 */
using UnityEngine;
using UnityEngine.UI;

public class game_ui_friends_item : MonoBehaviour {
	public Text user_name;
	public Text user_level;
	public RawImage user_image;
	public game_ui_friends_popup manager;
	public string friend_type = "";
	public string friend_val = "";

	public void button_clicked() {
		manager.select_friend(friend_type, friend_val);
	}

	/// <summary>
	/// A failed load leaves the current picture in place.
	/// </summary>
	void image_loaded(game_cache_file file) {
		if (file.error()) return;
		user_image.texture = file.texture();
	}

	public void set_image(string url) {
		app.load(url, image_loaded);
	}
}
