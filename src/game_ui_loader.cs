using UnityEngine;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// Full-screen loader shown while the app starts and levels load. Each trace names the step just
/// finished, so a stalled start shows (and logs) how far it got.
/// </summary>
public class game_ui_loader : MonoBehaviour {
	public CanvasGroup rend;
	public Text text;
	Coroutine ShowHide;

	public void Show() {
		// Stops a running fade so it cannot deactivate the loader that is shown again.
		if (ShowHide != null) StopCoroutine(ShowHide);
		ShowHide = null;
		rend.alpha = 1;
		gameObject.SetActive(true);
	}

	/// <summary>
	/// Fades out over 0.5 s, then deactivates. An already hidden loader is left alone.
	/// </summary>
	public void Hide() {
		if (!gameObject.activeSelf) return;
		if (ShowHide != null) StopCoroutine(ShowHide);
		ShowHide = StartCoroutine(HideFade());
	}

	IEnumerator HideFade() {
		while (rend.alpha > 0) {
			rend.alpha = Mathf.Max(0, rend.alpha - Time.deltaTime * 2);
			yield return 0;
		}
		ShowHide = null;
		gameObject.SetActive(false);
	}

	public void HideFast() {
		if (ShowHide != null) StopCoroutine(ShowHide);
		ShowHide = null;
		rend.alpha = 0;
		gameObject.SetActive(false);
	}

	/// <summary>
	/// An empty step (a new load starting) clears the text and is not logged.
	/// </summary>
	public void trace(string step = "") {
		text.text = step;
		if (!string.IsNullOrEmpty(step)) Debug.Log("loader: " + step);
	}
}
