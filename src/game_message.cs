/*
 * Shows one stored message, read as JSON from vars.message(), as an icon-and-subject strip and as
 * a detail panel with a single action button. SetMessage keeps the strip in step with storage. For
 * a new message it pulses the icon, then opens the panel by itself if the message has not been
 * viewed yet. Show fills the panel from the JSON, raises the message's "views" count and writes it
 * back to storage. button_action and the Facebook callbacks carry out the message's "action",
 * close the panel, clear storage if it still holds that message, and refresh the strip. The opened
 * flag and current_message are shared by these paths, and only Show assigns a message to
 * current_message, so the action handlers rely on Show having run first.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Boomlagoon.JSON;

public class game_message : MonoBehaviour
{
    public RectTransform content_body;
    public Texture2D user_image_default;
    public CanvasGroup rend;
    /// <summary>
    /// Handle of the running HideDelay coroutine, or null. Show and Hide stop it so that a pending
    /// fade cannot deactivate a panel that was just reopened.
    /// </summary>
    private Coroutine ShowHide;

    public RawImage user_image;
    public Text user_name;
    public RawImage message_image;
    public Text message_body;

    public GameObject message_action_button;
    public GameObject message_facebook_button;

    public Text buy_text;
    public CanvasGroup buy_icon_cash;
    public CanvasGroup buy_icon_gold;
    public CanvasGroup buy_icon_stars;
    public CanvasGroup buy_icon_spins;

    public AudioSource sound;

    public GameObject MessageIcon;
    public Text MessageText;

    /// <summary>
    /// Hides only the icon and subject strip; stored data and the panel are left untouched.
    /// </summary>
    public void ClearMessage()
    {
        MessageIcon.SetActive(false);
        MessageText.text = "";

        MessageText.gameObject.SetActive(false);
    }

    /// <summary>
    /// Returns the stored message only when it is non-empty, parses as JSON and has a non-empty
    /// "subject"; otherwise it returns null, which every caller treats as no message. For example,
    /// a stored {"body":"hi"} yields null because it has no subject.
    /// </summary>
    JSONObject get_message()
    {
        string json_string = vars.message();

        if (string.IsNullOrEmpty(json_string))
        {
            return null;
        }

        JSONObject json = JSONObject.Parse(json_string);

        if (json == null)
        {
            return null;
        }

        if (string.IsNullOrEmpty(helper.json_string(json, "subject")))
        {
            return null;
        }

        return json;
    }

    /// <summary>
    /// With newMessage true this also arms the pulse and auto-open; with false it only syncs the
    /// strip, as after an action. When there is no valid message, storage is emptied so that a
    /// broken entry is not parsed again.
    /// </summary>
    public void SetMessage(bool newMessage)
    {
        JSONObject message = get_message();
        if (message == null)
        {
            vars.message("");
            ClearMessage();
            return;
        }

        MessageIcon.SetActive(true);
        MessageText.text = helper.json_string(message, "subject");

        MessageText.gameObject.SetActive(true);

        if (newMessage)
        {
            // Reset so that the coroutine's auto-open check can fire for this message even if an
            // earlier message was opened.
            opened = false;
            StartCoroutine(SetMessageEffect());
        }
    }

    /// <summary>
    /// Pulses the icon from scale 1 to 2 and back, 0.25 s each way, timed with real time so
    /// Time.timeScale does not slow the pulse. After a further one-second wait it opens the panel,
    /// unless the panel was opened meanwhile, the message is gone, or the message was already
    /// viewed.
    /// </summary>
    IEnumerator SetMessageEffect()
    {
        sound.Play();

        Vector3 from = Vector3.one;
        Vector3 to = Vector3.one * 2;

        float start = 0;
        float end = 0;
        float duration = 0.25f;

        // Grow
        from = Vector3.one;
        to = Vector3.one * 2;
        start = Time.realtimeSinceStartup;
        end = start + duration;
        while (Time.realtimeSinceStartup < end)
        {
            // pre is the fraction of the phase that has elapsed, clamped to 0..1; Slerp between
            // the two scale vectors gives the size for this frame.
            float pre = Mathf.Clamp((Time.realtimeSinceStartup - start) / (end - start), 0, 1);
            MessageIcon.transform.localScale = Vector3.Slerp(from, to, pre);
            yield return 0;
        }
        // Sets the end scale exactly, since the last frame inside the loop ends with a fraction
        // below 1.
        MessageIcon.transform.localScale = to;

        // Return to idle size
        from = Vector3.one * 2;
        to = Vector3.one;
        start = Time.realtimeSinceStartup;
        end = start + duration;
        while (Time.realtimeSinceStartup < end)
        {
            float pre = Mathf.Clamp((Time.realtimeSinceStartup - start) / (end - start), 0, 1);
            MessageIcon.transform.localScale = Vector3.Slerp(from, to, pre);
            yield return 0;
        }
        MessageIcon.transform.localScale = to;

        yield return new WaitForSeconds(1f);

        // Checked after the pulse and the wait because the player may have opened the panel then.
        if (opened)
        {
            yield break;
        }

        JSONObject message = get_message();
        if (message == null)
        {
            yield break;
        }

        // A views count above 0 means Show has already run for this message, so it is not reopened
        // automatically.
        if (helper.json_int(message, "views") > 0)
        {
            yield break;
        }

        opened = true;
        Show();
    }

    /// <summary>
    /// Set by Show and by the pulse's auto-open, it blocks AutoShow and later auto-opens; only
    /// SetMessage(true) clears it.
    /// </summary>
    bool opened;

    public void button_clicked()
    {
        Show();
    }

    /// <summary>
    /// Sets the CanvasGroup's alpha together with its input flags, so a hidden icon neither draws
    /// nor catches clicks.
    /// </summary>
    void display(CanvasGroup el, bool show)
    {
        el.alpha = show ? 1f : 0f;
        el.interactable = show ? true : false;
        el.blocksRaycasts = show ? true : false;
    }

    /// <summary>
    /// Returns every panel element to its empty state before Show fills it, so fields from the
    /// previous message do not carry over to a message that lacks them.
    /// </summary>
    void reset_all()
    {
        user_image.texture = user_image_default;
        user_name.text = "";
        message_image.gameObject.SetActive(false);
        message_image.texture = null;
        message_body.gameObject.SetActive(false);
        message_body.text = "";
        message_action_button.SetActive(false);
        message_facebook_button.SetActive(false);
        buy_text.text = "";
        display(buy_icon_cash, false);
        display(buy_icon_gold, false);
        display(buy_icon_stars, false);
        display(buy_icon_spins, false);
    }

    /// <summary>
    /// Callback for app.load; on error the default image set by reset_all stays in place.
    /// </summary>
    void user_image_loaded(game_cache_file file)
    {
        if (file.error())
        {
            return;
        }

        user_image.texture = file.texture();
    }

    /// <summary>
    /// The message image stays hidden until its file loads without error.
    /// </summary>
    void message_image_loaded(game_cache_file file)
    {
        if (file.error())
        {
            return;
        }

        message_image.texture = file.texture();
        message_image.gameObject.SetActive(true);
    }

    /// <summary>
    /// Opens the panel at most once per armed message, and only when a valid message is stored.
    /// </summary>
    public void AutoShow()
    {
        if (opened)
        {
            return;
        }

        if (get_message() == null)
        {
            return;
        }

        Show();


    }
    /// <summary>
    /// Fills the panel from the stored message, counts the view and saves it, reports the first
    /// view of a broadcast, then makes the panel visible. An invalid message, or a product that is
    /// not active, closes the panel and clears storage instead.
    /// </summary>
    public void Show()
    {
        opened = true;

        JSONObject message = get_message();

        if (message == null)
        {
            Hide();
            vars.message("");
            ClearMessage();
            return;
        }

        // Without this, a pending HideDelay would deactivate the panel shortly after it was shown.
        if (ShowHide != null)
        {
            StopCoroutine(ShowHide);
        }

        reset_all();

        if (!string.IsNullOrEmpty(helper.json_string(message, "userimage")))
        {
            app.load(helper.json_string(message, "userimage"), user_image_loaded);
        }

        user_name.text = helper.json_string(message, "username");

        string body = helper.json_string(message, "body");
        // Turns stored escape sequences such as \n into real characters before app.replace_params
        // runs on the text.
        // A backslash that starts no escape leaves the body as it is.
        try { body = Regex.Unescape(body); } catch (System.ArgumentException) { }
        body = app.replace_params(body, false);
        message_body.text = body;
        if (!string.IsNullOrEmpty(body))
        {
            message_body.gameObject.SetActive(true);
        }

        if (!string.IsNullOrEmpty(helper.json_string(message, "image")))
        {
            app.load(helper.json_string(message, "image"), message_image_loaded);
        }

        // The action decides which button appears and what its label says. facebook_connect uses
        // its own button, and "none" or any unknown action gets a CLOSE button.
        switch (helper.json_string(message, "action"))
        {
            case "facebook_invite":
                app.LogEvent("Message", "Show", "Facebook Invite", 1);
                message_action_button.SetActive(true);
                buy_text.text = "INVITE";
                break;
            case "facebook_share":
                app.LogEvent("Message", "Show", "Facebook Share", 1);
                message_action_button.SetActive(true);
                buy_text.text = "SHARE";
                break;
            case "facebook_connect":
                app.LogEvent("Message", "Show", "Facebook Connect", 1);
                message_facebook_button.SetActive(true);
                break;
            case "url":
                app.LogEvent("Message", "Show", "Facebook Link", 1);
                message_action_button.SetActive(true);
                buy_text.text = "OPEN LINK";
                break;
            case "private_battle":
                app.LogEvent("Message", "Show", "Battle vs Player", 1);
                message_action_button.SetActive(true);
                buy_text.text = "PLAY";
                break;
            case "ai_battle":
                app.LogEvent("Message", "Show", "Battle vs AI", 1);
                message_action_button.SetActive(true);
                buy_text.text = "PLAY";
                break;
            case "product":
                app.LogEvent("Message", "Show", "Product", 1);
                var iap = new game_product();
                iap.load_by_id(helper.json_string(message, "product_id"));
                // A message that offers an inactive product is dropped entirely rather than shown
                // with a button that does nothing.
                if (!iap.is_active())
                {
                    Hide();
                    vars.message("");
                    ClearMessage();
                    return;
                }
                message_action_button.SetActive(true);
                switch (iap.cost_type)
                {
                    case "cash":
                        // A cost of zero or less shows "GET IT" without a currency icon. For
                        // example, a cash cost_amount of 50 shows "50" with the cash icon.
                        if (iap.cost_amount > 0)
                        {
                            buy_text.text = iap.cost_amount.ToString();
                            display(buy_icon_cash, true);
                        }
                        else
                        {
                            buy_text.text = "GET IT";
                        }
                        break;
                    case "gold":
                        if (iap.cost_amount > 0)
                        {
                            buy_text.text = iap.cost_amount.ToString();
                            display(buy_icon_gold, true);
                        }
                        else
                        {
                            buy_text.text = "GET IT";
                        }
                        break;
                    case "stars":
                        if (iap.cost_amount > 0)
                        {
                            buy_text.text = iap.cost_amount.ToString();
                            display(buy_icon_stars, true);
                        }
                        else
                        {
                            buy_text.text = "GET IT";
                        }
                        break;
                    case "spins":
                        if (iap.cost_amount > 0)
                        {
                            buy_text.text = iap.cost_amount.ToString();
                            display(buy_icon_spins, true);
                        }
                        else
                        {
                            buy_text.text = "GET IT";
                        }
                        break;
                    case "ad":
                        buy_text.text = "WATCH AD";
                        break;
                    case "iap":
                        buy_text.text = app.iap.GetPriceFromCode(iap.cost_code);
                        break;
                    // For an unknown cost type, buy_text stays empty as reset_all left it, but the
                    // button is still shown.
                    default:
                        break;
                }
                break;
            case "none":
            default:
                app.LogEvent("Message", "Show", "None", 1);
                message_action_button.SetActive(true);
                buy_text.text = "CLOSE";
                break;
        }

        // Retart the scroll at the top
        Canvas.ForceUpdateCanvases();
        Vector2 scroll = content_body.anchoredPosition;
        scroll.y = 0;
        content_body.anchoredPosition = scroll;

        // Stored here for the action handlers, which read the url, product and battle fields from
        // it after the click.
        current_message = message;
        int views = helper.json_int(current_message, "views");
        // first_view is taken before the increment. A stored views of 0 gives first_view true and
        // saves "1"; a second Show saves "2" and reports nothing.
        bool first_view = views < 1;
        views++;
        current_message["views"] = views.ToString();
        vars.message(current_message.ToString(), false);

        string broadcast_id = helper.json_string(current_message, "broadcast_id");
        // A view is reported only on the first view of a message whose broadcast_id is non-empty
        // and not "0". When "important" is "1", a queue ping is also requested at once.
        if (first_view && !string.IsNullOrEmpty(broadcast_id) && broadcast_id != "0")
        {
            vars.queue_push("broadcast.view", "", broadcast_id: broadcast_id);
            string imp_view = helper.json_string(current_message, "important");
            if (!string.IsNullOrEmpty(imp_view) && imp_view == "1")
            {
                vars.queue_ping();
            }
        }

        // Alpha is set back to 1 because HideDelay leaves it at 0.
        rend.alpha = 1f;
        rend.gameObject.SetActive(true);
    }

    public void button_close()
    {
        Hide();
    }

    /// <summary>
    /// Facebook login callback. On failure it returns with the panel open and nothing cleared. On
    /// success, an active product named by the message is queued as a "get_product" event, consumed
    /// and shown in the product window, then the panel closes and the message is cleared.
    /// </summary>
    public void button_action_facebook_connect(bool success)
    {
        if (success == false)
        {
            return;
        }
        app.LogEvent("Message", "Result", "Facebook Connect", 1);
        var iap = new game_product();
        iap.load_by_id(helper.json_string(current_message, "product_id"));
        if (iap.is_active())
        {
            vars.queue_push("get_product", "message", product_id: iap.product_id.ToString());
            iap.consume();
            app.ui.product_window.Show(iap.product_code);
        }

        Hide();
        clear_current_message();
        SetMessage(false);
        current_message = null;
    }

    /// <summary>
    /// Share callback following the same reward-and-clear steps as the login callback.
    /// </summary>
    public void button_action_facebook_share(bool success)
    {
        if (success == false)
        {
            return;
        }
        app.LogEvent("Message", "Result", "Facebook Share", 1);
        var iap = new game_product();
        iap.load_by_id(helper.json_string(current_message, "product_id"));
        if (iap.is_active())
        {
            vars.queue_push("get_product", "message", product_id: iap.product_id.ToString());
            iap.consume();
            app.ui.product_window.Show(iap.product_code);
        }

        Hide();
        clear_current_message();
        SetMessage(false);
        current_message = null;
    }

    /// <summary>
    /// Invite callback: a count below 1 means nobody was invited, so nothing is rewarded and the
    /// message stays. The count is passed to the event log.
    /// </summary>
    public void button_action_facebook_invite(int count)
    {
        if (count < 1)
        {
            return;
        }
        app.LogEvent("Message", "Result", "Facebook Invite", count);
        var iap = new game_product();
        iap.load_by_id(helper.json_string(current_message, "product_id"));
        if (iap.is_active())
        {
            vars.queue_push("get_product", "message", product_id: iap.product_id.ToString());
            iap.consume();
            app.ui.product_window.Show(iap.product_code);
        }

        Hide();
        clear_current_message();
        SetMessage(false);
        current_message = null;
    }

    /// <summary>
    /// Runs the stored message's action. If Show never set a message, it just closes and clears.
    /// The broadcast action is reported on every click, unlike the view report, which is sent only
    /// on the first view.
    /// </summary>
    public void button_action()
    {
        if (current_message == null)
        {
            Hide();
            vars.message("");
            ClearMessage();
            return;
        }

        string action = helper.json_string(current_message, "action");

        string broadcast_id = helper.json_string(current_message, "broadcast_id");
        if (!string.IsNullOrEmpty(broadcast_id) && broadcast_id != "0")
        {
            vars.queue_push("broadcast.action", "", broadcast_id: broadcast_id);
            string imp_action = helper.json_string(current_message, "important");
            if (!string.IsNullOrEmpty(imp_action) && imp_action == "1")
            {
                vars.queue_ping();
            }
        }

        // The three Facebook cases return straight away, so the panel and message stay until their
        // callbacks run; the other cases fall through to the common close-and-clear steps.
        switch (action)
        {
            case "facebook_share":
                app.LogEvent("Message", "Action", "Facebook Share", 1);
                app.facebook.share(helper.json_string(current_message, "url"), button_action_facebook_share);
                return;
            case "facebook_invite":
                app.LogEvent("Message", "Action", "Facebook Invite", 1);
                app.facebook.invite(button_action_facebook_invite);
                return;
            case "facebook_connect":
                app.LogEvent("Message", "Action", "Facebook Connect", 1);
                app.facebook.login(button_action_facebook_connect);
                return;
            case "url":
                app.LogEvent("Message", "Action", "Link", 1);
                app.AppOpenURL(helper.json_string(current_message, "url"));

                // A link message can also grant an active product, using the same queue, consume
                // and product-window steps as the Facebook callbacks.
                var iap1 = new game_product();
                iap1.load_by_id(helper.json_string(current_message, "product_id"));
                if (iap1.is_active())
                {
                    vars.queue_push("get_product", "message", product_id: iap1.product_id.ToString());
                    iap1.consume();
                    app.ui.product_window.Show(iap1.product_code);
                }
                break;
            case "private_battle":
                app.LogEvent("Message", "Action", "Battle vs Player", 1);
                app.ui.level_dialog.show_start_private_match_join(helper.json_string(current_message, "level_id"), helper.json_string(current_message, "battle_token"), username: helper.json_string(current_message, "username"), userimage: helper.json_string(current_message, "userimage"));
                break;
            case "ai_battle":
                app.LogEvent("Message", "Action", "Battle vs AI", 1);
                app.ui.level_dialog.show_start_ai_battle(helper.json_string(current_message, "level_id"), username: helper.json_string(current_message, "username"), userimage: helper.json_string(current_message, "userimage"));
                break;
            case "product":
                app.LogEvent("Message", "Action", "Product", 1);
                var iap = new game_product();
                iap.load_by_id(helper.json_string(current_message, "product_id"));
                if (!iap.is_active())
                {
                    Hide();
                    clear_current_message();
                    SetMessage(false);
                    return;
                }
                // When buy returns false, the method returns before the closing steps, so the
                // panel stays open and the message is kept.
                if (!iap.buy())
                {
                    return;
                }
                break;
            case "none":
            default:
                app.LogEvent("Message", "Action", "None", 1);
                break;
        }

        // Closes the panel, removes the stored message if it is still the same one, resyncs the
        // strip (which clears it once storage is empty) and forgets the handled message.
        Hide();
        clear_current_message();
        SetMessage(false);
        current_message = null;
    }

    JSONObject current_message;

    /// <summary>
    /// Empties storage only while it still holds the message being handled, matched by the
    /// "created" field. A different message stored while the panel was open is kept.
    /// </summary>
    void clear_current_message()
    {
        if (current_message == null)
        {
            return;
        }

        JSONObject check = get_message();
        if (check == null)
        {
            return;
        }

        if (helper.json_string(check, "created") != helper.json_string(current_message, "created"))
        {
            return;
        }

        vars.message("");
    }

    /// <summary>
    /// Does nothing when the panel is already inactive; otherwise it restarts the fade so that only
    /// one HideDelay is running.
    /// </summary>
    public void Hide()
    {
        if (rend.gameObject.activeSelf == false)
        {
            return;
        }

        if (ShowHide != null)
        {
            StopCoroutine(ShowHide);
        }
        ShowHide = StartCoroutine(HideDelay());
    }

    /// <summary>
    /// Makes the panel invisible at once, deactivates it 0.5 s later, then clears the handle so
    /// Show and Hide know no fade is pending.
    /// </summary>
    IEnumerator HideDelay()
    {
        rend.alpha = 0f;
        yield return new WaitForSeconds(0.5f);
        rend.gameObject.SetActive(false);
        ShowHide = null;
    }
}
