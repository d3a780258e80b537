/*
 * Adds one material setting, an idle bob and a turret jolt to a unit_custom vehicle. mat_color is
 * the only key listed, queried and set. Update lifts idle_part around the height Start stored.
 * action_hit and action_heal each run a 0.5 s coroutine that tilts the turret along
 * turret_hit_curve and then restores it, and action_kill switches on effect_die.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class unit_custom_APC4x4 : unit_custom
{
    public Renderer[] mesh_color;
    public Material[] mat_color;
    public Transform idle_part;
    public Transform turret;
    public GameObject effect_die;
    public AnimationCurve turret_hit_curve;

    private float idle_amplitude = 0.005f;
    private float idle_speed = 10f;
    private float turret_hit_angle = -45f;

    private float idle_y;

    public override string[] get_keys()
    {
        return new string[]{
            "mat_color",
        };
    }

    public override string[] get_vals(string key)
    {
        switch (key) {
            case "mat_color": return get_mat_vals(mat_color);
        }

        return new string[]{};
    }

    public override void set_prop(string key, string val)
    {
        // base.set_prop sees every key first; only mat_color is then applied here.
        base.set_prop (key, val);

        switch (key) {
            case "mat_color": set_mat(mesh_color, mat_color, val); break;
        }
    }

    public override float get_seconds_to_move_one_tile()
    {
        return 0.75f;
    }

    public override Transform get_look_transform()
    {
        return turret;
    }

    // A jolt that starts during another takes the first one's start angles.
    int turret_flips;
    Vector3 turret_org;

    IEnumerator turret_flip_animation(float duration)
    {
        // The counter rises as each coroutine starts and falls as it ends, so only the first of
        // overlapping jolts records turret_org.
        if (turret_flips++ == 0) turret_org = turret.localEulerAngles;
        var org = turret_org;
        var start = Time.timeSinceLevelLoad;
        var end = start + duration;

        while(end > Time.timeSinceLevelLoad)
        {
            // a runs from 0 to 1 across the duration, e.g. 0.5 at 0.25 s into 0.5 s; a zero
            // duration skips the loop, so this division never sees 0.
            var a = Mathf.Clamp((Time.timeSinceLevelLoad-start)/(end-start), 0f, 1f);

            var angle = org;
            angle.x += turret_hit_curve.Evaluate(a)*turret_hit_angle;

            turret.localEulerAngles = angle;

            yield return 0;
        }

        turret.localEulerAngles = org;
        turret_flips--;
    }

    public override void action_hit()
    {
        base.action_hit();

        StartCoroutine(turret_flip_animation(0.5f));
    }

    public override void action_heal()
    {
        base.action_heal();

        StartCoroutine(turret_flip_animation(0.5f));
    }

    public override void action_kill()
    {
        base.action_kill();

        effect_die.SetActive(true);
    }

    void Start()
    {
        if(idle_part)
        {
            idle_y = idle_part.localPosition.y;
        }
    }

    void UpdateStateIdle()
    {
        if (!idle_part) {
            return;
        }

        var p = idle_part.localPosition;

        // Sin+1 spans 0 to 2, so with amplitude 0.005 the part rides 0 to 0.01 above idle_y, never
        // below, repeating about every 1.26 s (2π/5).
        p.y = idle_y + idle_amplitude*(Mathf.Sin(idle_speed*Time.time*0.5f)+1f);
        idle_part.localPosition = p;
    }

    void Update()
    {
        UpdateStateIdle();
    }
}
