/*
 * Customizes a soldier unit through string keys: head and body each take a mesh and a material,
 * the backpack only a mesh, and obj_weapon picks a weapon object. get_keys lists the keys,
 * get_vals returns the choices for one key, and set_prop applies a value through the base helpers.
 * A weapon choice also stores its game_weapon component and lets set_weapon swap the Animator
 * controller by name.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class unit_custom_soldier : unit_custom
{
    public Renderer[] mesh_head;
    public Renderer[] mesh_body;
    public Renderer[] mesh_backpack;

    public Material[] mat_head;
    public Material[] mat_body;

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
        return new string[]{
            "mesh_head","mat_head",
            "mesh_body","mat_body",
            "mesh_backpack",
            "obj_weapon"
        };
    }

    public override string[] get_vals(string key)
    {
        switch (key) {
            case "mesh_head": return get_mesh_vals(mesh_head);
            case "mesh_body": return get_mesh_vals(mesh_body);
            // Backpack and weapon pass true as the extra argument; head and body do not.
            case "mesh_backpack": return get_mesh_vals(mesh_backpack,true);

            case "mat_head": return get_mat_vals(mat_head);
            case "mat_body": return get_mat_vals(mat_body);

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
            case "mesh_backpack": set_mesh(mesh_backpack, val); break;

            // mat_head and mat_body act on the renderers that mesh_head and mesh_body hold; the
            // backpack has no material key.
            case "mat_head": set_mat(mesh_head, mat_head, val); break;
            case "mat_body": set_mat(mesh_body, mat_body, val); break;

            case "obj_weapon": {
                // Clearing weapon first means a value that yields no object leaves it null instead
                // of keeping the previous weapon.
                weapon = null;
                var o = set_obj(obj_weapon, val);

                if(o) weapon = o.GetComponent<game_weapon>();
                // The controller follows the raw value, so fal gives ani_Infantry and rpg gives
                // ani_RocketLauncher.
                set_weapon(val);
            } break;
        }
    }

    public void set_weapon(string name)
    {
        // Matching is exact and case-sensitive: Minigun maps to ani_Machinegun, while minigun or
        // any unlisted name falls to ani_Base.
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
            // These names share the default branch, so they give the same result as any unlisted
            // name.
            case "none":
            default:
                ani.runtimeAnimatorController = ani_Base;
                break;
        }
    }
}
