/*
 * Holds a unit's look as named options, each key with its own list of allowed string values, and
 * plays the unit's animations and sounds. Subclasses supply the keys and values through get_keys
 * and get_vals. The methods here build on those lists to pick random values, count combinations,
 * and turn the current props into an underscore-joined string and back. The protected helpers list
 * renderer, object and material names as option values and switch the matching one on. The action
 * methods drive the Animator and one shared AudioSource.
 */
using UnityEngine;
using System.Collections.Generic;

public class unit_custom : MonoBehaviour
{
    [HideInInspector]
    private Dictionary<string, string> props;
    private bool _init;

    public Animator ani;
    public AudioSource aud;

    public AudioClip run_steps_sound;
    public AudioClip hit_sound;
    public AudioClip die_sound;
    public AudioClip heal_sound;

    public game_weapon weapon;

    /// <summary>
    /// Runs only once per instance. It replaces aud with this GameObject's AudioSource, so an
    /// inspector value for aud lasts only until the first call. It also seeds rand_idle with a
    /// value in [0, 1].
    /// </summary>
    void init()
    {
        if (_init) return;
        _init = true;

        props = new Dictionary<string, string>();
        aud = GetComponent<AudioSource>();

        if (ani)
        {
            ani.SetFloat("rand_idle", Random.Range(0f, 1f));
        }

    }
    /// <summary>
    /// Builds a string in the same key order and format as get_props_string, without changing
    /// props, so the result can be passed to set_props_string. Every key needs at least one value.
    /// With base_weapon set, the obj_weapon key takes base_wepon_value instead of a random pick.
    /// </summary>
    public virtual string get_random_props(bool base_weapon, string base_wepon_value = "Handgun")
    {
        List<string> all = new List<string>();

        foreach (string key in get_keys())
        {
            string[] vals = get_vals(key);
            string val = vals[Random.Range(0, vals.Length)];

            if (base_weapon && key == "obj_weapon") val = base_wepon_value;

            all.Add(val);
        }

        return string.Join("_", all.ToArray());
    }
    /// <summary>
    /// Picks a random value for each key and stores it straight into props.
    /// </summary>
    public virtual void set_random()
    {
        init();

        foreach (string key in get_keys())
        {
            string[] vals = get_vals(key);
            string val = vals[Random.Range(0, vals.Length)];

            set_prop(key, val);
        }
    }

    /// <summary>
    /// Multiplies the value counts of all keys, with the first key seeding the product. Counts of
    /// 3, 4 and 2 give 3, then 12, then 24. With no keys, as in this base class, the result is 0.
    /// </summary>
    public virtual int total_comobs()
    {
        init();

        int total = 0;

        foreach (string key in get_keys())
        {
            string[] vals = get_vals(key);

            if (total == 0)
            {
                total = vals.Length;
            }
            else
            {
                total *= vals.Length;
            }
        }

        return total;
    }
    /// <summary>
    /// Assigns values by position: the i-th '_'-separated part goes to the i-th key. Extra parts
    /// are ignored, and keys past the end keep their current value, so 'a_b' on three keys sets
    /// only the first two. A value containing '_' would shift every later value.
    /// </summary>
    public virtual void set_props_string(string str)
    {
        init();

        string[] vals = str.Split('_');
        string[] keys = get_keys();

        int i = -1;
        foreach (string key in keys)
        {
            i++;
            if (i >= vals.Length) break;

            string val = vals[i];
            set_prop(key, val);
        }
    }

    public virtual string get_props_string()
    {
        init();

        List<string> vals = new List<string>();

        foreach (string key in get_keys())
        {
            string val = get_prop(key);
            // A key with an empty value keeps its place, so set_props_string maps each value back.
            vals.Add(val);
        }

        return string.Join("_", vals.ToArray());
    }


    /// <summary>
    /// Returns '' for a key that was never set, so callers cannot tell an unset key from one set to
    /// ''.
    /// </summary>
    public virtual string get_prop(string key)
    {
        init();

        if (props.ContainsKey(key))
        {
            return props[key];
        }
        return "";
    }

    public virtual void set_prop(string key, string val)
    {
        init();

        props[key] = val;
    }

    /// <summary>
    /// The base versions return no keys and no values. Until a subclass overrides both, every key
    /// loop above does nothing.
    /// </summary>
    public virtual string[] get_keys()
    {
        init();
        return new string[] { };
    }
    public virtual string[] get_vals(string key)
    {
        init();
        return new string[] { };
    }


    public virtual float get_seconds_to_move_one_tile()
    {
        return 0.5f;
    }

    public virtual float get_seconds_of_weapon_use()
    {
        if (!weapon) return 1.0f;

        return weapon.get_duration();
    }

    /// <summary>
    /// Half the tile time, which is 0.25 s with the base 0.5 s.
    /// </summary>
    public virtual float get_seconds_to_turn()
    {
        return (get_seconds_to_move_one_tile() / 2);
    }

    public virtual float get_scconds_of_hit()
    {
        return 1.0f;
    }

    public virtual float get_scconds_of_kill()
    {
        return 2.0f;
    }

    public virtual float get_scconds_of_heal()
    {
        return 1.0f;
    }

    public virtual float get_scconds_of_fade()
    {
        return 1.0f;
    }

    /// <summary>
    /// Sets rand to a fresh value in [0, 1] just before the trigger. It then plays the clip once at
    /// volume 0.9 on the shared AudioSource, replacing whatever was playing, including the looping
    /// run steps.
    /// </summary>
    public virtual void action_hit()
    {
        if (ani)
        {
            ani.SetFloat("rand", Random.Range(0f, 1f));
            ani.SetTrigger("hit");
        }

        if (hit_sound)
        {
            aud.volume = 0.9f;
            aud.loop = false;
            aud.clip = hit_sound;
            aud.Play();
        }
    }

