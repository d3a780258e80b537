/*
 * Drives one reused level dialog with three views: start, win and lose. Each show call looks up
 * the level row in app.bundle and stores its id, type and number for the buttons. It then
 * activates and resets the dialog and switches on what that view needs. The start view locks a
 * level by campaign level, date window or an inactive pay product, and otherwise labels the play
 * button with its cost. Pressing play re-reads the pay product and either loads the level at once
 * or goes through a currency check, rewarded ad or store purchase to a buy.level server call,
 * whose reply starts load_level.
 */
using System.Collections;
using System.Collections.Generic;
using Boomlagoon.JSON;
using UnityEngine;
using UnityEngine.SceneManagement;

public class game_level_dialog : MonoBehaviour {
    public CanvasGroup          wrapper;
    public GameObject           product_value_prefab;
    /// <summary>
    /// Reward display cloned from product_value_prefab during a show call; reset_dialog destroys it
    /// before the next view is built.
    /// </summary>
    private game_product_value  product_value;
    /// <summary>
    /// Pay product set by button_play; the buy methods and buy_server_result read it, and
    /// reset_dialog clears it.
    /// </summary>
    private game_product        product;
    public GameObject           to_win_title;
    public GameObject           product_value_container;
    public GameObject           seprator;
    public GameObject           win_text;
    public GameObject           lose_text;
    public UnityEngine.UI.Text          level_title;
    public UnityEngine.UI.Text          level_description;
    public UnityEngine.UI.Text          level_no;
    public GameObject           level_icon;
    public GameObject           locked;
    public UnityEngine.UI.Text          locked_text;
    public UnityEngine.UI.Text          locked_no;
    public GameObject           medal1;
    public GameObject           medal2;
    public GameObject           medal3;
    public GameObject           btn_retry;
    public GameObject           btn_give_up;
    public GameObject           btn_continue;
    public GameObject           btn_play;
    public GameObject           btn_cancel;
    public GameObject           btn_close;
    public GameObject           btn_close2;
    public UnityEngine.UI.Text          buy_text;
    public GameObject           buy_icon_cash;
    public GameObject           buy_icon_gold;
    public GameObject           buy_icon_stars;
    public GameObject           buy_icon_spins;
    /// <summary>
    /// Level id, type and number from the last show call; retry, play and the purchase requests
    /// reuse them.
    /// </summary>
    private string              last_level_id="";
    private string              last_level_type="";
    private string              last_level_number="";
    /// <summary>
    /// The battle fields are set only by show_start and reach app.LoadLevel when the level loads.
    /// </summary>
    private string              battle_token="";
    private string              battle_friend_type="";
    private string              battle_friend_val="";
    private string              battle_username="";
    private string              battle_userimage="";

    /** reset the dialog content to defaults **/
    private void reset_dialog() {
        // Each show call runs this after activating the dialog. It hides every optional element,
        // so only what that view enables appears, and buy_text falls back to PLAY.
        product=null;

        if (product_value!=null) {
            DestroyImmediate(product_value.gameObject);
        }
        to_win_title.SetActive(false);

        win_text.SetActive(false);
        lose_text.SetActive(false);

        level_title.text="";
        level_description.text="";
        level_no.text="";
        level_no.gameObject.SetActive(false);

        seprator.SetActive(false);
        level_icon.SetActive(false);
        locked.SetActive(false);
        locked_text.gameObject.SetActive(false);
        locked_no.gameObject.SetActive(false);
        locked_no.text="";

        btn_retry.SetActive(false);
        btn_give_up.SetActive(false);
        btn_continue.SetActive(false);
        btn_play.SetActive(false);
        btn_cancel.SetActive(false);
        btn_close.SetActive(false);
        btn_close2.SetActive(false);
        buy_icon_cash.SetActive(false);
        buy_icon_gold.SetActive(false);
        buy_icon_stars.SetActive(false);
        buy_icon_spins.SetActive(false);
        buy_text.text="PLAY";

        medal1.SetActive(false);
        medal2.SetActive(false);
        medal3.SetActive(false);
    }

    private JSONObject get_level(string level_id) {
        // Level rows are stored under "level-" plus the id; a missing row gives null, and every
        // caller then shows an error.
        JSONObject row=app.bundle.get_row("level-"+level_id);
        if (row==null) {
            return null;
        }
        return row;
    }

