/*
 * A chat list entry that, when clicked, sends its own text through the chat window.
 */
using UnityEngine;
using UnityEngine.UI;

public class game_ui_chat_item : MonoBehaviour {
	public game_ui_chat manager;
	public Text message;

	public void button_click() {
		manager.SendChatMessage(message.text);
	}
}
