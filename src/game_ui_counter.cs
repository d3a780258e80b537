/*
 * Shows an integer on a label and animates the label's number toward each new value.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class game_ui_counter : MonoBehaviour {
	public Text value_text;
	safe_int value = 0;

	void Start() {
		value_text.text = value.ToString();
	}
	
	public void set(safe_int val, float delay) {
		set(val.GetValue(), delay);
	}

	/// <summary>
	/// Nothing happens if the value is unchanged. The animation starts from the number currently
	/// displayed, so an interrupted count carries on from where it stopped. A negative delay shows
	/// the value at once. For example, going from "100" to 200 with delay 0 reads 150 at 0.25 s.
	/// </summary>
	public void set(int val, float delay) {
		if(value == val) return;
		value = val;
		StopAllCoroutines();
		int from = int.Parse(value_text.text);
		int to = value.GetValue();
		float duration = 0.5f;
		if (delay < 0) {
			delay = 0;
			duration = 0;
		}
		StartCoroutine(set_new_value(from, to, duration, delay));
	}
	
	IEnumerator set_new_value(int from, int to, float duration, float delay) {
		yield return new WaitForSeconds(delay);
		float start = Time.time;
		float end = start + duration;
		while (end > Time.time) {
			float alpha = Mathf.Clamp((Time.time-start)/(end-start), 0, 1);
			value_text.text = ((int)Mathf.Lerp(from, to, alpha)).ToString();
			yield return 0;
		}
		value_text.text = to.ToString();
	}
}
