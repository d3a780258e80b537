/*
 * Holds one unit's stats and flags, forwards most actions to a unit_custom component, and passes
 * health and speech display to a game_entity_hud. Setup is lazy: init runs from Start or from
 * SetProps, whichever comes first, and caches the unit_custom. heal and damage change only
 * entity_health and, for damage, alive. The bar is redrawn only when update_hud_health is called,
 * which animates it through the hud.
 */
using UnityEngine;

using Boomlagoon.JSON;

public class game_entity : MonoBehaviour {
  public string title = "";
  public string prefab_name = "";
  public int map_id;

  [HideInInspector]
  public bool alive = true;

  [HideInInspector]
  public bool hero;
  [HideInInspector]
  public unit_custom custom;
  [HideInInspector]
  public game_tile tile;
  [HideInInspector]
  public game_tile prev_tile;
  [HideInInspector]
  public game_entity prev_target;
  [HideInInspector]
  public bool can_move;
  [HideInInspector]
  public bool has_weapon;
  [HideInInspector]
  public bool can_damage;
  [HideInInspector]
  public bool can_heal;
  [HideInInspector]
  public bool rescued;

  public float fov = 25;
  public safe_int brain = 100;
  public safe_int entity_health = 1;
  public safe_int entity_health_full = 1;
  public safe_int entity_move_range = 0;
  public safe_int entity_move_range_with_weapon = 0;
  public safe_string entity_weapon_type = "none";
  public safe_string entity_weapon_mode = "damage";
  public safe_int entity_weapon_range_min = 0;
  public safe_int entity_weapon_range_max = 0;
  public safe_int entity_weapon_force_min = 0;
  public safe_int entity_weapon_force_max = 0;
  public safe_int entity_weapon_explode_radius = 0;
  public safe_string entity_behavior_type = "none";
  public safe_int entity_behavior_x = 0;
  public safe_int entity_behavior_y = 0;
  public safe_int entity_behavior_radius = 0;

  [HideInInspector]
  public int team;
  public bool selected;
  public game_player player;
  public bool turn_used_this_round;
  public int entity_id;
  public JSONObject entity_value_product;
  public bool entity_behavior_active = false;
  public game_tile entity_behavior_tile;
  public game_entity entity_behavior_entity;
  public game_pickup entity_behavior_pickup;
  public game_entity_hud hud;
  public AnimationCurve elevate_curve;

  float elevate_height = 20;
  float base_y;
  [HideInInspector]
  public int instance_id;
  bool _init;

  // ------------------------------------------------------
  // Unity events functions
  // ------------------------------------------------------

  void Awake () {
    // Caches the engine's per-object instance id once, in Awake, before Start.
    instance_id = gameObject.GetInstanceID ();
  }

  void Start () { 
    // init is a no-op if SetProps already ran it; this redraw uses animated false, so the fill
    // snaps and the bar starts hidden.
    init ();
    hud.set_health (entity_health, entity_health_full, selected, false);
  }

  // ------------------------------------------------------
  // Main funcitons
  // ------------------------------------------------------

  void init () {
    // The guard lets init be called twice, since SetProps can run before Start.
    if (_init) { return; }
    _init = true;

    // Every action_ method and SetProps use custom, so they depend on init having run first.
    custom = GetComponent<unit_custom> ();
    // A negative duration makes the hud hide the speech bubble at once.
    hud.speak (-1);
    hud.set_health (entity_health, entity_health_full, selected, false);
  }

  public void SetProps (string props) {
    // Calls init first because props may arrive before Start has cached custom.
    init ();
    custom.set_props_string (props);
  }

  public void select (bool state) {
    selected = state;
    hud.show_health (selected, true);
  }

  public void action_weapon (Vector3 target) {
    // A dead entity fires no weapon; the other actions do not check alive.
    if (!alive) { return; }
    custom.action_weapon (target);
  }

  public void action_pose () {
    custom.action_pose ();
  }

  public void action_hit () {
    custom.action_hit ();
  }
  public void action_heal () {
    custom.action_heal ();
  }

  public void action_kill () {
    // The shadow component is optional and is turned off only when present.
    var shadow = GetComponent<LostPolygon.SwiftShadows.SwiftShadow> ();
    if (shadow) {
      shadow.enabled = false;
    }

    custom.action_kill ();
  }

  public void action_rescue () {
    custom.action_heal ();
    // base_y is set only here, so action_elevate measures from the height at rescue; before any
    // rescue it measures from 0.
    base_y = transform.localPosition.y;
  }

  public void action_elevate (float pre) {
    Vector3 v = transform.localPosition;
    // If the curve gives 0.5 at pre, y becomes base_y plus 10, half of elevate_height.
    v.y = base_y + elevate_curve.Evaluate (pre) * elevate_height;
    transform.localPosition = v;
  }

  public void action_fadeOut (float duration) {
    custom.action_fade_out (duration);
  }

  public void action_fadeIn (float duration) {
    custom.action_fade_in (duration);
  }

  public void action_hide () {
    custom.action_hide ();
  }

  public float prepare_speak (string str) {
    return hud.prepare_speak (str);
  }
  public void speak (float duration) {
    hud.speak (duration);
  }

  public void update_hud_health () {
    hud.set_health (entity_health, entity_health_full, selected, true);
  }

  public void heal (int points) {
    // An entity at zero health stays at zero, because heal never revives it or touches alive.
    if (!alive) { return; }
    if (entity_health < 1) { return; }

    if (entity_health >= entity_health_full) {
      return;
    }
    
    // Capped at full: health 2, full 5, heal 10 gives newval 12, capped to 5, delta 3, and health
    // ends at 5.
    int newval = entity_health + points;
    if (newval > entity_health_full) {
      newval = entity_health_full;
    }
    int delta = newval - entity_health;

    entity_health = entity_health + delta;
  }

  public void damage (int points) {
    if (!alive) { return; }
    if (entity_health < 1) { return; }

    // A zero or negative points value leaves newval at or above current health, so it returns
    // early and damage never heals.
    int newval = entity_health - points;
    if (newval >= entity_health) {
      return;
    }
    // Overkill stops at zero: health 3, damage 5 gives newval -2, clamped to 0, delta 3, health 0,
    // and alive turns false.
    if (newval < 0) {
      newval = 0;
    }

    int delta = entity_health - newval;

    entity_health = entity_health - delta;

    if (entity_health <= 0) {
      alive = false;
    }
  }

  public void PrepareForScreenShoot (bool state) {
    if (state) {
      hud.gameObject.SetActive (false);
    } else {
      hud.gameObject.SetActive (true);
    }
  }
}
