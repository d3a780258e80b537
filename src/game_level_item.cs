/*
 * List row for one level: clicking it opens the shared level dialog's start view with this row's
 * id, type and number, and the dialog then applies its locks and pricing.
 */
using UnityEngine;

public class game_level_item : MonoBehaviour {
    public GameObject       selected;
    public GameObject       icon;
    public GameObject       no_container;
    public UnityEngine.UI.Text      no;
    public UnityEngine.UI.Text      title;
    public UnityEngine.UI.Text      description;
    public GameObject       button_play;
    public GameObject       button_done;
    public GameObject       locked;
    public string           level_id="";
    public string           level_type="";
    public string           level_number="";
    public void button_clicked() {
        app.ui.level_dialog.show_start(level_id,level_type,level_number);
    }
}