    /** show ai battle start dialog **/
    public void show_start_ai_battle(string level_id,string username,string userimage) {
        string number="0";
        string type="battle";
        // Type battle is not arena, so the opponent check in show_start does not send AI battles
        // to the friends list.
        show_start(level_id, type, number, "","","",username,userimage);
    }

    /** show random match start dialog **/
    public void show_start_random_match(string level_id) {
        string number="0";
        string type="arena";
        // Passing "random" as the friend type lets an arena match skip the opponent picker.
        show_start(level_id, type, number, "random","");
    }

    /** show private match start dialog **/
    public void show_start_private_match_create(string level_id,string friend_type,string friend_val) {
        string number="0";
        string type="arena";
        show_start(level_id, type, number, friend_type,friend_val);
    }

    /** show private match start dialog **/
    public void show_start_private_match_join(string level_id,string battle_token,string username,string userimage) {
        string number="0";
        string type="arena";
        // A battle token alone is enough to skip the opponent picker when joining.
        show_start(level_id, type, number, "","", battle_token, username,userimage);
    }

    private void select_match_oppenet(string level_id) {
        app.ui.friends.Show(level_id);
    }

    /** show start dialog **/
    public void show_start(string level_id,string level_type="story",
                          string level_number="0",
                          string _friend_type="",string _friend_val="",
                          string _battle_token="",
                          string ai_username="",string ai_userimage="") {
        // An arena level with neither a friend type nor a token has no opponent yet, so the
        // friends list opens instead of the dialog.
        if (level_type=="arena" && string.IsNullOrEmpty(_friend_type) && string.IsNullOrEmpty(_battle_token)) {
            select_match_oppenet(level_id);
            return;
        }

        // These are stored before the level lookup, so they are replaced even when the level turns
        // out to be missing.
        battle_token=_battle_token;
        battle_friend_type=_friend_type;
        battle_friend_val=_friend_val;
        battle_username=ai_username;
        battle_userimage=ai_userimage;

        JSONObject level=get_level(level_id);
        if (level==null) {
            app.ui.minierror.Show("ERROR");
            return;
        }
        last_level_id=level_id;
        last_level_type=level_type;
        last_level_number=level_number;
        // Alpha is restored because Hide sets it to 0.
        wrapper.alpha=1;
        gameObject.SetActive(true);
        reset_dialog();

        level_no.text=level_number;
        // Story levels show their number; other types show an icon instead.
        level_no.gameObject.SetActive(level_type=="story");

        level_icon.SetActive(level_type!="story");

        level_title.text=helper.json_string(level,"name");
        level_description.text=helper.json_string(level,"description");

        //check if dates and privacies allow playing
        bool stop=false;
        int level_number_int=0;
        int.TryParse(level_number,out level_number_int);

        // The lock uses the higher of the level number and the row's campaign_level. For example,
        // number 5 with campaign_level 3 gives 5, so a player at level 4 sees the level locked
        // with 5.
        int level_compare=level_number_int;
        level_compare=Mathf.Max(level_compare,helper.json_int(level,"campaign_level"));
        locked_no.text=level_compare.ToString();
        locked_text.gameObject.SetActive(vars.campaign_level()<level_compare);
        locked_no.gameObject.SetActive(vars.campaign_level()<level_compare);

        if (vars.campaign_level()<level_compare) {
            stop=true;
        }
        string startdate=helper.json_string(level,"startdate");
        string enddate=helper.json_string(level,"enddate");
        // Outside the start/end window the level is locked; an empty date leaves that side open.
        if (!string.IsNullOrEmpty(startdate) && vars.datetime(startdate) > vars.datetime()) {
            stop=true;
        }
        if (!string.IsNullOrEmpty(enddate) && vars.datetime(enddate) < vars.datetime()) {
            stop=true;
        }

        //to win
        game_product win_product=new game_product();
        win_product.load_by_string(helper.json_string(level,"level_win_product"));
        bool show_win_product=win_product.is_active(false);
        // For example, story level 5 with the player's campaign level at 6 hides the reward.
        if (show_win_product && level_type=="story" && vars.campaign_level()>level_number_int) {
            show_win_product=false; //don't show win product for levels already beaten (show only at the first time the level is played)
        }
        if (show_win_product && helper.json_bool(level,"level_strip_loot")) {
            show_win_product=false; //don't show win products if level owner hides them
        }
        if (show_win_product) {
            seprator.SetActive(true);

            to_win_title.SetActive(true);
            // A new reward display is cloned into the container; reset_dialog removed the previous
            // one.
            GameObject value=Instantiate(product_value_prefab) as GameObject;
            value.transform.SetParent(product_value_container.transform,false);
            product_value=value.GetComponent<game_product_value>();
            product_value.display_level_rewards(win_product);
        }

        //pay to play product
        string cost_type="free";
        game_product cost_product=new game_product();
        cost_product.load_by_string(helper.json_string(level,"level_pay_product"));
        // A level without a valid pay product is free; a valid but inactive one locks the level.
        if (cost_product.is_valid()) {
            if (cost_product.is_active(true)) {
                cost_type=cost_product.cost_type;
            }
            else {
                stop=true;
            }
        }

        // A locked level offers only the close button.
        if (stop) {
            btn_close.SetActive(true);
            locked.SetActive(true);
            return;
        }

        //can start level
        btn_cancel.SetActive(true);
        btn_play.SetActive(true);
        // For currency costs, an amount of 0 or less falls back to PLAY with no icon; a cost type
        // not listed keeps the PLAY label from reset_dialog.
        switch (cost_type) {
            case "free":
                buy_text.text="PLAY";
                break;
            case "cash":
                if (cost_product.cost_amount>0) {
                    buy_text.text=cost_product.cost_amount.ToString();
                    buy_icon_cash.SetActive(true);
                }
                else {
                    buy_text.text="PLAY";
                }
                break;
            case "gold":
                if (cost_product.cost_amount>0) {
                    buy_text.text=cost_product.cost_amount.ToString();
                    buy_icon_gold.SetActive(true);
                }
                else
                    buy_text.text="PLAY";
                break;
            case "stars":
                if (cost_product.cost_amount>0) {
                    buy_text.text=cost_product.cost_amount.ToString();
                    buy_icon_stars.SetActive(true);
                }
                else
                    buy_text.text="PLAY";
                break;
            case "spins":
                if (cost_product.cost_amount>0) {
                    buy_text.text=cost_product.cost_amount.ToString();
                    buy_icon_spins.SetActive(true);
                }
                else
                    buy_text.text="PLAY";
                break;
            case "ad":
                buy_text.text="WATCH AD";
                break;
            case "iap":
                // The button shows the store price for the product's cost code.
                buy_text.text=app.iap.GetPriceFromCode(cost_product.cost_code);
                break;
        }
    }

