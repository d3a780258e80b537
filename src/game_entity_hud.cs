/*
 * Drives a unit's floating speech bubble and health bar through CanvasGroup alpha and Image fill,
 * animated by coroutines timed with Time.timeSinceLevelLoad. Speech takes two calls: prepare_speak
 * sets the text and returns a display time, then speak runs fade-in, hold and fade-out for that
 * time. Health uses two coroutines, one tweening the fill and one fading the bar. Each public
 * method stops the coroutines it restarts, so only the latest request animates.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections;

public class game_entity_hud : MonoBehaviour {
  public CanvasGroup SpeakBubble;
  public Text SpeakBuubleText;

  /// <summary>
  /// Each fade takes 0.4 s, and each character adds 0.1 s to the speech time.
  /// </summary>
  float SpeakFadeDuration = 0.4f;
  float SpeakSecondsForChar = 0.1f;

  Coroutine UpdateSpeakCoroutine;

  public CanvasGroup HealthBar;
  public Image HealthBarFill;

  Coroutine UpdateHealthValueCoroutine;
  Coroutine UpdateHealthVisibleCoroutine;

  public float prepare_speak (string str) {
    // Without a bubble or text it returns 0, and a following speak(0) then just hides the bubble.
    if (SpeakBubble == null) {
      return 0;
    }

    if (string.IsNullOrEmpty (str)) {
      return 0;
    }

    SpeakBuubleText.text = str;

    // For example, 30 characters give 3 + 0.8 = 3.8 s; 5 characters give 1.3, raised to 2; 200
    // characters give 20.8, cut to 15.
    return Mathf.Clamp (str.Length * SpeakSecondsForChar + SpeakFadeDuration * 2f, 2, 15);
  }

  public void speak (float duration) {
    if (SpeakBubble == null) {
      return;
    }

    // Stopping the previous run keeps two coroutines from writing the alpha at once.
    if (UpdateSpeakCoroutine != null) {
      StopCoroutine (UpdateSpeakCoroutine);
    }

    if (duration <= 0) {
      SpeakBubble.alpha = 0;
      return;
    }

    UpdateSpeakCoroutine = StartCoroutine (UpdateSpeak (duration));
  }

  IEnumerator UpdateSpeak (float duration) {
    // For duration 3.8 the bubble fades in from 0 to 0.4 s, waits 3.0 s, then fades out over the
    // last 0.4 s before timeFinished.
    float timeStarted = Time.timeSinceLevelLoad;
    float timeFinished = timeStarted + duration;

    // The fade starts from the current alpha, so a bubble already showing continues from where it
    // is.
    float alpha_from = SpeakBubble.alpha;
    float alpha_to = 1f;
    float fade_start = timeStarted;
    float fade_end = timeStarted + SpeakFadeDuration;

    while (fade_end > Time.timeSinceLevelLoad) {
      float zeroOne = Mathf.Clamp ((Time.timeSinceLevelLoad - fade_start) / (fade_end - fade_start), 0f, 1f);
      SpeakBubble.alpha = Mathf.Lerp (alpha_from, alpha_to, zeroOne);
      yield return 0;
    }
    SpeakBubble.alpha = 1f;

    // The hold subtracts both fades, so the whole sequence lasts about duration.
    yield return new WaitForSeconds (duration - SpeakFadeDuration * 2f);

    alpha_from = SpeakBubble.alpha;
    alpha_to = 0f;
    // The fade-out window is tied to timeFinished, not to the end of the wait, so a late frame
    // shortens the fade instead of lengthening the total.
    fade_start = timeFinished - SpeakFadeDuration;
    fade_end = timeFinished;

    while (fade_end > Time.timeSinceLevelLoad) {
      float zeroOne = Mathf.Clamp ((Time.timeSinceLevelLoad - fade_start) / (fade_end - fade_start), 0f, 1f);
      SpeakBubble.alpha = Mathf.Lerp (alpha_from, alpha_to, zeroOne);
      yield return 0;
    }
    SpeakBubble.alpha = 0f;
  }

  public void show_health (bool selected, bool animated) {
    if (UpdateHealthVisibleCoroutine != null) {
      StopCoroutine (UpdateHealthVisibleCoroutine);
    }

    // Here the target is just the selection state; without animation, or on an inactive object,
    // the bar is hidden at once whatever the selection.
    bool show = selected;

    if (animated && gameObject.activeInHierarchy) {
      UpdateHealthVisibleCoroutine = StartCoroutine (UpdateHealthVisible (show, selected));
    } else {
      HealthBar.alpha = 0;
    }
  }

  public void set_health (int current, int full, bool selected, bool animated) {
    if (UpdateHealthValueCoroutine != null) {
      StopCoroutine (UpdateHealthValueCoroutine);
    }
    if (UpdateHealthVisibleCoroutine != null) {
      StopCoroutine (UpdateHealthVisibleCoroutine);
    }

    // Compares the new ratio with the fill now shown. Current 3 and full 4 give 0.75, which
    // differs from a full bar, so the bar shows even when the unit is not selected.
    bool is_value_changed = !Mathf.Approximately ((float)current / (float)full, HealthBarFill.fillAmount);
    bool show = selected || is_value_changed;

    // The bar of a unit at zero health never fades in.
    if (current <= 0) {
      show = false;
    }

    if (animated && gameObject.activeInHierarchy) {
      UpdateHealthValueCoroutine = StartCoroutine (UpdateHealthValue (current, full, selected));
      UpdateHealthVisibleCoroutine = StartCoroutine (UpdateHealthVisible (show, selected));
    } else {
      // The non-animated path snaps the fill and hides the bar regardless of show.
      HealthBarFill.fillAmount = Mathf.Clamp ((float)current / (float)full, 0f, 1f);
      HealthBar.alpha = 0;
    }
  }

  IEnumerator UpdateHealthVisible (bool show, bool selected) {
    float duration = 0.4f;
    float timeStarted = Time.timeSinceLevelLoad;
    float timeFinished = timeStarted + duration;

    float alpha_from = HealthBar.alpha;
    float alpha_to = show ? 1f : 0f;

    while (timeFinished > Time.timeSinceLevelLoad) {
      float zeroOne = Mathf.Clamp ((Time.timeSinceLevelLoad - timeStarted) / (timeFinished - timeStarted), 0f, 1f);
      HealthBar.alpha = Mathf.Lerp (alpha_from, alpha_to, zeroOne);
      yield return 0;
    }

    HealthBar.alpha = alpha_to;

    // A selected bar stays visible, and a hidden one has nothing to fade out.
    if (selected) { yield break; }
    if (!show) { yield break; }

    // For an unselected unit whose health changed, the bar fades in for 0.4 s, stays for 1 s and
    // fades out for 0.4 s.
    yield return new WaitForSeconds (1f);

    duration = 0.4f;
    timeStarted = Time.timeSinceLevelLoad;
    timeFinished = timeStarted + duration;

    alpha_from = HealthBar.alpha;
    alpha_to = 0f;

    while (timeFinished > Time.timeSinceLevelLoad) {
      float zeroOne = Mathf.Clamp ((Time.timeSinceLevelLoad - timeStarted) / (timeFinished - timeStarted), 0f, 1f);
      HealthBar.alpha = Mathf.Lerp (alpha_from, alpha_to, zeroOne);
      yield return 0;
    }

    HealthBar.alpha = alpha_to;
  }

  IEnumerator UpdateHealthValue (int current, int full, bool selected) {
    float duration = 0.4f;
    float timeStarted = Time.timeSinceLevelLoad;
    float timeFinished = timeStarted + duration;

    float health_from = HealthBarFill.fillAmount;
    // The target ratio is clamped to 0..1, so values outside that range cannot push the fill past
    // empty or full.
    float health_to = Mathf.Clamp ((float)current / (float)full, 0f, 1f);

    // Returns at once when the fill already matches, so no tween runs.
    if (health_from == health_to) {
      yield break;
    }

    while (timeFinished > Time.timeSinceLevelLoad) {
      float zeroOne = Mathf.Clamp ((Time.timeSinceLevelLoad - timeStarted) / (timeFinished - timeStarted), 0f, 1f);
      HealthBarFill.fillAmount = Mathf.Lerp (health_from, health_to, zeroOne);
      yield return 0;
    }
    HealthBarFill.fillAmount = health_to;
  }
}
