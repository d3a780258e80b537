/*
 * Shows one day card of the daily bonus list. set_product fills it in. It spawns a product value
 * display, starts loading the product image asynchronously, labels the card "DAY n", and turns on
 * the status marker that matches the status string. Locked cards are dimmed and stop receiving
 * input. The ribbon is shown only when the product has ribbon text. button_image toggles the image
 * with a 0.4 second alpha fade.
 */
using System.Collections;
using Boomlagoon.JSON;
using UnityEngine;
using UnityEngine.UI;

 

public class game_daily_bouns_item : MonoBehaviour
{
    game_product product;
    public CanvasGroup wrapper;
    public CanvasGroup locked;
    
    public GameObject product_value_container;
    public GameObject product_value_prefab;
    

    public CanvasGroup product_image_container;
    public CanvasGroup product_image_object;
    public RawImage product_image;

    bool show_image = true;

    public CanvasGroup ribbon;
    public Text ribbon_text;
    public Text prodcut_name;

    public CanvasGroup mask_image;

    public GameObject GetItTomorrow;
    public GameObject RewardRecived;
    public GameObject ButtonClaim;



    bool have_image = false;
    
    void Start()
    {

    }
    /// <summary>
    /// Sets visibility and input handling together, so a hidden group neither shows nor catches
    /// clicks.
    /// </summary>
    void display(CanvasGroup el, bool show)
    {
        el.alpha = show ? 1 : 0;
        el.interactable = show ? true : false;
        el.blocksRaycasts = show ? true : false;
    }
    /// <summary>
    /// On a load error the image object stays hidden, leaving the container empty.
    /// </summary>
    void product_image_loaded(game_cache_file file)
    {
        if (file.error() == true)
        {
            return;
        }

        product_image.texture = file.texture();
        this.display(product_image_object, true);
    }
    /// <summary>
    /// Ignored when the product has no image. The running fade is stopped so the new one starts
    /// from the current alpha without a jump.
    /// </summary>
    public void button_image()
    {
        if (!have_image)
            return;

        this.show_image = !this.show_image;
        if (update_image_coroutine != null)
            StopCoroutine(update_image_coroutine);
        update_image_coroutine = StartCoroutine(update_image());
    }
    Coroutine update_image_coroutine;
    /// <summary>
    /// Fades over 0.4 seconds from the current alpha; fading from 1 to 0, the alpha is 0.75 after
    /// 0.1 seconds. The final display call also sets interactable and raycast blocking to match.
    /// </summary>
    IEnumerator update_image()
    {
        float time = 0.4f;
        float start = Time.timeSinceLevelLoad;
        float end = start + time;

        float from = product_image_container.alpha;
        float to = this.show_image == true ? 1 : 0;

        while (end > Time.timeSinceLevelLoad)
        {
            float v = Mathf.Clamp((Time.timeSinceLevelLoad-start) / ( end-start), 0, 1);
            product_image_container.alpha = Mathf.Lerp(from,to, v);

            yield return 0;
        }
        this.display(product_image_container, show_image);
    }
    /// <summary>
    /// Each call adds another value object to the container, so it is meant to be called once per
    /// card.
    /// </summary>
    public void set_product(game_product _product, string status, int day)
    {
        this.product = _product;

        //set items
        GameObject pr_value_o = GameObject.Instantiate(product_value_prefab);
        pr_value_o.transform.SetParent(product_value_container.transform, false);

        game_product_value pr_value = pr_value_o.GetComponent<game_product_value>();
        pr_value.display_shop(this.product);

        if (!string.IsNullOrEmpty(product.image))
        {
            // The image object stays hidden until product_image_loaded receives a texture.
            have_image = true;
            display(product_image_container, true);
            display(product_image_object, false);
            app.load(product.image, product_image_loaded);
        }else
        {
            display(product_image_container, false);
        }

        prodcut_name.text = "DAY " +day;
        GetItTomorrow.SetActive(false);
        RewardRecived.SetActive(false); 
        ButtonClaim.SetActive(false);

        display(locked, false);

        // Reset to full opacity first because only the locked case dims the mask.
        mask_image.alpha = 1;
        switch (status)
        {
            // Any unrecognized status is treated as locked.
            default:
            case "locked":
                display(locked, true);
                mask_image.alpha = 0.1f;

                wrapper.interactable = false;
                wrapper.blocksRaycasts = false;

                break;
            case "recived":
                RewardRecived.SetActive(true);

                break;
            case "tomorrow":
                GetItTomorrow.SetActive(true);
                break;
            case "claim":
                ButtonClaim.SetActive(true);
                break;
       
        }
        
        //ribbons
        if (string.IsNullOrEmpty(product.ribbon))
        {
            display(ribbon, false);
        }
        else
        {
            display(ribbon, true);
            ribbon_text.text = product.ribbon;
        }
        

        

    }
}
