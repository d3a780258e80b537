using UnityEngine;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// Small "LOADING..." overlay. Shows nest: each Show needs a Hide before the overlay fades, so a
/// request started inside another keeps it up until both are answered.
/// </summary>
public class game_ui_miniloader : MonoBehaviour {
	public CanvasGroup rend;
	public Text text;
	Coroutine ShowHide;
	int shown = 0;

	/// <summary>
	/// The newest text shows. A pending fade is stopped, so a Hide followed at once by a Show
	/// (a claim's reply, then the list build) leaves the overlay up.
	/// </summary>
	public void Show(string str) {
		shown++;
		text.text = str;
		if (ShowHide != null) StopCoroutine(ShowHide);
		ShowHide = null;
		rend.alpha = 1;
		gameObject.SetActive(true);
	}

	/// <summary>
	/// Closes one Show; the last one fades out. With nothing shown it does nothing.
	/// </summary>
	public void Hide() {
		if (shown < 1) return;
		shown--;
		if (shown > 0 || !gameObject.activeSelf) return;
		ShowHide = StartCoroutine(HideDelay());
	}

	IEnumerator HideDelay() {
		rend.alpha = 0;
		yield return new WaitForSeconds(0.5f);
		ShowHide = null;
		gameObject.SetActive(false);
	}

	/// <summary>
	/// Hides at once, whatever is open: the store and the Facebook login show twice and end
	/// with one HideFast.
	/// </summary>
	public void HideFast() {
		ForceHide();
	}

	/// <summary>
	/// Error paths: everything shown is closed at once.
	/// </summary>
	public void ForceHide() {
		shown = 0;
		if (ShowHide != null) StopCoroutine(ShowHide);
		ShowHide = null;
		rend.alpha = 0;
		gameObject.SetActive(false);
	}
}
