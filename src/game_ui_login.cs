using UnityEngine;
using System.Collections;

/// <summary>
/// Sign-in panel. SetUI hides it on every layout change.
/// </summary>
public class game_ui_login : MonoBehaviour {
	public CanvasGroup rend;
	Coroutine ShowHide;

	public void Show() {
		if (ShowHide != null) StopCoroutine(ShowHide);
		ShowHide = null;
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
}
