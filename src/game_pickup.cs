/*
 * Drives a collectible on a tile. It optionally spins and bobs its model, rises by a curve-driven
 * amount fed through Elevate, and when taken plays its sound and effect, flies up 20 units and
 * deactivates itself. Clearing alive at the first Take stops the idle animation and Elevate and
 * makes later Take calls do nothing, so a pickup is taken once. When auto_placement is on, Start
 * offsets and turns it from seed.
 */
using System.Collections;
using UnityEngine;
using Boomlagoon.JSON;

public class game_pickup : MonoBehaviour
{
    public string prefab_name = string.Empty;

    [HideInInspector] public bool alive = true;

    public int map_id;

    public safe_string pickup_mode = "none";
    public safe_int pickup_force_min = 0;
    public safe_int pickup_force_max = 0;
    public safe_int pickup_explode_radius = 0;

    [HideInInspector] public game_player picked_by_player;

    [HideInInspector] public game_tile tile;

    public GameObject model;
    public int pickup_id = 0;
    public JSONObject pickup_value_product;

    /// <summary>
    /// Current lift above the resting height, applied every frame by UpdateIdleAnimation.
    /// </summary>
    float elevate_y = 0;
    /// <summary>
    /// Resting local position, captured in Start after auto placement so the lift starts from the
    /// placed spot.
    /// </summary>
    Vector3 org_pos;
    public bool elevate_when_entity_pass = true;
    float elevate_height = 1f;
    public AnimationCurve elevate_curve;

    public bool auto_placement;
    public int seed;

    public float radius = 0.1f;
    public float ss_y;

    AudioSource aud;

    public bool SpinAndBounce;

    public GameObject take_effect;

    float spinRate= 50;
    float bounceAmount= 0.25f;
    float bounceSpeed= 3;

   public  float fov = 25;

    Vector3 model_pos_save;
    Vector3 model_rot_save;
    bool active_save;

    void Start()
    {
        aud = GetComponent<AudioSource>();
        AutoPlacement();

        org_pos = transform.localPosition;
    }


    void AutoPlacement()
    {
        if (!auto_placement)
        {
            return;
        }

        // A generator seeded this way gives the same offset and turn every time for a given seed.
        var r = new System.Random(seed);

        var pos = this.transform.localPosition;
        // Each axis moves by a value between -(0.5 - radius) and 0.5 - radius; with radius 0.1,
        // that range is -0.4 to 0.4.
        pos.z += Mathf.Lerp(-0.5f + this.radius, 0.5f - this.radius, (float)r.NextDouble());
        pos.x += Mathf.Lerp(-0.5f + this.radius, 0.5f - this.radius, (float)r.NextDouble());
        this.transform.localPosition = pos;

        var org = this.transform.localEulerAngles;
        org.y = Mathf.Lerp(0, 360, (float)r.NextDouble());
        this.transform.localEulerAngles = org;
    }

    void UpdateIdleAnimation()
    {
        if (!alive)
        {
            return;
        }

        if (SpinAndBounce)
        {
            model.transform.Rotate(0f, spinRate * Time.deltaTime, 0f);
            // The bounce step is sin(time * 3) * 0.0025 and is added to the model's position each
            // frame.
            model.transform.Translate(0f, Mathf.Sin(Time.time * bounceSpeed) * (bounceAmount/100f), 0f);
        }


        // Only this transform's local height is overwritten each frame. The bounce moves the model
        // instead, so both effects apply together.
        var pos = this.transform.localPosition;
        pos.y = org_pos.y + elevate_y;
        this.transform.localPosition = pos;
    }

    public void Elevate(float pre)
    {
        if (!alive)
        {
            return;
        }

        // A progress of zero or below drops the lift. Otherwise the lift is the curve value times
        // elevate_height of 1, so a curve value of 0.5 raises the pickup by 0.5.
        if (pre <= 0f)
        {
            elevate_y = 0;
            return;
        }
        elevate_y = elevate_curve.Evaluate(pre) * elevate_height;
    }

    public void Take(float delay = 0)
    {
        if (!alive)
        {
            return;
        }

        alive = false;
        StartCoroutine(TakeHandler(delay));
    }

    public float get_duration()
    {
        return 0.25f;
    }

    /// <summary>
    /// After the delay it starts the effect and sound, turns off the shadow component, and moves
    /// the pickup up 20 units over 0.5 s of level time. It deactivates the object two seconds after
    /// that.
    /// </summary>
    IEnumerator TakeHandler(float delay)
    {
        yield return new WaitForSeconds(delay);
        var duration = 0.5f;
        var start = Time.timeSinceLevelLoad;
        var end = start + duration;

        if(take_effect)
        {
            take_effect.SetActive(true);
        }

        aud.PlayOneShot(aud.clip);

        LostPolygon.SwiftShadows.SwiftShadow sh = this.GetComponent<LostPolygon.SwiftShadows.SwiftShadow>();
        if (sh)
        {
            sh.enabled = false;
        }

        var from = this.transform.position;
        var to = this.transform.position + Vector3.up * 20;
        while (end > Time.timeSinceLevelLoad)
        {
            // Fraction of the 0.5 s rise that has elapsed, clamped to 0..1.
            float pre = Mathf.Clamp((Time.timeSinceLevelLoad - start) / (end - start), 0f, 1f);
            this.transform.position = Vector3.Lerp(from, to, pre);
            yield return 0;
        }

        yield return new WaitForSeconds(2f);
        this.gameObject.SetActive(false);
    }

    void Update()
    {
        UpdateIdleAnimation();
    }

    public  void PrepareForScreenShoot(bool state)
    {
        
    }

}