    /** show win dialog **/
    public void show_win(string level_id,string level_type="story",string level_number="0") {
        // Uses the same lookup and header as show_start but skips gating and pricing; it offers
        // only continue and shows all three medals.
        JSONObject level=get_level(level_id);
        if (level==null) {
            app.ui.minierror.Show("ERROR");
            return;
        }
        last_level_id=level_id;
        last_level_type=level_type;
        last_level_number=level_number;
        wrapper.alpha=1;
        gameObject.SetActive(true);
        reset_dialog();

        level_no.text=level_number;
        level_no.gameObject.SetActive(level_type=="story");

        level_icon.SetActive(level_type!="story");

        level_title.text=helper.json_string(level,"name");
        level_description.text=helper.json_string(level,"description");

        //win product
        int level_number_int=0;
        int.TryParse(level_number,out level_number_int);
        game_product win_product=new game_product();
        win_product.load_by_string(helper.json_string(level,"level_win_product"));
        bool show_win_product=win_product.is_active(false);
        // The same first-win rule as in show_start decides whether the reward is listed.
        if (show_win_product && level_type=="story" && vars.campaign_level()>level_number_int) {
            show_win_product=false; //don't show win product for levels already beaten (show only at the first time the level is played)
        }
        if (show_win_product && helper.json_bool(level,"level_strip_loot")) {
            show_win_product=false; //don't show win products if level owner hides them
        }
        if (show_win_product) {
            seprator.SetActive(true);

            to_win_title.SetActive(true);
            GameObject value=Instantiate(product_value_prefab) as GameObject;
            value.transform.SetParent(product_value_container.transform,false);
            product_value=value.GetComponent<game_product_value>();
            product_value.display_level_rewards(win_product);
        }

        win_text.SetActive(true);
        btn_continue.SetActive(true);

        medal1.SetActive(true);
        medal2.SetActive(true);
        medal3.SetActive(true);
    }

