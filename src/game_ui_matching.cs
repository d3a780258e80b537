using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;

/// <summary>
/// "Finding an opponent" screen of a battle: the opponent's name and picture, a countdown to an
/// absolute Time.realtimeSinceStartup deadline, and the delayed "other opponent" button and
/// "finding another player" text of a private match.
/// </summary>
public class game_ui_matching : MonoBehaviour {
	public CanvasGroup rend;
	Coroutine ShowHide;

	public Text waitting_time;
	public Text user_name;
	public RawImage user_image;
	public Texture2D user_image_default;
	public GameObject button_other;
	public GameObject text_another;

	// Real-time moments; -1 means not set.
	float deadline = -1;
	float button_other_at = -1;
	float text_another_at = -1;
	Action button_other_callback;

	/// <summary>
	/// Each show starts clean: no countdown, no opponent, no button or text.
	/// </summary>
	public void Show() {
		if (ShowHide != null) StopCoroutine(ShowHide);
		ShowHide = null;
		deadline = -1;
		button_other_at = -1;
		text_another_at = -1;
		button_other_callback = null;
		waitting_time.text = "";
		user_name.text = "";
		user_image.texture = user_image_default;
		button_other.SetActive(false);
		text_another.SetActive(false);
		rend.alpha = 1;
		gameObject.SetActive(true);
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

	public void set_waitting_time(float _deadline) {
		deadline = _deadline;
		Update();
	}

	public void show_button_other(int seconds, Action onClick) {
		button_other_callback = onClick;
		button_other_at = Time.realtimeSinceStartup + seconds;
	}

	public void show_text_another(int seconds) {
		text_another_at = Time.realtimeSinceStartup + seconds;
	}

	/// <summary>
	/// The button goes away once pressed, so the callback runs once.
	/// </summary>
	public void button_other_clicked() {
		button_other.SetActive(false);
		Action cb = button_other_callback;
		button_other_callback = null;
		if (cb != null) cb();
	}

	void Update() {
		float now = Time.realtimeSinceStartup;
		if (deadline >= 0) {
			// Whole seconds left, rounded up and never below 0: 61.2 s shows "1:02".
			int left = Mathf.Max(0, Mathf.CeilToInt(deadline - now));
			waitting_time.text = (left / 60) + ":" + (left % 60).ToString("00");
		}
		if (button_other_at >= 0 && now >= button_other_at) {
			button_other_at = -1;
			button_other.SetActive(true);
		}
		if (text_another_at >= 0 && now >= text_another_at) {
			text_another_at = -1;
			text_another.SetActive(true);
		}
	}

	public void set_ai_user(string name, string image) {
		user_name.text = name;
		set_image(image);
	}

	public void set_facebook_friend(string facebook_id) {
		user_name.text = app.facebook.get_friend(facebook_id).Value;
		set_image(app.facebook.get_image_url(facebook_id));
	}

	public void set_opptoken_friend(string token) {
		Hashtable friend = vars.get_friend(token);
		user_name.text = (string)friend["name"];
		set_image((string)friend["image"]);
	}

	void set_image(string url) {
		// An empty url keeps the default picture.
		if (string.IsNullOrEmpty(url)) return;
		app.load(url, image_loaded);
	}

	void image_loaded(game_cache_file file) {
		if (file.error()) return;
		user_image.texture = file.texture();
	}
}
