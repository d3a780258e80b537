/*
 * Runs a prize wheel panel whose slices are the active products of the spinthewheel bundle
 * container. Show fades the panel in only after set_items has rebuilt the slices. button_spin
 * starts the Spin coroutine, which turns the wheel freely while onspin is true, and sends a
 * use.spins request at the same time. server_result passes the won product code to StopAtProduct,
 * which clears onspin and sets win_product_id. Spin then eases the wheel into that product's slice
 * and calls spin_completed, which hands out the product and shows the spin button again.
 */
using Boomlagoon.JSON;
using System.Collections;
using UnityEngine;

using System.Collections.Generic;
using UnityEngine.UI;

public class game_spin_the_wheel : MonoBehaviour
{

    /// <summary>
    /// Fades the whole panel; Hide treats an inactive GameObject as a closed panel.
    /// </summary>
    public CanvasGroup rend;

    Coroutine ShowHide;
    Coroutine Spinning;

    public Sprite[] slice_image;
    public GameObject slice_template;
    public Transform slice_container;

    #region normal balans

    string container_code = "spinthewheel";


    #endregion


   

    bool onspin;
    string win_product_id = "";
    List<game_spin_the_wheel_item> slices = new List<game_spin_the_wheel_item>();


    #region buy booster

    public Text spins_amount;
    public GameObject button_spin_object;
    /// <summary>
    /// The button stays hidden until spin_completed, so a second spin cannot start during one; the
    /// wheel starts turning before the server answers.
    /// </summary>
    public void button_spin()
    {
        if (vars.spins() < 1)
        {
            app.ui.minierror.Show("You need to more spins");
            return;
        }

        button_spin_object.SetActive(false);

        Spinning = StartCoroutine(Spin());


        Dictionary<string, string> fields = new Dictionary<string, string>();
     
        fields.Add("action", "use.spins");

        fields.Add("use_units", "1");


        app.call(fields, server_result);
    }

    /// <summary>
    /// success is false unless the response has a true success field. Every failure path calls
    /// Hide, which stops Spin when the panel is open.
    /// </summary>
    void server_result(string str, Hashtable extra)
    {
        app.ui.miniloader.Hide();
        bool success = false;
        JSONObject data = Boomlagoon.JSON.JSONObject.Parse(str);
        if (data.ContainsKey("success"))
        {
            success = data.GetBoolean("success");
        }
        if (success == true)
        {
            string product_code = helper.json_string(data, "product_code");
            game_product product = new game_product();
            product.load_by_code(product_code);
          
            if (product.is_active() == true)
            {
                StartCoroutine(StopAtProduct(product_code));

            }
            else
            {
                this.Hide();
                app.ui.miniloader.ForceHide();
                app.ui.minierror.Show("Ooops! Something went wrong!");
            }
        }
        else
        {
            if (data.ContainsKey("ConnectionError") && data.GetBoolean("ConnectionError") == true)
            {
                this.Hide();
                app.ui.miniloader.ForceHide();
                app.ui.minierror.Show("CONNECTION ERROR");
            }
            else
            {
                this.Hide();
                app.ui.miniloader.ForceHide();
                app.ui.minierror.Show("Ooops! Something went wrong!");
            }
        }

    }


    #endregion


    #region other

