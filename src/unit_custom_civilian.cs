/*
 * Lets a civilian unit pick its body object through the body key, then points the inherited ani at
 * that body's Animator, or at null when set_obj returns no object.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class unit_custom_civilian : unit_custom
{
    public GameObject[] body;

    public override string[] get_keys()
    {
        return new string[]{
            "body"
        };
    }

    public override string[] get_vals(string key)
    {
        switch (key) {
            case "body": return get_obj_vals(body);
        }

        return new string[]{};
    }

    public override void set_prop(string key, string val)
    {
        base.set_prop (key, val);

        switch (key) {
            case "body": {
                var o = set_obj(body, val);
                ani = o ? o.GetComponent<Animator>() : null;
            } break;
        }
    }
}
