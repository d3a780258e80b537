/*
 * Runs one timed step of a scripted scene. Each instance holds one cmd_type, the entity, tile,
 * pickup and camera it acts on, and a time window from start to start + duration. The caller
 * passes the current time to update, which turns it into a progress fraction. update_first runs
 * once, the first time progress is above zero (or at once when skipped). update then applies
 * per-frame interpolation for move, look, elevate and entity_rescue. update_last runs once when
 * progress reaches 1, after which the command latches as completed. Start and end vectors and
 * FocusRangeZoomRequired are captured in update_first and reused by the later phases.
 */
using Boomlagoon.JSON;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
public class game_cmd
{
    /// <summary>
    /// Used by the fadeIn and fadeOut commands in place of duration, so those fades can outlast the
    /// command's own time window.
    /// </summary>
    public float fadeInDuration = 5;
    public float fadeOutDuration = 5;
    public game_camera cam;
    public game_entity entity;
    public game_tile to_tile;
    public game_pickup pickup;
    private Vector3 pos_start = Vector3.zero;
    private Vector3 pos_end = Vector3.zero;
    private Vector3 turn_start = Vector3.zero;
    private Vector3 turn_end = Vector3.zero;
    private Vector3 look_start = Vector3.zero;
    private Vector3 look_end = Vector3.zero;
    /// <summary>
    /// When false, consume commands still show the collected value but do not call product.consume.
    /// </summary>
    public bool consume_local_player = false;
    public cmd_type cmd = cmd_type.none;
    bool _completed = false;
    bool _init = false;
    /// <summary>
    /// Measured in the same clock as the t passed to update; the command is active from start until
    /// start + duration.
    /// </summary>
    public float start = 0;
    public float duration = 0;
    /// <summary>
    /// Last progress fraction, kept in 0..1 except when duration is zero and t equals start.
    /// </summary>
    float pre = 0;
    public bool local_player_hero = false;
    public GameObject product_value_object;
    /// <summary>
    /// Stored by the attack setup so update_last ends the camera range focus with the same zoom
    /// decision it started with.
    /// </summary>
    bool FocusRangeZoomRequired;
    Transform turn_transform;
    float turn_duration;
    Transform look_transform;
    float look_duration;
    public bool skip = false;
    public GameObject effect_object;
    /// <summary>
    /// Builds a debug line of start, end, percent done, command and target tile, for example "1.23
    /// / 3.23 / 50% / move / 3x4"; to_tile must be set because its coordinates are read directly.
    /// </summary>
    public string description()
    {
        return Math.Round(this.start, 2) + " / " + Math.Round(this.start + this.duration, 2) + " / " + Math.Round(this.pre * 100) + "% / " + this.cmd.ToString() + " / " + this.to_tile.tile_x + "x" + this.to_tile.tile_y;
    }
    /// <summary>
    /// Sets the flag that makes the next update treat progress as 1, so first setup and final state
    /// both happen in that single call.
    /// </summary>
    public void skip_now()
    {
        this.skip = true;
    }
    /// <summary>
    /// One-time setup for the command, guarded by _init so repeated update calls do not restart
    /// animations or reassign tiles.
    /// </summary>
    void update_first()
    {
        if (this._init == true)
        {
            return;
        }
        this._init = true;
        if(skip == true)
        {
            skip_now();
        }
        switch (this.cmd)
        {
            case cmd_type.none:
                break;
            // Starts the rescue action and detaches the entity from the board by clearing both the
            // entity's tile and the target tile's occupant; update then drives action_elevate with
            // the progress.
            case cmd_type.entity_rescue:
                  entity.action_rescue();
                if(entity.tile)
                {
                   entity.tile = null;
                }
                if (to_tile.tile_entity)
                {
                    to_tile.tile_entity = null;
                }

                break;
            case cmd_type.tile_rescue:
             
                //display rescue tile
                to_tile.rescue_object.GetComponent<FadeObjectInOut>().FadeOut(this.duration, 0, to_tile.rescue_object.transform);
                break;
            // Only an active product is shown. display_collected's return value replaces duration,
            // so the command lasts as long as the value display; progress for the current call was
            // already computed with the old duration.
            case cmd_type.entity_consume:
                if(entity!=null && entity.entity_value_product!=null)
                {
                    game_product product = new game_product();
                    product.load_by_json(entity.entity_value_product);
                    if (!product.is_active())
                    {
                         
                    }
                    else
                    {
                        // Only the local player's command spends the product; other players'
                        // commands just show it.
                        if (consume_local_player)
                            product.consume();

                        product_value_object.SetActive(true);
                        product_value_object.transform.position = to_tile.transform.position;
                        game_product_value product_value = product_value_object.GetComponent<game_product_value>();
                        this.duration = product_value.display_collected(product);
                    }
                    
                }
                else
                {

                }
                break;
            // Same flow as entity_consume, but the product JSON comes from the pickup instead of
            // the entity.
            case cmd_type.pickup_consume:
                if (pickup != null && pickup.pickup_value_product != null)
                {
                    game_product product = new game_product();
                    product.load_by_json(pickup.pickup_value_product);
                    if (!product.is_active())
                    {
                    }
                    else
                    {
                        if (consume_local_player)
                            product.consume();

                        product_value_object.SetActive(true);
                        product_value_object.transform.position = to_tile.transform.position;
                        game_product_value product_value = product_value_object.GetComponent<game_product_value>();
                        this.duration = product_value.display_collected(product);
                    }
                }
                else
                {

                }
                break;
            case cmd_type.effect:
                effect_object.SetActive(true);
                break;
            case cmd_type.elevate:
                break;
            case cmd_type.focus:
                cam.Focus(to_tile.transform.position, duration);
                break;
            case cmd_type.speak:
                // Speech is skipped entirely for skipped commands, because the speaking would
                // otherwise run on after the command completes instantly.
                if (skip == false)
                {
                    entity.speak(this.duration);
                }
              
                break;
            // Captures the start and end positions for interpolation and moves tile occupancy. The
            // old tile is cleared, then the target tile and entity are linked to each other.
            case cmd_type.move:
                this.pos_start = entity.transform.localPosition;
                this.pos_end = to_tile.transform.localPosition;
                if (entity.tile)
                {
                    entity.tile.tile_entity = null;
                }
                this.to_tile.tile_entity = entity;
                entity.tile = to_tile;
                
                // A dead or rescued entity is moved without occupying any tile, so the links just
                // made are removed again.
                if (entity.alive == false || entity.rescued == true)
                {
                    if (entity.tile)
                    {
                        entity.tile.tile_entity = null;
                    }

                    this.to_tile.tile_entity = null;
                    entity.tile = null;
                }



                entity.custom.action_run(true);
                cam.Focus(to_tile.transform.position, this.duration);
                this.turn_transform = entity.custom.get_turn_transform();
                this.turn_start = this.turn_transform.forward;
                // Turn and look targets are the flat direction of travel; y is zeroed so the model
                // does not tilt on height changes. Both use get_seconds_to_turn as their duration.
                this.turn_end = pos_end - pos_start;
                this.turn_end.y = 0;
                turn_duration = entity.custom.get_seconds_to_turn();

                this.look_transform = entity.custom.get_look_transform();
                this.look_start = this.look_transform.forward;
                this.look_end = pos_end - pos_start;
                this.look_end.y = 0;
                look_duration = entity.custom.get_seconds_to_turn();
                break;
            case cmd_type.attack:
                // Asks the camera whether framing both attacker and target needs a zoom, and keeps
                // the answer for FocusRangeEnd in update_last.
                entity.action_weapon(to_tile.transform.position);
                
                FocusRangeZoomRequired = cam.FocusRangeZoomRequired(entity.transform.position, to_tile.transform.position);
                cam.FocusRangeStart(entity.transform.position, to_tile.transform.position, FocusRangeZoomRequired);


                break;
            case cmd_type.hit:
                entity.action_hit();
                break;
            case cmd_type.heal:
                entity.action_heal();
                break;
            case cmd_type.hud:
                entity.update_hud_health();
                break;
            case cmd_type.look:
                this.look_transform = entity.custom.get_look_transform();
                this.look_start = this.look_transform.forward;
                // Flattened direction from the entity to the tile; if the entity stands on that
                // tile this is zero and both later phases leave the rotation unchanged.
                this.look_end = to_tile.transform.localPosition - entity.transform.localPosition;
                this.look_end.y = 0;
                break;
            case cmd_type.die:
                entity.action_kill();
                break;
            case cmd_type.fadeOut:
                entity.action_fadeOut(fadeOutDuration);
                break;
            case cmd_type.fadeIn:
                entity.action_fadeIn(fadeInDuration);
                break;
            case cmd_type.delay:
                break;
        }
    }
    /// <summary>
    /// Final-state snap, run once from update in the same call that sets _completed.
    /// </summary>
    void update_last()
    {
        if (this._completed == true)
        {
            return;
        }
        switch (this.cmd)
        {
            case cmd_type.none:
                break;
            case cmd_type.entity_rescue:
                break;
            case cmd_type.tile_rescue:
                break;
            case cmd_type.effect:
                break;
            case cmd_type.elevate:
                pickup.Elevate(-1);
                break;
            case cmd_type.focus:
                break;
            case cmd_type.speak:
                break;
            case cmd_type.move:
                // Forces the exact end position and rotations, since the per-frame lerps may stop
                // short of them on the last frame. It also stops the run animation and takes any
                // pickup on the way.
                this.entity.transform.localPosition = this.pos_end;
                entity.custom.action_run(false);
                turn_transform.rotation = Quaternion.LookRotation(this.turn_end);
                look_transform.rotation = Quaternion.LookRotation(this.look_end);
                
                if (pickup)
                {
                    pickup.Take();
                }
                
                break;
            case cmd_type.attack:
                    cam.FocusRangeEnd(to_tile.transform.position, FocusRangeZoomRequired);
                break;
            case cmd_type.look:
                if (look_end != Vector3.zero)
                {
                    this.look_transform.rotation = Quaternion.LookRotation(this.look_end);
                }
                break;
            case cmd_type.die:
                if (local_player_hero)
                    app.ui.minierror.Show("YOUR HERO WAS KILLED IN BATTLE");
                break;
        }
    }


