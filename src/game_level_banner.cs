/*
 * Builds a rotating carousel of challenge-level banners under this object and sends a click on it
 * to the level manager. StartBanners clears old clones and filters the cached "challenge"
 * container items by win limit, campaign level, image, date window and pay product. It then clones
 * the hidden template banner for each item that passes. Clones start at zero scale and one banner
 * is shown; with two or more, the banner_rotation coroutine swaps the visible one on a timer. The
 * banners list, the current index and current_level_id are shared by StartBanners, the coroutine
 * and banner_click, and banners can destroy themselves, leaving null entries that the coroutine
 * prunes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class game_level_banner: MonoBehaviour
{
    /// <summary>
    /// Template kept inactive; each shown banner is a clone of its GameObject, and the template
    /// itself never enters the banners list.
    /// </summary>
    public game_level_banner_item banner;
    /// <summary>
    /// Its targetGraphic is pointed at the visible banner's image, so the button's transition
    /// effects follow whichever banner is on screen.
    /// </summary>
    public Button button;
    private List<game_level_banner_item> banners = new List<game_level_banner_item>();
    /// <summary>
    /// Index into banners of the banner now at full scale; it can briefly be -1 in banner_rotation
    /// when the shown first banner has vanished.
    /// </summary>
    private int current = 0;
    /// <summary>
    /// Seconds between swaps. The first swap comes after 1.5 times this (5 s + 10 s), and later
    /// ones every 10.5 s counting the two 0.25 s animations.
    /// </summary>
    private float banner_duration = 10.0f;
    /// <summary>
    /// Level id that a click opens; empty when no banner is shown.
    /// </summary>
    private string current_level_id = "";

    //function to start the banners
    public void StartBanners() {
        //clear everyting first
        StopAllCoroutines();
        
        //destroy any banners we have
        foreach (game_level_banner_item banner in banners) {
            // DestroyImmediate removes the old clones now, not at the end of the frame, so they
            // never sit beside the new ones under this transform. One whose countdown ran out is
            // gone already.
            if (banner != null) DestroyImmediate(banner.gameObject);
        }
        // A fresh list drops every reference, including nulls left by self-destroyed banners.
        banners = new List<game_level_banner_item>();

        //hide the base banner
        banner.gameObject.SetActive(false);

        //loop through the cached levels
        string container_code = "challenge";
        // Only items from the "challenge" container become banners; each is a Hashtable, and
        // missing keys fall back to the defaults below.
        List<Hashtable> items = app.bundle.get_container_items(container_code);
        foreach (Hashtable item in items) {
            string id = item.ContainsKey("id") ? item["id"].ToString() : "";

            string games_limit = item.ContainsKey("games_limit") ? item["games_limit"].ToString() : "0";
            int games_limit_int = 0;
            int.TryParse(games_limit, out games_limit_int);
            // A limit of 0, or one that fails to parse, means no cap; for example, games_limit 3
            // with 3 recorded wins hides the banner.
            if (games_limit_int > 0 && games_limit_int <= vars.level_wins(id, false)) { //user already won this level as often as allowed
                continue;
            }

            string campaign_level = item.ContainsKey("campaign_level") ? item["campaign_level"].ToString() : "0";
            int campaign_level_int = 0;
            int.TryParse(campaign_level, out campaign_level_int);
            // A missing or unparsable campaign_level becomes 0; items needing a higher level than
            // the player's are skipped.
            if (campaign_level_int > vars.campaign_level()) {
                continue; //level not accessible yet
            }

            string image = item.ContainsKey("image") ? item["image"].ToString() : "";
            // A banner needs an image to show, so items without one are left out.
            if (string.IsNullOrEmpty(image)) {
                continue;
            }

            string startdate = item.ContainsKey("startdate") ? item["startdate"].ToString() : "";
            string enddate = item.ContainsKey("enddate") ? item["enddate"].ToString() : "";

            // An empty date leaves that side of the window open; only items whose start has passed
            // and whose end has not are kept.
            if (!string.IsNullOrEmpty(startdate) && vars.datetime(startdate) > vars.datetime()) { //level hasn't started yet
                continue;
            }
            if (!string.IsNullOrEmpty(enddate) && vars.datetime(enddate) < vars.datetime()) { //level already passed
                continue;
            }

            game_product product=new game_product();
            product.load_by_string(item.ContainsKey("level_pay_product") ? item["level_pay_product"].ToString() : "");
            // An item whose pay product is not valid is not gated here; a valid but inactive one
            // is hidden.
            if(product.is_valid() && !product.is_active(false)) {
                continue;
            }

            //create banner instance
            GameObject go = GameObject.Instantiate(banner.gameObject) as GameObject;
            // The template is inactive, so the clone is switched on before set_level, which can
            // start a coroutine on it.
            go.SetActive(true);
            // Passing false keeps the template's local layout under this transform.
            go.transform.SetParent(transform,false);
            game_level_banner_item b = go.GetComponent<game_level_banner_item>();
            b.set_level(image,enddate);
            b.level_id=id;
            // Every clone starts at zero scale; only the banner at current is grown to full size.
            b.transform.localScale=Vector3.zero;
            banners.Add(b);
        }

        //display those banners
        if (banners.Count < 1) {
            // With nothing to show, the whole carousel is hidden.
            gameObject.SetActive(false);
            current_level_id="";
        }
        else if (banners.Count == 1) {
            gameObject.SetActive(true);
            button.targetGraphic=banners[0].level_image;
            banners[0].transform.localScale=Vector3.one;
            current_level_id=banners[0].level_id;
        }
        else {
            gameObject.SetActive(true);
            // Random.Range with ints excludes the upper bound, so the start is any valid index.
            current=Random.Range(0,banners.Count);
            button.targetGraphic=banners[current].level_image;
            banners[current].transform.localScale=Vector3.one;
            current_level_id=banners[current].level_id;

            //start the rotation
            if (gameObject.activeSelf) {
                // Rotation runs only with two or more banners; a single banner stays put.
                StartCoroutine(banner_rotation());
            }
        }
    }

    void OnEnable() {
    }

    /// <summary>
    /// Each round waits, prunes destroyed banners, shrinks the shown one and grows the next. It
    /// ends only when no banners are left or when StartBanners stops it.
    /// </summary>
    IEnumerator banner_rotation() {
        // Half a duration before the loop's first full wait, so the first swap comes at 1.5 times
        // the duration.
        yield return new WaitForSeconds(banner_duration*0.5f);

        Vector3 from=Vector3.one;
        Vector3 to=Vector3.zero;
        float start=0;
        float end=0;
        float duration=0.25f;
        while ( true ) {
            //wait for some time
            yield return new WaitForSeconds(banner_duration);

            // A banner whose countdown ran out has destroyed itself: it leaves the rotation, which
            // goes on with the one after it.
            bool shown_gone = banners[current] == null;
            // GetRange copies the first current+1 entries, so the nulls counted there shift
            // current onto the same banner after pruning; for example, [A, null, C] with current 2
            // gives 1, still C. If the shown banner is gone, current lands on the one before it
            // (or -1), and the increment below picks the one after.
            current -= banners.GetRange(0, current + 1).RemoveAll(b => b == null);
            // GetRange returned a copy, so the list itself is pruned here.
            banners.RemoveAll(b => b == null);
            if (banners.Count < 1) {
                gameObject.SetActive(false);
                current_level_id="";
                yield break;
            }

            //scale down current banner
            from=Vector3.one;
            to=Vector3.zero;
            start=Time.realtimeSinceStartup;
            end=start+duration;
            // Real time keeps the 0.25 s animation at the same speed whatever Time.timeScale is; a
            // vanished banner has nothing to shrink.
            while (!shown_gone && Time.realtimeSinceStartup<end) {
                float v=Mathf.Clamp((Time.realtimeSinceStartup-start)/(end-start),0,1);
                banners[current].transform.localScale=Vector3.Slerp(from,to,v);
                yield return 0;
            }
            // Snap to exactly zero, since the last frame may stop short of v = 1.
            if (!shown_gone) banners[current].transform.localScale=Vector3.zero;

            //show next banner
            current++;
            if (current>=banners.Count) {
                current=0;
            }
            // The click target switches when the grow starts, while targetGraphic follows only
            // once the banner is fully shown.
            current_level_id = banners[current].level_id;
            from=Vector3.zero;
            to=Vector3.one;
            start=Time.realtimeSinceStartup;
            end=start+duration;
            while (Time.realtimeSinceStartup<end) {
                float v=Mathf.Clamp((Time.realtimeSinceStartup-start)/(end-start),0,1);
                banners[current].transform.localScale=Vector3.Slerp(from,to,v);
                yield return 0;
            }
            button.targetGraphic=banners[current].level_image;
            banners[current].transform.localScale=Vector3.one;
        }
    }

    /// <summary>
    /// Logs the click and opens the challenge category at whatever current_level_id holds now.
    /// </summary>
    public void banner_click() {
        app.LogEvent("Banner","Placeholder","CHALLENGE",1);
        app.ui.level_manager.set_category("challenge","",-1,current_level_id);
    }
}