    /// <summary>
    /// Queues, consumes and shows the product only if the won code names an active product; in
    /// every case it resets the spin state and shows the button.
    /// </summary>
    void spin_completed()
    {
        if (string.IsNullOrEmpty(win_product_id) == false)
        {

            game_product product = new game_product();
            product.load_by_code(win_product_id);

            if (product.is_active())
            {
                vars.queue_push("get_product", "spin_the_wheel", null, product.product_id.ToString());

                product.consume();
                app.ui.product_window.Show(win_product_id);
            }
        }
        
        onspin = false;
        win_product_id = "";
        button_spin_object.SetActive(true);
    }
    IEnumerator set_items()
    {

        app.ui.miniloader.Show("LOADING PRIZES...");
        // The screenshot cache is on only while the slices are built.
        app.screenshot.use_cache = true;


        slice_template.SetActive(false);

        foreach (game_spin_the_wheel_item slice in slices)
        {
            DestroyImmediate(slice.gameObject);
           
        }

        slices = new List<game_spin_the_wheel_item>();


        onspin = false;
        win_product_id = "";

        List<Hashtable> container = app.bundle.get_container_items(container_code);
        List<game_product> products = new List<game_product>();
        foreach (Hashtable _item in container)
        {
            game_product product = new game_product();
            product.load_by_code(_item["code"].ToString());
            if (product.is_active() == true)
            {
                products.Add(product);
            }
        }


        // Each slice covers 1/total of the circle: with 6 products fill is 1/6, and slices start
        // at 0, 60, ... 300 degrees.
        int total = products.Count;
        slice_container.transform.localEulerAngles = Vector3.zero;
        
        float fill = 1f / total;


        int color_counter = -1;
        int no = -1;

    
        foreach (game_product product in products)
        {
            no++;
            color_counter++;
            // Backgrounds cycle through slice_image. The last slice sits next to the first, so it
            // skips index 0: with 4 images and 5 products the indices are 0, 1, 2, 3, 1. With one
            // image, the second wrap puts it back at 0.
            if (color_counter >= slice_image.Length) color_counter = 0;

            if (no == total -1 && color_counter == 0)
            {
                //  to avoid tow same at row
                color_counter++;
            }
            if (color_counter >= slice_image.Length) color_counter = 0;


            GameObject slice_object = Instantiate(slice_template);
            slice_object.SetActive(true);
            slice_object.transform.SetParent(slice_container, false);

            float angle = 360f * fill * no;

            game_spin_the_wheel_item slice = slice_object.GetComponent<game_spin_the_wheel_item>();
            slice.set_slice(product, slice_image[color_counter], fill, angle);

            slices.Add(slice);


            // Yields after each slice, so a long list is built over several frames.
            yield return 0;
           
        }


        // Sets the container to half a slice, 30 degrees for 6 slices; Spin resets it to 0 before
        // turning.
        slice_container.transform.localEulerAngles = new Vector3(0, 0, 360f * fill * 0.5f);

        app.screenshot.use_cache = false;
        app.ui.miniloader.HideFast();


        rend.alpha = 1;
    }


   

    #endregion


    #region CRAZY SHIT


    public void Show()
    {
        button_spin_object.SetActive(true);
        onspin = false;
        win_product_id = "";

        if (ShowHide != null) StopCoroutine(ShowHide);
        if (Spinning != null) StopCoroutine(Spinning);

        // Stays transparent until set_items sets alpha to 1 after the last slice.
        rend.alpha = 0;
        rend.gameObject.SetActive(true);


        StartCoroutine(set_items());

    }
    public void Hide()
    {
        if (rend.gameObject.activeSelf == false) return;
        if (ShowHide != null) StopCoroutine(ShowHide);
        if (Spinning != null) StopCoroutine(Spinning);
        ShowHide = StartCoroutine(HideDelay());
    }
    /// <summary>
    /// Alpha drops at once, and the GameObject is switched off half a second later.
    /// </summary>
    IEnumerator HideDelay()
    {
        
        rend.alpha = 0;

        yield return new WaitForSeconds(0.5f);

        rend.gameObject.SetActive(false);

        ShowHide = null;
    }

    #endregion

    /// <summary>
    /// Shows this component's own GameObject only while the container holds at least one active
    /// product.
    /// </summary>
    public void StartBanners()
    {
        int count = 0;
        List<Hashtable> container = app.bundle.get_container_items(container_code);
        foreach (Hashtable _item in container)
        {
            game_product product = new game_product();
            product.load_by_code(_item["code"].ToString());
            if (product.is_active() == true)
            {
                count++;
            }
        }

        gameObject.SetActive(count > 0);
    }

    public void banner_clicked()
    {



        app.LogEvent("Banner", "Placeholder", "SPIN THE WHEEL", 1);
        Show();
    }





