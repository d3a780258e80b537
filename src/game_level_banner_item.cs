/*
 * Shows one banner: it loads the level image asynchronously and, when the end date is under 100
 * hours away, runs a once-a-second countdown label. Once fewer than 60 seconds remain, the
 * countdown destroys the whole banner object. set_level is called on an active clone. timer_start
 * and seconds_left persist, so a restart in OnEnable continues toward the same end time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class game_level_banner_item : MonoBehaviour {
    public Transform    wrapper;
    public UnityEngine.UI.RawImage   level_image;
    public CanvasGroup  enddate_container;
    public UnityEngine.UI.Text          enddate_text;
    [HideInInspector] public string     level_id="";
    /// <summary>
    /// Real time when seconds_left was measured; each tick subtracts the elapsed time since then.
    /// </summary>
    private float       timer_start;
    /// <summary>
    /// Seconds to the end date at timer_start; it stays 0 when there is no future end date, which
    /// keeps the countdown off.
    /// </summary>
    private int         seconds_left;

    private void display(CanvasGroup el,bool show) {
        el.alpha = (show) ? 1 : 0;
        el.interactable = (show) ? true : false;
        el.blocksRaycasts = (show) ? true : false;
    }

    /// <summary>
    /// Result is seconds_left minus elapsed seconds minus 60, shown as h:mm:ss with hours only when
    /// nonzero; for example, seconds_left 3725 after 5 s gives 3660, shown as 1:01:00.
    /// </summary>
    private void update_seconds() {
        //process old time diff
        int diff_since_last=Mathf.RoundToInt(Time.realtimeSinceStartup-timer_start);

        //process seconds
        int seconds = seconds_left-diff_since_last;
        seconds -= 60; //take off a minute for loading time
        if (seconds<0) {
            // Destroying the GameObject also ends update_level, and it leaves a null entry in the
            // carousel's list.
            Destroy(gameObject);
            return;
        }

        //hours
        int hours = seconds/3600;
        seconds = seconds-(hours*3600);

        //minutes
        int minutes = seconds/60;
        seconds = seconds-(minutes*60);

        //pass to the interface
        string text="";
        if (hours>0) {
            text+=hours.ToString()+":";
        }
        text+= (minutes<10 ? "0"+minutes.ToString() : minutes.ToString())
             + ":"
             + (seconds<10 ? "0"+seconds.ToString() : seconds.ToString());

        enddate_text.text=text;
    }

    /// <summary>
    /// Refreshes the label every second until the object is destroyed or deactivated.
    /// </summary>
    IEnumerator update_level() {
        while (true) {
            update_seconds();
            yield return new WaitForSeconds(1.0f);
        }
    }

    void OnEnable() {
        // Deactivation stops coroutines, so reactivation restarts the countdown from the stored
        // timer_start; the bounds match set_level: under 100 hours (360000 s).
        if (seconds_left>0 && seconds_left<60*60*100) {
            update_seconds();
            StartCoroutine(update_level());
        }
    }

    //loaded a level image
    private void level_image_loaded(game_cache_file file) {
        // On a failed load the wrapper stays at zero scale, so the banner shows no content.
        if (file.error()) {
            return;
        }
        level_image.texture=file.texture();
        wrapper.localScale=Vector3.one;
    }

    public void set_level(string image,string enddate) {
        // Kept hidden until level_image_loaded succeeds.
        wrapper.localScale=Vector3.zero;

        //load image
        if (!string.IsNullOrEmpty(image)) {
            app.load(image,level_image_loaded);
        }

        //show/update time
        if (!string.IsNullOrEmpty(enddate) && vars.datetime(enddate) > vars.datetime()) {
            // Only a future end date sets seconds_left; otherwise it keeps its earlier value, 0 on
            // a fresh clone.
            seconds_left = (int)(vars.datetime(enddate)-vars.datetime()).TotalSeconds;
        }
        if (seconds_left>0 && seconds_left<60*60*100) {
            // The end-date label appears only for a countdown between 0 and 100 hours; longer or
            // missing end dates hide it.
            display(enddate_container,true);
            timer_start=Time.realtimeSinceStartup;
            seconds_left = (int)(vars.datetime(enddate)-vars.datetime()).TotalSeconds;
            update_seconds();
            StartCoroutine(update_level());
        }
        else {
            display(enddate_container,false);
        }
    }

}
