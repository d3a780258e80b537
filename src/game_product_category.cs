/*
 * Tells the store to switch to category_code, passing 0, when the category button is clicked.
 */
using UnityEngine;
using UnityEngine.UI;


public class game_product_category : MonoBehaviour 
{
	public string category_code				= "";

	public Text category_name;
	public CanvasGroup category_active;

	public void button_clicked()
	{
		app.ui.store.set_category (category_code, 0);
	}
}
