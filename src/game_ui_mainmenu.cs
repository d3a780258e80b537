using UnityEngine;

/// <summary>
/// Main menu panel of the lobby. SetUI hides it on every layout change.
/// </summary>
public class game_ui_mainmenu : MonoBehaviour {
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