    public virtual void action_kill()
    {
        if (ani)
        {
            ani.SetFloat("rand", Random.Range(0f, 1f));
            ani.SetTrigger("die");
        }

        if (die_sound)
        {
            aud.volume = 0.9f;
            aud.loop = false;
            aud.clip = die_sound;
            aud.Play();
        }
    }

    public virtual void action_pose()
    {
        if (ani && ani.gameObject.activeSelf)
        {
            ani.SetFloat("rand", Random.Range(0f, 1f));
            ani.SetTrigger("pose");
        }
    }

    public virtual void action_heal()
    {
        if (ani)
        {
            ani.SetFloat("rand", Random.Range(0f, 1f));
            ani.SetTrigger("heal");
        }

        if (heal_sound)
        {
            aud.volume = 0.9f;
            aud.loop = false;
            aud.clip = heal_sound;
            aud.Play();
        }
    }

    /// <summary>
    /// All three fade methods need a FadeObjectInOut component on this same GameObject.
    /// </summary>
    public virtual void action_fade_out(float duration)
    {
        this.gameObject.GetComponent<FadeObjectInOut>().FadeOut(duration, 0, this.transform);
    }

    public virtual void action_fade_in(float duration)
    {
        this.gameObject.GetComponent<FadeObjectInOut>().FadeIn(duration, 0, this.transform);
    }

    public virtual void action_hide()
    {
        this.gameObject.GetComponent<FadeObjectInOut>().HideBeforeFadeIn(this.transform);
    }

    public virtual Transform get_look_transform()
    {
        return this.transform;
    }

    public virtual Transform get_turn_transform()
    {
        return this.transform;
    }

    /// <summary>
    /// Starting a run loops the step clip at volume 0.25. Stopping calls Stop on the shared source,
    /// which ends any clip playing on it. Without run_steps_sound, the source is not touched.
    /// </summary>
    public virtual void action_run(bool state)
    {
        if (ani)
        {
            ani.SetFloat("rand", Random.Range(0f, 1f));
            ani.SetBool("run", state);
        }

        if (run_steps_sound)
        {
            if (state)
            {
                aud.volume = 0.25f;
                aud.loop = true;
                aud.clip = run_steps_sound;
                aud.Play();
            }
            else
            {
                aud.loop = false;
                aud.Stop();
            }
        }
    }

    public virtual void action_weapon(Vector3 target)
    {
        if (ani)
        {
            ani.SetFloat("rand", Random.Range(0f, 1f));
            ani.SetTrigger("weapon");
        }

        if (weapon) weapon.Fire(target);
    }

    /// <summary>
    /// Returns GameObject names in renderer order, with 'none' first when asked. Two renderers A
    /// and B with none give ['none', 'A', 'B'], the names set_mesh compares against.
    /// </summary>
    protected string[] get_mesh_vals(Renderer[] objs, bool none = false)
    {
        int length = objs.Length;
        if (none) length++;

        string[] vals = new string[length];
        int i = -1;
        if (none) vals[++i] = "none";
        foreach (Renderer one in objs)
        {
            vals[++i] = one.gameObject.name;
        }

        return vals;
    }
    protected string[] get_obj_vals(GameObject[] objs, bool none = false)
    {
        int length = objs.Length;
        if (none) length++;

        string[] vals = new string[length];
        int i = -1;
        if (none) vals[++i] = "none";
        foreach (GameObject obj in objs)
        {
            vals[++i] = obj.name;
        }

        return vals;
    }
    protected string[] get_mat_vals(Material[] mats)
    {
        string[] vals = new string[mats.Length];
        int i = -1;
        foreach (Material one in mats)
        {
            vals[++i] = one.name;
        }
        return vals;
    }

    /// <summary>
    /// Gives every renderer the material named val. If several materials share that name, the last
    /// one wins. If none matches, a random material is used, so mats must not be empty.
    /// </summary>
    protected void set_mat(Renderer[] objs, Material[] mats, string val)
    {
        Material set_mat = null;
        foreach (Material one in mats)
        {
            if (val == one.name)
            {
                set_mat = one;
            }
        }

        if (!set_mat) set_mat = mats[Random.Range(0, mats.Length)];

        foreach (Renderer one in objs)
        {
            one.material = set_mat;
        }
    }

    /// <summary>
    /// Turns every renderer's object off, then turns on only the one named val. 'none' leaves them
    /// all off, and an unknown name turns on a random one.
    /// </summary>
    protected void set_mesh(Renderer[] objs, string val)
    {
        Renderer set_obj = null;
        foreach (Renderer one in objs)
        {
            if (val == one.name)
            {
                set_obj = one;
            }

            one.gameObject.SetActive(false);
        }
        if (val == "none") return;
        if (!set_obj) set_obj = objs[Random.Range(0, objs.Length)];
        set_obj.gameObject.SetActive(true);
    }
    /// <summary>
    /// Works like set_mesh for plain objects and returns the object left active, or null for
    /// 'none'.
    /// </summary>
    protected GameObject set_obj(GameObject[] objs, string val)
    {
        GameObject set_obj = null;
        foreach (GameObject one in objs)
        {
            if (val == one.name)
            {
                set_obj = one;
            }

            one.SetActive(false);
        }
        if (val == "none") return null;
        if (!set_obj) set_obj = objs[Random.Range(0, objs.Length)];
        set_obj.SetActive(true);

        return set_obj;
    }
}