    /** show lose dialog **/
    public void show_lose(string level_id,string level_type="story",string level_number="0") {
        JSONObject level=get_level(level_id);
        if (level==null) {
            app.ui.minierror.Show("ERROR");
            return;
        }
        last_level_id=level_id;
        last_level_type=level_type;
        last_level_number=level_number;
        wrapper.alpha=1;
        gameObject.SetActive(true);
        reset_dialog();

        level_no.text=level_number;
        level_no.gameObject.SetActive(level_type=="story");

        level_icon.SetActive(level_type!="story");

        level_title.text=helper.json_string(level,"name");
        level_description.text=helper.json_string(level,"description");

        lose_text.SetActive(true);
        // Retry and give up are offered only for story levels; other types get close2, which
        // returns to the main scene.
        btn_retry.SetActive(level_type=="story");
        btn_give_up.SetActive(level_type=="story");
        btn_close2.SetActive(level_type!="story");
    }

    /*** BUTTONS ***/

    //retry button
    public void button_retry() {
        // Only the three level fields are passed, so the battle fields are reset to their
        // defaults.
        show_start(last_level_id,last_level_type,last_level_number);
    }

    //give up button
    public void button_give_up() {
        app.ui.loader.Show();
        // Returns to the main scene behind the loading overlay, as continue and close2 do.
        SceneManager.LoadScene("scene_main");
    }

    //continue button
    public void button_continue() {
        app.ui.loader.Show();
        SceneManager.LoadScene("scene_main");
    }

    //play button
    public void button_play() {
        // The pay product is read again from the level row instead of reusing what show_start saw;
        // if it is no longer active, play stops with an error.
        JSONObject level=get_level(last_level_id);
        if (level==null) {
            app.ui.minierror.Show("ERROR");
            return;
        }

        string cost_type="free";
        product=new game_product();
        product.load_by_string(helper.json_string(level,"level_pay_product"));
        if (product.is_valid()) {
            if (product.is_active(true)) {
                cost_type=product.cost_type;
            }
            else {
                app.ui.minierror.Show("ERROR");
                return;
            }
        }

        // Free levels load after 0.1 s with no server call; every other type passes a local check
        // first and ends in a buy.level request.
        switch (cost_type) {
            case "free":
                StartCoroutine(load_level(0.1f));
                break;
            case "cash":
                buy_cash();
                break;
            case "gold":
                buy_gold();
                break;
            case "stars":
                buy_stars();
                break;
            case "spins":
                buy_spins();
                break;
            case "ad":
                buy_ad();
                break;
            case "iap":
                buy_iap();
                break;
            default:
                // Unknown cost types, which show_start left labelled PLAY, stop here with an
                // error.
                app.ui.minierror.Show("Invalid level");
                break;
        }
    }

    //cancel button
    public void button_cancel() {
        // In the main scene, cancelling only hides the dialog; elsewhere it loads the main scene.
        if(SceneManager.GetActiveScene().name=="scene_main") {
            Hide();
        }
        else {
            app.ui.loader.Show();
            SceneManager.LoadScene("scene_main");
        }
    }

    //close button
    public void button_close() {
        Hide();
    }

    // close2 button
    public void button_close2() {
        app.ui.loader.Show();
        SceneManager.LoadScene("scene_main");
    }

    /* buy - cash */
    private void buy_cash() {
        // Local check against vars.cash(-1) before asking the server; the server reply still
        // decides, and buy_server_result reports a refusal.
        if(vars.cash(-1)<product.cost_amount) {
            app.ui.minierror.Show("You need to more cash");
            return;
        }
        buy_server();
    }

    /* buy - gold */
    private void buy_gold() {
        if(vars.gold(-1)<product.cost_amount) {
            app.ui.minierror.Show("You need to more gold");
            return;
        }
        buy_server();
    }

    /* buy - stars */
    private void buy_stars() {
        if(vars.stars(-1)<product.cost_amount) {
            app.ui.minierror.Show("You need to more stars");
            return;
        }
        buy_server();
    }

    /* buy - spins */
    private void buy_spins() {
        if(vars.spins(-1)<product.cost_amount) {
            app.ui.minierror.Show("You need to more spins");
            return;
        }
        buy_server();
    }

