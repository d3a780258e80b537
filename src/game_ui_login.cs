using UnityEngine;

/// <summary>
/// Sign-in panel. SetUI hides it on every layout change.
/// </summary>
public class game_ui_login : MonoBehaviour {
	public CanvasGroup rend;

	public void Show() {
		rend.alpha = 1;
		gameObject.SetActive(true);
	}

	public void Hide() {
		rend.alpha = 0;
		gameObject.SetActive(false);
	}
}
