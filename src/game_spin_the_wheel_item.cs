/*
 * Draws one wheel slice: a background sprite filled to the slice's share of the circle and turned
 * to its angle, with the product shown as a loaded image or as a product value widget.
 */
using Boomlagoon.JSON;
using UnityEngine;
using UnityEngine.UI;

public class game_spin_the_wheel_item : MonoBehaviour
{


    public game_product product;
    public Image slice_back;
    public Transform wrapper;
    public CanvasGroup product_image_object;
    public RawImage product_image;
    public GameObject product_value_prefab;
    public GameObject product_value_container;



    public void set_slice(game_product _product, Sprite back, float fill, float angle)
    {
        product = _product;
       
      



        slice_back.sprite = back;
        slice_back.fillAmount = fill;
       
        // The slice turns by -angle, and wrapper turns a further half slice the same way.
        transform.localEulerAngles = new Vector3(0, 0, -angle);
        wrapper.localEulerAngles = new Vector3(0, 0, -360f * fill * 0.5f);

        // The image stays hidden until product_image_loaded succeeds; after a load error it is
        // never shown.
        if (string.IsNullOrEmpty(product.image) == false)
        {
            display(product_image_object, false);
            app.load(product.image, product_image_loaded);
        }
        else
        {
            display(product_image_object, false);
            GameObject product_value_object = Instantiate(product_value_prefab);
            product_value_object.transform.SetParent(product_value_container.transform, false);
            product_value_object.GetComponent<game_product_value>().display_wheel(product);
        }

    }
    void product_image_loaded(game_cache_file file)
    {
        if (file.error()) return;
        product_image.texture = file.texture();
        display(product_image_object, true);
    }
    void display(CanvasGroup el, bool show)
    {
        el.alpha = (show == true) ? 1 : 0;
        el.interactable = (show == true);
        el.blocksRaycasts = (show == true);
    }
}
