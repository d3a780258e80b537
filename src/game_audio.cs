/*
 * Plays this object's AudioSource once, with a volume envelope. It waits time_delay, ramps the
 * volume from volume_in to volume over time_in, holds for time seconds, ramps to volume_out over
 * time_out, and then stops.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;

public class game_audio : MonoBehaviour
{

    public float time = -1;
    public float time_delay;
    public float time_in;
    public float volume_in = 1;
    public float volume = 1;
    public float volume_out = 1;
    public float time_out;

    // Start is called before the first frame update
    void Start()
    {
        StartCoroutine(PlayAudio());
    }

    IEnumerator PlayAudio()
    {

        AudioSource aud = GetComponent<AudioSource>();

        // A negative hold time, as with the default -1, means holding for the clip's full length.
        if (time < 0)
        {
            time = aud.clip.length;
        }

        yield return new WaitForSeconds(time_delay);

        aud.volume = volume_in;

        aud.Play();

        float start = 0;
        float end = 0;

        start = Time.timeSinceLevelLoad;
        end = start + time_in;

        // If time_in is 0, end equals start and the loop never runs, so the division below is
        // never reached with a zero span.
        while (end > Time.timeSinceLevelLoad)
        {
            // The fraction of the ramp elapsed. For example, with time_in 2 and 1 second gone,
            // value is 0.5 and the volume is halfway between volume_in and volume.
            float value = (Time.timeSinceLevelLoad - start) / (end - start);
            value = Mathf.Clamp(value, 0f, 1f);

            aud.volume = Mathf.Lerp(volume_in, volume, value);

            yield return 0;
        }

        // The loop can exit before value reaches 1, so the target volume is set exactly here.
        aud.volume = volume;

        yield return new WaitForSeconds(time);

        start = Time.timeSinceLevelLoad;
        end = start + time_out;

        while (end > Time.timeSinceLevelLoad)
        {
            float value = (Time.timeSinceLevelLoad - start) / (end - start);
            value = Mathf.Clamp(value, 0f, 1f);

            aud.volume = Mathf.Lerp(volume, volume_out, value);

            yield return 0;
        }

        aud.Stop();
    }
}
