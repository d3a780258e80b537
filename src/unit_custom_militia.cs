/*
 * Customizes a militia unit through string keys: six body parts each take a mesh and a material,
 * and obj_weapon picks a weapon object. get_keys lists the keys, get_vals returns the choices for
 * one key, and set_prop applies a chosen value through the base helpers. Choosing a weapon also
 * stores its game_weapon component and swaps the Animator controller to the one set_weapon maps
 * its name to.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class unit_custom_militia : unit_custom
{
    public Renderer[] mesh_head;
    public Renderer[] mesh_body;
    public Renderer[] mesh_legs;
    public Renderer[] mesh_backpack;
    public Renderer[] mesh_equip;
    public Renderer[] mesh_scarf;

    public Material[] mat_head;
    public Material[] mat_body;
    public Material[] mat_legs;
    public Material[] mat_backpack;
    public Material[] mat_equip;
    public Material[] mat_scarf;

    public GameObject[] obj_weapon;

    public RuntimeAnimatorController ani_Base;
    public RuntimeAnimatorController ani_Handgun;
    public RuntimeAnimatorController ani_Heavy;
    public RuntimeAnimatorController ani_Infantry;
    public RuntimeAnimatorController ani_Knife;
    public RuntimeAnimatorController ani_Machinegun;
    public RuntimeAnimatorController ani_RocketLauncher;

    public override string[] get_keys()
    {
        // Each mesh key is paired with the material key that acts on the same renderer array.
        return new string[]{
            "mesh_head","mat_head",
            "mesh_body","mat_body",
            "mesh_legs","mat_legs",
            "mesh_backpack","mat_backpack",
            "mesh_equip","mat_equip",
            "mesh_scarf","mat_scarf",
            "obj_weapon"
        };
    }

    public override string[] get_vals(string key)
    {
        switch (key) {
            case "mesh_head": return get_mesh_vals(mesh_head);
            case "mesh_body": return get_mesh_vals(mesh_body);
            case "mesh_legs": return get_mesh_vals(mesh_legs);
            // Backpack, equip and scarf, like the weapon list, pass true as the extra argument;
            // head, body and legs do not.
            case "mesh_backpack": return get_mesh_vals(mesh_backpack,true);
            case "mesh_equip": return get_mesh_vals(mesh_equip,true);
            case "mesh_scarf": return get_mesh_vals(mesh_scarf,true);

            case "mat_head": return get_mat_vals(mat_head);
            case "mat_body": return get_mat_vals(mat_body);
            case "mat_legs": return get_mat_vals(mat_legs);
            case "mat_backpack": return get_mat_vals(mat_backpack);
            case "mat_equip": return get_mat_vals(mat_equip);
            case "mat_scarf": return get_mat_vals(mat_scarf);

            case "obj_weapon": return get_obj_vals(obj_weapon, true);
        }

        // Keys not handled above get an empty array, not null.
        return new string[]{};
    }

    public override void set_prop(string key, string val)
    {
        // The base set_prop sees every key before the part-specific handling below.
        base.set_prop (key, val);

        switch (key) {
            case "mesh_head": set_mesh(mesh_head, val); break;
            case "mesh_body": set_mesh(mesh_body, val); break;
            case "mesh_legs": set_mesh(mesh_legs, val); break;
            case "mesh_backpack": set_mesh(mesh_backpack, val); break;
            case "mesh_equip": set_mesh(mesh_equip, val); break;
            case "mesh_scarf": set_mesh(mesh_scarf, val); break;

            // Materials go to the renderers of the matching mesh key, so mat_head changes the
            // mesh_head renderers.
            case "mat_head": set_mat(mesh_head, mat_head, val); break;
            case "mat_body": set_mat(mesh_body, mat_body, val); break;
            case "mat_legs": set_mat(mesh_legs, mat_legs, val); break;
            case "mat_backpack": set_mat(mesh_backpack, mat_backpack, val); break;
            case "mat_equip": set_mat(mesh_equip, mat_equip, val); break;
            case "mat_scarf": set_mat(mesh_scarf, mat_scarf, val); break;

            case "obj_weapon": {
                // Clearing weapon first means a value that yields no object leaves it null instead
                // of keeping the previous weapon.
                weapon = null;
                var o = set_obj(obj_weapon, val);

                if(o) weapon = o.GetComponent<game_weapon>();
                // The same string then picks the animation controller, e.g. ak47 gives
                // ani_Infantry.
                set_weapon(val);
            } break;
        }
    }

    public void set_weapon(string name)
    {
        // Matching is exact and case-sensitive: Medigun maps to ani_Machinegun, while AK47 or any
        // unlisted name falls to ani_Base like none.
        switch (name) {
            case "rpg":
            case "RocketLauncher":
                ani.runtimeAnimatorController = ani_RocketLauncher;
                break;

            case "pkm":
            case "Minigun":
            case "Medigun":
            case "LightMachinegun":
                ani.runtimeAnimatorController = ani_Machinegun;
                break;

            case "Flamethrower":
            case "HeavyMachinegun":
                ani.runtimeAnimatorController = ani_Heavy;
                break;

            case "spas":
            case "mp5k":
            case "g36":
            case "fal":
            case "aksu":
            case "ak47":
            case "Welder":
            case "Submachinegun":
            case "SniperRifle":
            case "Shotgun":
            case "GrenadeLauncher":
            case "Crossbow":
            case "AssaultRifle1":
            case "AssaultRifle2":
                ani.runtimeAnimatorController = ani_Infantry;
                break;

            case "mac10":
            case "glock":
            case "deserteagle":
            case "Revolver":
            case "NeedleGun":
            case "Handgun":
                ani.runtimeAnimatorController = ani_Handgun;
                break;

            case "Wrench":
            case "knife1":
            case "knife2":
                ani.runtimeAnimatorController = ani_Knife;
                break;

            case "molotov":
            case "grenade":
            case "punch":
            // These names land in the same branch as default, so removing them would not change
            // the result.
            case "none":
            default:
                ani.runtimeAnimatorController = ani_Base;
                break;
        }
    }
}
