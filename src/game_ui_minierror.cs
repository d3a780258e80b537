using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;

/// <summary>
/// Error popup with one close button. An optional onClose runs once the player closes it.
/// </summary>
public class game_ui_minierror : MonoBehaviour {
	public CanvasGroup rend;
	public Text text;
	Coroutine ShowHide;
	Action on_close;

	public void Show(string message) {
		Show(message, null);
	}

	/// <summary>
	/// A newer error replaces the text and the close action of one still open.
	/// </summary>
	public void Show(string message, Action onClose) {
		if (ShowHide != null) StopCoroutine(ShowHide);
		ShowHide = null;
		on_close = onClose;
		text.text = message;
		rend.alpha = 1;
		gameObject.SetActive(true);
	}

	/// <summary>
	/// Hides first, then runs the action (game_battle's goes back to scene_main). The action is
	/// cleared before it runs, so it runs only once.
	/// </summary>
	public void button_close() {
		Hide();
		Action cb = on_close;
		on_close = null;
		if (cb != null) cb();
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
