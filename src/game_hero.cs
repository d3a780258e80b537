using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using Boomlagoon.JSON;

/// <summary>
/// The player's hero: a unit look ("model": prefab name, then its props, as in the levels) and the
/// entity stats that a level puts on its hero tile. Kept as JSON in vars.hero, changed by rewards and
/// synced with the server.
/// </summary>
public class game_hero : MonoBehaviour
{
    // lobby picture of the hero
    public RawImage hero_image;

    // used when the screenshot rig does not know the prefab
    const string default_model = "Soldier_HeadUnequipped_black_BodyUnequipped_blue_none_none";

    /// <summary>
    /// The look the player started with: a random look of the default prefab carrying the base
    /// weapon, made once and kept in vars.basemodel.
    /// </summary>
    public string GetBaseModel()
    {
        if (string.IsNullOrEmpty(vars.basemodel()))
        {
            unit_custom custom = get_custom(default_model);
            vars.basemodel(custom ? get_prefab(default_model) + "_" + custom.get_random_props(true) : default_model);
        }
        return vars.basemodel();
    }

    /// <summary>
    /// The starting hero. save stores it as the hero, dropping everything the hero had gained.
    /// </summary>
    public Hashtable GetDefaultHeroData(bool save)
    {
        Hashtable hero = new Hashtable();
        hero["model"] = GetBaseModel();
        hero["entity_health"] = 10;
        hero["entity_health_full"] = 10;
        hero["entity_move_range"] = 3;
        hero["entity_move_range_with_weapon"] = 2;
        hero["entity_weapon_type"] = "bullet";
        hero["entity_weapon_mode"] = "damage";
        hero["entity_weapon_range_min"] = 1;
        hero["entity_weapon_range_max"] = 3;
        hero["entity_weapon_force_min"] = 1;
        hero["entity_weapon_force_max"] = 2;
        hero["entity_weapon_explode_radius"] = 0;
        if (save)
        {
            store(hero);
        }
        return hero;
    }

    /// <summary>
    /// The stored hero with all it gained. base_hero gives the starting hero instead: a level puts it
    /// on hero tiles until the team's own hero is logged, so an opponent never wears this player's gains.
    /// </summary>
    public Hashtable GetHero(bool base_hero = false)
    {
        if (base_hero)
        {
            return GetDefaultHeroData(false);
        }
        string json = vars.hero();
        if (string.IsNullOrEmpty(json))
        {
            return GetDefaultHeroData(true);
        }
        return json_to_hash(json);
    }

    /// <summary>
    /// The hero with its stats and weapon, in a random look of the same unit (a computer opponent).
    /// </summary>
    public Hashtable GetHeroWithRandomSkin()
    {
        Hashtable hero = GetHero(false);
        string model = (string)hero["model"];
        unit_custom custom = get_custom(model);
        if (custom)
        {
            hero["model"] = get_prefab(model) + "_" + custom.get_random_props(true, get_weapon(model));
        }
        return hero;
    }

    /// <summary>
    /// Reads a hero written by helper.json_encode: strings stay strings, numbers come back as int.
    /// </summary>
    public Hashtable json_to_hash(string json)
    {
        Hashtable hash = new Hashtable();
        JSONObject obj = JSONObject.Parse(json);
        if (obj == null)
        {
            return hash;
        }
        foreach (KeyValuePair<string, JSONValue> item in obj)
        {
            switch (item.Value.Type)
            {
                case JSONValueType.Number: hash[item.Key] = (int)item.Value.Number; break;
                case JSONValueType.Boolean: hash[item.Key] = item.Value.Boolean; break;
                default: hash[item.Key] = item.Value.Str; break;
            }
        }
        return hash;
    }

    /// <summary>
    /// The local hero died in a level: it goes back to the starting hero, the event is queued and
    /// the server gets the new hero.
    /// </summary>
    public void killed(int level_id)
    {
        vars.queue_push("hero.killed", "", (string)GetHero(false)["model"], null, level_id.ToString());
        GetDefaultHeroData(true);
        update_server();
    }

    // rewards

    /// <summary>
    /// A new look; the hero keeps the weapon it carries.
    /// </summary>
    public void set_skin(string model)
    {
        Hashtable hero = GetHero(false);
        hero["model"] = app.screenshot.get_entity_skin(model, get_weapon((string)hero["model"]));
        store(hero);
    }

    public void set_weapon(string model, string type, string mode, int range_min, int range_max, int force_min, int force_max, int explode_radius)
    {
        Hashtable hero = GetHero(false);
        hero["model"] = app.screenshot.get_entity_skin((string)hero["model"], model);
        hero["entity_weapon_type"] = type;
        hero["entity_weapon_mode"] = mode;
        hero["entity_weapon_range_min"] = range_min;
        hero["entity_weapon_range_max"] = range_max;
        hero["entity_weapon_force_min"] = force_min;
        hero["entity_weapon_force_max"] = force_max;
        hero["entity_weapon_explode_radius"] = explode_radius;
        store(hero);
    }

    /// <summary>
    /// The new maximum health; the hero starts each level at full health.
    /// </summary>
    public void set_health(int health)
    {
        Hashtable hero = GetHero(false);
        hero["entity_health"] = health;
        hero["entity_health_full"] = health;
        store(hero);
    }

    // move range without a weapon
    public void set_move_speed(int range)
    {
        Hashtable hero = GetHero(false);
        hero["entity_move_range"] = range;
        store(hero);
    }

    // move range with a weapon
    public void set_attack_speed(int range)
    {
        Hashtable hero = GetHero(false);
        hero["entity_move_range_with_weapon"] = range;
        store(hero);
    }

    // server

    /// <summary>
    /// Applies the reply field userhero: its fields replace the stored ones.
    /// </summary>
    public void update_client(JSONObject userhero)
    {
        if (userhero == null)
        {
            return;
        }
        Hashtable hero = GetHero(false);
        foreach (DictionaryEntry item in json_to_hash(userhero.ToString()))
        {
            hero[item.Key] = item.Value;
        }
        store(hero);
    }

    /// <summary>
    /// Sends the stored hero; the server keeps it and answers with it as userhero.
    /// </summary>
    public void update_server()
    {
        Dictionary<string, string> post = new Dictionary<string, string>();
        post.Add("action", "hero.update");
        post.Add("hero", helper.json_encode(GetHero(false)));
        app.call(post);
    }

    /// <summary>
    /// Shows the hero in the lobby, posed with its weapon.
    /// </summary>
    public void update_model()
    {
        hero_image.texture = app.screenshot.entity_hero_texture((string)GetHero(false)["model"], 256);
    }

    void store(Hashtable hero)
    {
        vars.hero(helper.json_encode(hero));
        update_model();
    }

    // model parts

    string get_prefab(string model)
    {
        return model.Split('_')[0];
    }

    // the props class of the unit in the screenshot rig, which knows every prop value
    unit_custom get_custom(string model)
    {
        string prefab = get_prefab(model);
        foreach (game_entity entity in app.screenshot.entites)
        {
            if (entity.gameObject.name == prefab)
            {
                return entity.GetComponent<unit_custom>();
            }
        }
        return null;
    }

    // the weapon part of the model ("none" for a unit without one)
    string get_weapon(string model)
    {
        unit_custom custom = get_custom(model);
        if (!custom)
        {
            return "none";
        }
        string[] parts = model.Split('_');
        int i = System.Array.IndexOf(custom.get_keys(), "obj_weapon") + 1;
        return (i > 0 && i < parts.Length) ? parts[i] : "none";
    }
}
