/*
 * Customizes a zombie unit's head, body and legs meshes through string keys and plays its attack.
 * action_weapon ignores the target position: it sends the Animator a random rand value and the
 * weapon trigger, then plays weapon_sound once through aud, skipping either step when its object
 * is unassigned. Weapon use and moving one tile each report half a second.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class unit_custom_zombie_tank : unit_custom
{
    public Renderer[] mesh_head;
    public Renderer[] mesh_body;
    public Renderer[] mesh_legs;

    public GameObject[] obj_weapon;

    public AudioClip weapon_sound;

    public override string[] get_keys()
    {
        return new string[]{
            "mesh_head",
            "mesh_body",
            "mesh_legs",
            "obj_weapon"
        };
    }

    public override string[] get_vals(string key)
    {
        switch (key) {
            case "mesh_head": return get_mesh_vals(mesh_head);
            case "mesh_body": return get_mesh_vals(mesh_body);
            case "mesh_legs": return get_mesh_vals(mesh_legs);

            case "obj_weapon": return get_obj_vals(obj_weapon, true);
        }

        // Keys not handled above get an empty array, not null.
        return new string[]{};
    }

    public override void set_prop(string key, string val)
    {
        base.set_prop (key, val);

        switch (key) {
            case "mesh_head": set_mesh(mesh_head, val); break;
            case "mesh_body": set_mesh(mesh_body, val); break;
            case "mesh_legs": set_mesh(mesh_legs, val); break;

            case "obj_weapon": {
                
            } break;
        }
    }

    public void set_weapon(string name)
    {
        
    }

    public override void action_weapon(Vector3 target)
    {
        if(ani)
        {
            // The float overload returns a new value from 0 to 1 inclusive on each attack, set
            // before the trigger so both are in place at the Animator's next update.
            ani.SetFloat("rand", UnityEngine.Random.Range(0,1f));
            ani.SetTrigger("weapon");
        }

        if(weapon_sound)
        {
            aud.volume = 0.9f;
            // Loop is turned off and the clip reassigned on every attack, so the sound plays once;
            // Play restarts it if it is still sounding.
            aud.loop = false;
            aud.clip = weapon_sound;
            aud.Play();
        }
    }

    public override float get_seconds_of_weapon_use()
    {
        return 0.5f;
    }

    public override float get_seconds_to_move_one_tile()
    {
        return 0.5f;
    }
}