    /// <summary>
    /// Returns true once the command is finished. Example: start 2, duration 4, t 3 gives pre 0.25;
    /// t 6 or later clamps pre to 1, runs update_last and completes. If t is at or before start,
    /// nothing runs, not even update_first. With duration 0 any t after start divides to positive
    /// infinity, which clamps to 1, so the command completes on its first call.
    /// </summary>
    public bool update(float t)
    {
        if (this._completed == true)
        {
            return true;
        }

        if (skip == true)
        {
            pre = 1;
        }
        else
        {
             pre = (t - this.start) / this.duration;
            if (pre <= 0)
            {
                return false;
            }
            if (pre >= 1)
            {
                pre = 1;
            }

        }
        

        // Runs after the early return, so setup happens only once the command's window has
        // actually begun.
        update_first();

        switch (this.cmd)
        {
            case cmd_type.none:
                // none finishes immediately without calling update_last.
                this._completed = true;
                return true;
            case cmd_type.entity_rescue:
                this.entity.action_elevate(pre);
                break;
            case cmd_type.elevate:
                this.pickup.Elevate(pre);
                break;
            case cmd_type.move:
                // Position follows the command's progress, while turning and looking use their own
                // durations. Example: duration 1, turn time 0.25; at start + 0.5 the entity is
                // halfway along but already fully turned.
                this.entity.transform.localPosition = Vector3.Lerp(this.pos_start, this.pos_end, pre );
                float turn_fraction = Mathf.Clamp((t - this.start) / turn_duration, 0, 1);
                turn_transform.rotation = Quaternion.Lerp(Quaternion.LookRotation(this.turn_start), Quaternion.LookRotation(this.turn_end), turn_fraction);

                float look_fraction = Mathf.Clamp((t - this.start) / look_duration, 0, 1);
                look_transform.rotation = Quaternion.Lerp(Quaternion.LookRotation(this.look_start), Quaternion.LookRotation(this.look_end), look_fraction);


                break;
            case cmd_type.look:
                if (look_end != Vector3.zero)
                {
                    this.look_transform.rotation = Quaternion.Lerp(Quaternion.LookRotation(this.look_start), Quaternion.LookRotation(this.look_end), pre);
                }
                
                break;
            case cmd_type.tile_rescue:
                break;

        }

        if (pre >= 1)
        {
            update_last();
            this._completed = true;
            return true;
        }
        return false;
    }
    public bool completed()
    {
        return this._completed;
    }

    /// <summary>
    /// hit, heal, hud, die, fadeIn and fadeOut act only in update_first; delay acts in no phase, so
    /// it only fills its time window.
    /// </summary>
    public enum cmd_type
    {
        none,

        move,
        attack,
        hit,
        heal,
        hud,
        look,
        die,
        fadeOut,
        fadeIn,
        speak,
        focus,
        elevate,
        effect,
        delay,
        pickup_consume,
        entity_consume,
        entity_rescue,
        tile_rescue
    }
}
