/*
 * Controls the lifetime of a spawned effect: after effect_time seconds it hides the effect through
 * EffectSettings, if one is assigned, and destroys the whole object after destroy_time.
 */
using Boomlagoon.JSON;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

 

public class game_effect : MonoBehaviour
{
    public EffectSettings effectSettings;

    public float effect_time = 5;
    public float effect_end = 7.5f;
    public float destroy_time = 10;
    void Start()
    {
        StartCoroutine(EffectTime());
        StartCoroutine(EffectEnd());
        // The destroy is scheduled separately from the coroutines, so destroy_time needs to exceed
        // effect_time for the hide to take place first.
        Destroy(this.gameObject, destroy_time);
    }
    IEnumerator EffectTime()
    {
        yield return new WaitForSeconds(effect_time);
    }
    IEnumerator EffectEnd()
    {
        yield return new WaitForSeconds(effect_time);
        if (effectSettings)
        {
            effectSettings.IsVisible = false;
        }
    }
}
