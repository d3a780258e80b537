/*
 * Category button that asks the level manager to switch to its configured container and category
 * codes.
 */
using UnityEngine;

public class game_level_category : MonoBehaviour {
    public string           container_code="";
    public string           category_code="";
    public UnityEngine.UI.Text      category_name;
    public GameObject       category_active;
    public void button_clicked() {
        app.ui.level_manager.set_category(container_code,category_code,-1,null);
    }
}
