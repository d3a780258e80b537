/*
 * Shows the daily bonus panel. The products of the "dailybonus" bundle container appear as a row
 * of day cards, each marked received, claimable, available tomorrow, or locked according to
 * vars.days and vars.next_daily. Show rebuilds the cards in a coroutine and fades the panel in
 * only when they are all built. It then scrolls the row to the current day. button_claim sends a
 * "use.day" request; server_result grants the returned product and rebuilds the list. Hide drops
 * the alpha and deactivates the panel half a second later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Boomlagoon.JSON;
using UnityEngine;
using UnityEngine.UI;

public class game_daily_bouns : MonoBehaviour
{
    public CanvasGroup rend;

    Coroutine ShowHide;
    public Transform items_container;

    string container_code = "dailybonus";
    public GameObject item_template;

    List<game_daily_bouns_item> items = new List<game_daily_bouns_item>(); 
     
    /// <summary>
    /// The banner object is active only when the container has at least one item.
    /// </summary>
    public void StartBanners()
    {
        string container_code = "dailybonus";
        List<Hashtable> items = app.bundle.get_container_items(container_code);

        this.gameObject.SetActive(items.Count>0);
    }

    /// <summary>
    /// success stays false when the response has no "success" key. Only an active product is
    /// queued, consumed and shown, but the list is rebuilt after any successful response so the
    /// claimed day shows as received.
    /// </summary>
    void server_result(string str, Hashtable extra)
    {
        app.ui.miniloader.Hide();
        bool success = false;
        JSONObject json = JSONObject.Parse(str);
        if (json.ContainsKey("success"))
        {
            success = json.GetBoolean("success");
        }

        if (success)
        {
            string product_code = helper.json_string(json, "product_code");
            game_product product = new game_product();
            product.load_by_code(product_code);

            if (product.is_active())
            {
                vars.queue_push("get_product", "daily_bouns", null, product.product_id.ToString(), null, null, null, null);
                product.consume();
                app.ui.product_window.Show(product_code);
            }

            //update current list
            Show();
        }
        else
        {
            // The connection error message is shown only when the flag is present and true; other
            // failures just close the loader.
            if (json.ContainsKey("ConnectionError") && json.GetBoolean("ConnectionError"))
            {
                app.ui.miniloader.ForceHide();
                app.ui.minierror.Show("CONNECTION ERROR");
            }
            else
            {
                app.ui.miniloader.ForceHide();
            }
        }


    }
    public void button_claim()
    {
        app.ui.miniloader.Show("CONNECTING TO MAIN SERVER...");
        Dictionary<string, string> data = new Dictionary<string, string>();
        data.Add("action", "use.day");
        app.call(data, server_result);
    }
    public void banner_clicked()
    {
        app.LogEvent("Banner", "Placeholder", "DAILY BONUS", 1);
        Show();
    }
    /// <summary>
    /// The template is deactivated so only the clones appear as items. Earlier clones are
    /// destroyed, and inactive products are left out, so the day numbers count only active
    /// products.
    /// </summary>
    IEnumerator set_items ()
    {
        app.ui.miniloader.Show("LOADING DAILY BOUNS...");
        app.screenshot.use_cache = true;
        item_template.SetActive(false);
        foreach(game_daily_bouns_item item in this.items)
        {
            DestroyImmediate(item.gameObject);
        }
        this.items = new List<game_daily_bouns_item>();

        List<Hashtable> __products = app.bundle.get_container_items(container_code);
        List<game_product> products = new List<game_product>();
        foreach (Hashtable __product in __products)
        {
            game_product product = new game_product();
            product.load_by_code(__product["code"].ToString());
            if (product.is_active())
            {
                products.Add(product);
            }
        }

        // day is the number of days already received. A value past the product count restarts the
        // row at 0.
        int day = vars.days(-1);
        int next_daily = vars.next_daily();
        // One day in seconds, compared against next_daily. If next_daily is positive the next
        // claim is still ahead; if it is -100, then -100 + 86400 > 0 and today is claimable with
        // day kept; if it is -90000, the sum is -3600 and day resets to 0.
        int _day = 60 * 60 * 24;
        
        if (day >= products.Count)
            day = 0;

        string day_status = "";
        if (next_daily  > 0)
        {
            day_status = "tomorrow";
        }
        else if (next_daily + _day > 0)
        {
            day_status = "claim";
        }
        else
        {
            day_status = "claim";
            day = 0;
        }
        

        // no is 1-based. Example: day 2 with five products gives cards 1 and 2 "recived", card 3
        // the day status, and cards 4 and 5 "locked".
        int no = 0;
        foreach (game_product product in products)
        {
            string status = "";
            no++;
            if (no <= day)
            {
                status = "recived";
            }
            else if(no == (day+1))
            {
                //today open or claim...
                status = day_status;
            }else
            {
                status = "locked";
            }
       
            GameObject _item = Instantiate(item_template);
            _item.SetActive(true);
            _item.transform.SetParent(items_container, false);

            game_daily_bouns_item item = _item.GetComponent<game_daily_bouns_item>();
            item.set_product(product, status, no);

            this.items.Add(item);
            // Yields after each card so building the list is spread across frames.
            yield return 0;
        }

        StartCoroutine(scroll_to(day + 1));
        app.screenshot.use_cache = false;
        app.ui.miniloader.HideFast();
        rend.alpha = 1;

    }
    /// <summary>
    /// Waits one frame and forces a canvas update so the layout sizes are valid. It then shifts the
    /// container left by the template width times (no - 1); for example, width 200 and no 3 give x
    /// = -400.
    /// </summary>
    IEnumerator scroll_to (int no)
    {
        //move to active element...
        yield return 0;
        RectTransform item = item_template.GetComponent<RectTransform>();
        RectTransform container = items_container.GetComponent<RectTransform>();
        Canvas.ForceUpdateCanvases();
        float width = item.rect.width * (no - 1);
        Vector3 pos = container.anchoredPosition;
        pos.x = width * -1;
        container.anchoredPosition = pos;
    }

    /// <summary>
    /// Stops any pending hide so HideDelay cannot deactivate the panel after it has been shown
    /// again. Alpha stays 0 until set_items finishes.
    /// </summary>
    public void Show()
    {
        if (ShowHide != null)
        {
            StopCoroutine(ShowHide);
        }
        
        rend.alpha = 0;
        rend.gameObject.SetActive(true);
        StartCoroutine(set_items());
        

    }
    /// <summary>
    /// Does nothing if the panel is already inactive.
    /// </summary>
    public void Hide()
    {
        if (!rend.gameObject.activeSelf)
            return;

        if (ShowHide != null)
        {
            StopCoroutine(ShowHide);
        }
        ShowHide = StartCoroutine(HideDelay());
        
    }
    IEnumerator HideDelay()
    {
        rend.alpha = 0;
        yield return new WaitForSeconds(0.5f);
        rend.gameObject.SetActive(false);
        ShowHide = null;
    }

}