    /// <summary>
    /// Waits one frame, then ends the free spin in Spin and gives it the product to stop at.
    /// </summary>
    IEnumerator StopAtProduct(string product_code)
    {
        yield return 0;
        onspin = false;
        win_product_id = product_code;
    }

    IEnumerator Spin()
    {
        onspin = true;


        yield return 0;


        // The speed is 250 degrees per second. z restarts at 0 and only decreases, and rot keeps
        // the unwrapped value (about -500 after two seconds), although localEulerAngles reads back
        // wrapped.
        float speed = 250;
        Vector3 rot = slice_container.transform.localEulerAngles;
        rot.z = 0;
        slice_container.transform.localEulerAngles = rot;
       

        while (onspin == true)
        {
            rot.z = rot.z - Time.deltaTime * speed;
            slice_container.transform.localEulerAngles = rot;

            yield return 0;
        }


        // With no product code it stops here without calling spin_completed, leaving the spin
        // button hidden.
        if(string.IsNullOrEmpty(win_product_id)) yield break;

        int order = 0;
        int slice_no = 0;

        // order is the 1-based position of the winning slice. It stays 0 if the product is not on
        // the wheel; slice_no is at least 1 whenever slices is not empty.
        foreach (game_spin_the_wheel_item slice in slices)
        {
            slice_no++;
            if (slice.product.product_code != win_product_id) continue;
            order = slice_no;
            break;
        }

       
        // A prize that is not on the wheel is granted where the wheel stopped.
        if (order < 1) { spin_completed(); yield break; }



        float fill = 1f / slices.Count;
        // With 6 slices and order 3, the slice spans 120 to 180 degrees, and the target falls
        // between 123 and 177, clear of the edges.
        float start_angle_in_segment = (360f * fill) * (order - 1);
        float end_angle_in_segment = (360f * fill) * order;
        float random_angle_in_segment = Mathf.Lerp(start_angle_in_segment, end_angle_in_segment, UnityEngine.Random.Range(0.05f, 0.95f));
        

        float started_angle = rot.z;

  
        // Drops to the next full turn below the start, then back by 360 minus the target, so the
        // result equals the target modulo 360. From -500 with target 150: -500 % 360 is -140, -500
        // - 220 is -720, and -720 - 210 gives -930, which is 150 minus three turns.
        // Random.Range(1, 5) then adds one to four extra turns.
        float final_angle = started_angle - (360f - Mathf.Abs(started_angle % 360f)) - (360f - random_angle_in_segment);
        final_angle -= UnityEngine.Random.Range(1, 5) * 360f;


        float extra = UnityEngine.Random.Range(0.0f, 0.25f);
        // Overshoots by up to a quarter slice: with 6 slices and extra 0.2, the wheel passes the
        // target by 12 degrees before settling back.
        float final_angle_extra = final_angle - (fill * extra) * 360f;
        
 


        while (true)
        {
               
            // scale is the share of the way from start to overshoot covered so far; speed falls
            // linearly with it but stays between 25 and 250 degrees per second.
            float scale = (rot.z - started_angle) / (final_angle_extra - started_angle);
            float inv_speed = Mathf.Clamp( speed * (1f - scale),speed*0.1f,speed*1f) ;


            rot.z = rot.z - Time.deltaTime * inv_speed;
            if (rot.z < final_angle_extra) {

                float start = Time.realtimeSinceStartup;
                // Swings back from the overshoot to the target over 20 times extra seconds of real
                // time, 4 seconds for extra 0.2; with extra 0 the loop is skipped.
                float end = start + (20f) * extra;
                while (Time.realtimeSinceStartup < end)
                {
                    scale = (Time.realtimeSinceStartup - start) / (end - start);
                    rot.z = Mathf.Lerp(final_angle_extra, final_angle, scale);
                    slice_container.transform.localEulerAngles = rot;

                    yield return 0;
                }
               
                break;
            }

           

            slice_container.transform.localEulerAngles = rot;

            yield return 0;

            
        }


        // Snaps to the exact target angle before the product is handed out.
        slice_container.transform.localEulerAngles = new Vector3(0, 0, final_angle );
        spin_completed();

    }

 
   
}