    /* buy - ad */
    private void buy_ad() {
        // When app.ads is false, no video is requested.
        if(!app.ads) {
            app.ui.minierror.Show("SORRY, THIS SERVICE IS NOT AVAILABLE AT THE MOMENT");
            return;
        }
        // The rewarded video reports back through buy_ad_callback.
        app.ShowRewardedVideo(buy_ad_callback);
    }
    public void buy_ad_callback(bool success,string message) {
        if (!success) {
            app.ui.minierror.Show("Ooops! Something went wrong!");
            return;
        }
        app.ui.miniloader.Show("LOADING LEVEL..");
        Dictionary<string, string> data = new Dictionary<string, string>();
        data.Add("action", "buy.level");
        // The callback's message goes to the server in the ad field, along with the product and
        // level.
        data.Add("ad",message);
        data.Add("product_id",product.product_id.ToString());
        data.Add("level_id",last_level_id);
        app.call(data,buy_server_result);
    }

    /* buy - iap */
    private bool buy_iap() {
        // Payments must be enabled and the cost code known to app.iap before a purchase starts.
        if(!app.payments) {
            app.ui.minierror.Show("SORRY, THIS SERVICE IS NOT AVAILABLE AT THE MOMENT");
            return false;
        }
        if (!app.iap.isValidCode(product.cost_code)) {
            app.ui.minierror.Show("SORRY, THIS SERVICE IS NOT AVAILABLE AT THE MOMENT");
            return false;
        }
        app.iap.BuyProductID(product.cost_code,buy_iap_callback);
        return true;
    }
    //iap purchase result
    public void buy_iap_callback(bool success, Dictionary<string,string> data) {
        if (!success) {
            app.ui.minierror.Show("Ooops! Something went wrong!");
            return;
        }
        app.ui.miniloader.Show("LOADING LEVEL..");
        Dictionary<string, string> servdata = new Dictionary<string, string>();
        // The purchase data is copied first, so it must not already hold action, product_id or
        // level_id, because Dictionary.Add throws on a duplicate key.
        foreach(KeyValuePair<string,string> kvp in data) {
            servdata.Add(kvp.Key,kvp.Value);
        }
        servdata.Add("action", "buy.level");
        servdata.Add("product_id",product.product_id.ToString());
        servdata.Add("level_id",last_level_id);
        app.call(servdata,buy_server_result);
    }

    //callback from server
    private void buy_server_result(string str, System.Collections.Hashtable extra) {
        bool success = false;
        // A reply without a success field counts as failure.
        JSONObject json = JSONObject.Parse(str);
        if (json.ContainsKey("success")) {
            success = json.GetBoolean("success");
        }
        if (success) {
            // On success the level loads after 1 s, and load_level hides the loader.
            StartCoroutine(load_level(1.0f));
        }
        else {
            if (json.ContainsKey("ConnectionError") && json.GetBoolean("ConnectionError")) {
                app.ui.miniloader.ForceHide();
                app.ui.minierror.Show("CONNECTION ERROR");
            }
            else {
                app.ui.miniloader.ForceHide();
                // Ad and store purchases get a generic message; currency types name the currency,
                // as in "You've run out of gold".
                if (product.cost_type=="iap" || product.cost_type=="ad") {
                    app.ui.minierror.Show("Ooops! Something went wrong!");
                }
                else {
                    app.ui.minierror.Show("You've run out of "+product.cost_type);
                }
            }
        }
    }

    /* buy - callback server */
    private void buy_server() {
        // The loader stays up until the reply: load_level hides it on success, and each failure
        // branch force-hides it.
        app.ui.miniloader.Show("LOADING LEVEL..");
        Dictionary<string, string> data = new Dictionary<string, string>();
        data.Add("action", "buy.level");
        data.Add("product_id",product.product_id.ToString());
        data.Add("level_id",last_level_id);
        app.call(data,buy_server_result);
    }

    /* load level */
    private IEnumerator load_level(float delay) {
        yield return new WaitForSeconds(delay);
        app.ui.miniloader.Hide();
        // Every load uses the fields saved by the last show call, including the battle token and
        // opponent fields from show_start.
        app.LoadLevel(last_level_id,last_level_type,last_level_number,battle_token,battle_friend_type,battle_friend_val,battle_username,battle_userimage);
    }

    /** hide/show the dialog **/
    public void Hide() {
        // Alpha drops at once so the dialog vanishes; HideDelay deactivates it 0.1 s later.
        wrapper.alpha=0;
        // A coroutine can't be started on an inactive object, so an already hidden dialog stops
        // here.
        if (!gameObject.activeSelf) {
            return;
        }
        StartCoroutine(HideDelay());
    }
    private IEnumerator HideDelay() {
        yield return new WaitForSeconds(0.1f);
        this.gameObject.SetActive(false);
    }
}
