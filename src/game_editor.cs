/*
 * Editor scene for previewing units. The user picks a unit from a dropdown and edits its
 * appearance through a fixed pool of property rows, each holding a title and a dropdown.
 * Properties can also be randomized or reset, the unit can be rotated by dragging, and its weapon
 * action can be tested. Thumbnail screenshots, plus a skin screenshot for two unit names, can be
 * uploaded to the server. render_props copies the unit's state into the rows, and prop_change
 * copies the row values back into the unit. Key i always maps to props[i], so props needs at least
 * as many rows as any unit has keys.
 */
using Boomlagoon.JSON;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class game_editor : MonoBehaviour
{
    public float rotate_speed = 20;

    public Camera cam;
    public Transform units_container;
    public unit_custom[] units;
    public unit_custom[] units2;
        
    public GameObject loading;

    bool enable_prop_change = true;
    bool auto_rotate = false;

    unit_custom selected_unit;
    public Dropdown units_ddl ;

    public GameObject[] props;

    public Renderer stage1;
    public GameObject ui_button_save;
    /// <summary>
    /// Blocks a second save from starting until SaveImagesToServer clears it.
    /// </summary>
    bool onsave = false;

    /// <summary>
    /// Start and end of the current weapon use, used to time the animation while it plays.
    /// </summary>
    float button_weapon_start = 0;
    float button_weapon_end = 0;

    bool input_down = false;
    float input_x = 0;
    void Start()
    {
        app.ui.SetUI("clear");
		
        // The first unit is selected before the dropdown is filled.
        selected_unit = units[0];
        InitUnits();
        render_props();
    }
    public void button_random()
    {
        selected_unit.set_random();
        render_props();
    }
    public void button_reset()
    {
        reset_props(selected_unit);
        render_props();
        prop_change();
	}
	
    /// <summary>
    /// Returns at once while an upload is in progress.
    /// </summary>
    public void button_save()
    {
        if (this.onsave == true)
        {
            return;
        }
        this.onsave = true;



        StartCoroutine(SaveImagesToServer());       


       
    }

    public void button_select()
    {
        // Units are matched by GameObject name, so dropdown text and unit names must agree. If no
        // name matches, the previous unit is simply shown again.
        string active = units_ddl.options[units_ddl.value].text;
        if (active == selected_unit.gameObject.name)
            return;

        selected_unit.gameObject.SetActive(false);
        foreach (unit_custom unit in units)
        {
            if (unit.gameObject.name == active)
                selected_unit = unit;
        }
        selected_unit.gameObject.SetActive(true);
        render_props();
        prop_change();
	}

    /// <summary>
    /// render_props turns enable_prop_change off while it sets dropdown values, so calls made
    /// during that time do not write half-updated values into the unit.
    /// </summary>
    public void prop_change() {

        if (enable_prop_change == false)
        {
            return;
        }

        string[] keys = selected_unit.get_keys();

        for (int i = 0; i < keys.Length; i++)
        {


            Dropdown ddl = props[i].transform.GetComponentInChildren<Dropdown>();
            string key = keys[i];
            string val = ddl.options[ddl.value].text;
           
            selected_unit.set_prop(key, val);
        }
    }

    /// <summary>
    /// Wraps to the first option; with 3 options, value 2 becomes 0.
    /// </summary>
    public void button_next_prop(Dropdown ddl)
    {
        int i = ddl.value + 1;
        if (i >= ddl.options.Count)
            i = 0;
        ddl.value = i;
        ddl.Select();
        ddl.RefreshShownValue();
    }
    /// <summary>
    /// Pressing again while a weapon use is still running only logs the configured duration against
    /// the time actually elapsed. Otherwise the weapon is aimed at a point 2 units in front of the
    /// unit.
    /// </summary>
    public void button_weapon()
    {

        if (Time.timeSinceLevelLoad < button_weapon_end)
        {
            if (selected_unit.weapon)
            {
                float elapsed = Time.timeSinceLevelLoad - this.button_weapon_start;
                Debug.Log(selected_unit.weapon.name +" , org: " +selected_unit.get_seconds_of_weapon_use().ToString() + " , change to: " + elapsed.ToString() + "\n");
            }
            return;
        }

        Vector3 pos = selected_unit.transform.position + selected_unit.transform.forward * 2;
        selected_unit.action_weapon(pos);
        if(selected_unit.weapon)
        {
            float seconds = selected_unit.get_seconds_of_weapon_use();
            this.button_weapon_start = Time.timeSinceLevelLoad;
            this.button_weapon_end = button_weapon_start + seconds;
            StartCoroutine(button_weapon_done(seconds));
        }else
        {
            Debug.Log("no weapon...");
        }
    }
    IEnumerator button_weapon_done(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        
    }
	
    /// <summary>
    /// Hides every row, then shows one per key. The dropdown selects the unit's current value, or
    /// index 0 when no option matches.
    /// </summary>
    void render_props()
    {

        enable_prop_change = false;
        
        foreach(GameObject prop in props)
        {
            prop.SetActive(false);
        }

        string[] keys = selected_unit.get_keys();
        for(int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            props[i].SetActive(true);
            Transform prop = props[i].transform;

            //title
            prop.GetComponentInChildren<Text>().text = key;

            //prop values
            string[] vals = selected_unit.get_vals(key);
            List<string> opts = new List<string>();
            int val_index = 0;
            string val_selected = selected_unit.get_prop(key);
            for (int ii = 0; ii < vals.Length; ii++)
            {
                if(vals[ii] == val_selected)
                    val_index = ii;

                opts.Add(vals[ii]);
            }

            Dropdown ddl = prop.GetComponentInChildren<Dropdown>();
            ddl.ClearOptions();
            ddl.AddOptions(opts);
            ddl.value = val_index;
            ddl.Select();
            ddl.RefreshShownValue();

        }

        
        enable_prop_change = true;
    }
    
    /// <summary>
    /// Sets every key to its first listed value.
    /// </summary>
    void reset_props(unit_custom unit)
    {
        string[] keys = unit.get_keys();

        foreach (string key in keys)
        {
            string val = unit.get_vals(key)[0];
            unit.set_prop(key, val);
        }
    }
    
    /// <summary>
    /// Every unit is reset, but units also listed in units2 are added to the dropdown only with the
    /// "entites2" permission.
    /// </summary>
    void InitUnits()
    {
        List<string> units_all = new List<string>();
        foreach (unit_custom unit in units)
        {
            //set default to all props entites on start up...
            reset_props(unit);

            if(Array.IndexOf(units2, unit) != -1 )
            {
                if (app.permissions.Contains("entites2"))
                {
                    _add_entitys(unit);
                }
            }else
            {
                _add_entitys(unit);
            }
           
        }

        units_ddl.ClearOptions();
        units_ddl.AddOptions(units_all);
        void _add_entitys(unit_custom unit)
        {
            string name = unit.gameObject.name;
            units_all.Add(name);
        }
    }


    /// <summary>
    /// Without a drag, y_speed is rotate_speed only when auto_rotate is true.
    /// </summary>
    void Update()
    {

        float y_speed = rotate_speed;
        if (auto_rotate == false)
        {
            y_speed = 0;
        }


        if (Input.GetMouseButtonDown(0))
        {
            // Clicks that land on UI do not start a drag.
            if (UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
            {
                //ignore
            }else
            {
                input_down = true;
                input_x = Input.mousePosition.x;
            }
        }
        if (Input.GetMouseButtonUp(0))
        {
            input_down = false;
        }

        if (input_down && Input.GetMouseButton(0))
        {
            // Speed comes from the mouse movement in the last frame; 10 pixels with rotate_speed
            // 20 gives 1000 degrees per second, or about 16 degrees at a 0.016 second frame.
            y_speed = (this.input_x - Input.mousePosition.x ) * this.rotate_speed  * 5;
            input_x = Input.mousePosition.x;
        }
     



        this.units_container.Rotate(Vector3.up * Time.deltaTime * y_speed);
    }
    /// <summary>
    /// Reports a connection or server error; a successful response shows nothing.
    /// </summary>
    void SaveImagesToServerComplete(string str, Hashtable extra)
    {



        JSONObject json = JSONObject.Parse(str);

            if (json.ContainsKey("ConnectionError") && json.GetBoolean("ConnectionError") == true)
            {
            app.ui.minierror.Show("CONNECTION ERROR");
            return;
        }
        if (json.ContainsKey("error") && json.GetBoolean("error") == true)
        {
            app.ui.minierror.Show("Ooops! Something went wrong!");
            return;
        }

    }

   
    /// <summary>
    /// Waits one frame after showing the loading indicator before taking screenshots. The loading
    /// indicator and onsave are cleared 0.5 seconds after the request is sent, not when the
    /// response arrives.
    /// </summary>
    IEnumerator SaveImagesToServer()
    {
        this.loading.SetActive(true);
        yield return 0;

        Dictionary<string, string> data = new Dictionary<string, string>();
        data.Add("action", "admin.uploadEntityImage");

        WWWForm form = new WWWForm();

        // File names are the unit name plus its property string, so each appearance combination
        // gets its own file.
        string filename = this.selected_unit.gameObject.name + "_" + selected_unit.get_props_string();

        form.AddBinaryData("thumb",app.screenshot.entity_editor(filename, 256), filename + ".png", "text/plain");

        bool hero = false;
        if(selected_unit.gameObject.name == "Soldier")
        {
            hero = true;
        }
        else if (selected_unit.gameObject.name == "Militia")
        {
            hero = true;
        }
            
        if (hero)
        {
            // For the two hero units, the skin file name is built with obj_weapon set to "none",
            // and the previous weapon value is put back right after.
            string weapon_value = this.selected_unit.get_prop("obj_weapon");
            this.selected_unit.set_prop("obj_weapon","none");

            string filenameSkin = this.selected_unit.gameObject.name + "_" + selected_unit.get_props_string();


            this.selected_unit.set_prop("obj_weapon", weapon_value);
            form.AddBinaryData("skin", app.screenshot.entity_skin(filenameSkin, 256), filenameSkin + ".png", "text/plain");
        }
      

        app.call(data, SaveImagesToServerComplete, form);
        yield return new WaitForSeconds(0.5f);
            
        this.onsave = false;
        this.loading.SetActive(false);
    }


}
