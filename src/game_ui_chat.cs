/*
 * Runs the chat picker window, which lists the player's recently sent messages followed by a fixed
 * set of quick phrases. Sent text is stored in vars.chat() as one string joined by "<message>",
 * newest first, and is then passed to the caller's callback. The window fades out over half a
 * second when hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;

public class game_ui_chat : MonoBehaviour {
	public CanvasGroup rend;
	/// <summary>
	/// Holds the running hide coroutine so that Show or a repeated Hide can cancel it.
	/// </summary>
	Coroutine ShowHide;

	public GameObject ItemTemplate;
	public GameObject ItemContainer;
	public InputField input;
	Action<string> callback;
	
	List<game_ui_chat_item> items = new List<game_ui_chat_item>();
	
	public void button_close() {
		Hide();
	}

	public void button_send() {
		SendChatMessage(input.text);
	}

	/// <summary>
	/// Quick phrases that are always listed, and that AddMessage never writes to history.
	/// </summary>
	List<string> TemplateMessages = new List<string>() {
		"Yippee ki yay, motherf*** er!",
		"Say hello to my little friend.",
		"I'll be back.",
		"Go ahead, make my day.",
		"Do you feel lucky, punk?",
		"Hasta la vista, baby.",
		"I have come here to chew bubblegum and kick ass… and I’m all out of bubblegum.",
		"I ain't got time to bleed.",
		"Forgiveness is between you and God. It’s my job to arrange the meeting.",
	};

	/// <summary>
	/// Quick phrases and messages already in history are not stored again. Otherwise the new text
	/// goes first and at most 10 older entries follow, so history tops out at 11. With 10 stored,
	/// the oldest of them is still kept, while a twelfth message drops the last one.
	/// </summary>
	public void AddMessage(string str) {
		if (String.IsNullOrEmpty(str)) return;
		if (TemplateMessages.Contains(str)) return;
		string[] all = vars.chat().Split(new string[] {"<message>"}, StringSplitOptions.None);
		if (Array.IndexOf(all, str) != -1) return;

		List<string> array = new List<string>();
		array.Add(str);
		int count = all.Length;
		int max = 10;
		if (count >= max) count = max;
		for (int i=0; i<count; i++) array.Add(all[i]);
		vars.chat(String.Join("<message>", array.ToArray()));
	}
	
	/// <summary>
	/// Empty text only closes the window, so the callback is not called.
	/// </summary>
	public void SendChatMessage(string str) {
		if (String.IsNullOrEmpty(str)) {
			Hide();
			return;
		}
		AddMessage(str);
		if (callback != null) callback(str);
		Hide();
	}

	/// <summary>
	/// Cancels a pending hide so the delayed deactivation cannot close the window just opened, then
	/// rebuilds the item list from history and phrases.
	/// </summary>
	public void Show(Action<string> _callback) {
		if (ShowHide != null) StopCoroutine(ShowHide);
		callback = _callback;

        ItemTemplate.SetActive(false);
        foreach (var it in items) DestroyImmediate(it.gameObject);
        items = new List<game_ui_chat_item>();
        input.text = "";

		string[] all = vars.chat().Split(new string[] {"<message>"}, StringSplitOptions.None);
		for (int i=0; i<all.Length; i++) {
			// Blank fragments left by the split are skipped, so they never become items.
			if (String.IsNullOrEmpty(all[i])) continue;
			GameObject obj = Instantiate(ItemTemplate);
			obj.SetActive(true);
			obj.transform.SetParent(ItemContainer.transform, false);
			game_ui_chat_item item = obj.GetComponent<game_ui_chat_item>();
			item.manager = this;
			item.message.text = all[i];
			items.Add(item);
		}

		foreach (var str in TemplateMessages) {
            GameObject obj = Instantiate(ItemTemplate);
			obj.SetActive(true);
			obj.transform.SetParent(ItemContainer.transform, false);
			game_ui_chat_item item = obj.GetComponent<game_ui_chat_item>();
			item.manager = this;
			item.message.text = str;
			items.Add(item);
		}

		rend.alpha = 1;
		gameObject.SetActive(true);
	}
	
	public void Hide() {
        // Skips already inactive windows, where a coroutine could not be started anyway.
        if (!gameObject.activeSelf) return;
		if (ShowHide != null) StopCoroutine(ShowHide);
		ShowHide = StartCoroutine(HideDelay());
	}
	
	IEnumerator HideDelay() {
		rend.alpha = 0;
		yield return new WaitForSeconds(0.5f);
        gameObject.SetActive(false);
		ShowHide = null;
	}
}
