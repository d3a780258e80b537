using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LostPolygon.SwiftShadows;

public class FadeObjectInOut : MonoBehaviour
{
    private Color[] colors;

    public Shader MobileDiffuseFade;

    /// <summary>
    /// Any material without _Color gets the fade shader, and its old shader is recorded in
    /// restore_shaders. The renderer is added once per material, so a renderer with two materials
    /// appears twice.
    /// </summary>
    private Renderer[] GetRenderers(Transform root){
        Renderer[] rendererObjects = root.GetComponentsInChildren<Renderer>();
        List<Renderer> temp_list = new List<Renderer>();

        for(int r = 0; r < rendererObjects.Length; r++){
            for(int m = 0; m < rendererObjects[r].materials.Length; m++){
                var mat = rendererObjects[r].materials[m];
                if(!mat.HasProperty("_Color")){
                    restore_shaders.Add(new KeyValuePair<Renderer, Shader>(rendererObjects[r], mat.shader));
                    mat.shader = MobileDiffuseFade;
                }
                temp_list.Add(rendererObjects[r]);
            }
        }

        rendererObjects = temp_list.ToArray();
        return rendererObjects;
    }

    private float GetMinAlpha(Transform root){
        var min = 1f;
        foreach(var r in GetRenderers(root))
            min = Mathf.Min(min, r.material.color.a);
        return min;
    }

    private float GetMaxAlpha(Transform root){
        var max = 0f;
        foreach(var r in GetRenderers(root))
            max = Mathf.Max(max, r.material.color.a);
        return max;
    }

    private List<KeyValuePair<Renderer, Shader>> restore_shaders = new List<KeyValuePair<Renderer, Shader>>();

    /// <summary>
    /// The sign of fadingOutTime picks the direction: negative fades out. For example, -2 gives a
    /// speed of -0.5 per second, so alpha runs from 1 to 0 in 2 s.
    /// </summary>
    IEnumerator FadeSequence(float fadingOutTime, float inactive_delay, Transform root)
    {
        colors = null;

        // Reset so that only the shaders swapped during this run are restored at the end.
        restore_shaders = new List<KeyValuePair<Renderer, Shader>>();

        bool fadingOut = fadingOutTime < 0;
        float fadingOutSpeed = 1f/fadingOutTime;

        if(!fadingOut){
            root.gameObject.SetActive(true);
        }

        var rendererObjects = GetRenderers(root);
        
        Light[] temp_lights = root.GetComponentsInChildren<Light>();
        Dictionary<Light, float> lights = new Dictionary<Light, float>();
        foreach(var l in temp_lights)
        {
            lights.Add(l, l.intensity);
        }

        // The shadow is read from this component's own GameObject, not from root.
        SwiftShadow shadow = GetComponent<SwiftShadow>();
        Color shadowColorOrg = new Color();
        if (shadow)
        {
            shadowColorOrg = shadow.Color;
        }

        if (shadow)
        {
            shadow.enabled = fadingOut ? false : true;
        }

        // colors was cleared above, so this always runs. With several materials, the last
        // material's color is the one stored for the renderer.
        if (colors == null)
        {
            colors = new Color[rendererObjects.Length];
            for (int r = 0; r < rendererObjects.Length; r++)
            {
                for(int m = 0 ; m < rendererObjects[r].materials.Length; m++)
                {
                    colors[r] = rendererObjects[r].materials[m].color;
                }
            }
        }
        
        for (int r = 0; r < rendererObjects.Length; r++)
        {
            rendererObjects[r].enabled = true;
        }

        float alphaValue = fadingOut ? 1f : 0f;

        if (shadow)
        {
            Color shadowColor = shadow.Color;
            shadowColor.a = alphaValue;
            shadow.Color = shadowColor;
        }
        // Alpha is not clamped, so the loop ends one step past 0 or 1.
        while (fadingOut ? alphaValue >= 0f : alphaValue <= 1f)
        {
            alphaValue += Time.deltaTime * fadingOutSpeed;

            if (shadow)
            {
                Color shadowColor = shadow.Color;
                shadowColor.a = Mathf.Min(shadowColorOrg.a, alphaValue);
                shadow.Color = shadowColor;
            }

            for (int r = 0; r < rendererObjects.Length; r++)
            {
                Color c = (colors != null) ? colors[r] : rendererObjects[r].material.color;
                // A material never rises above its original alpha, so parts that start translucent
                // stay translucent.
                c.a = Mathf.Min(c.a, alphaValue);
                c.a = Mathf.Clamp(c.a, 0f, 1f);
                for(int m = 0 ; m < rendererObjects[r].materials.Length; m++){
                    rendererObjects[r].materials[m].SetColor("_Color", c);
                }
            }

            foreach(var l in lights){
                // Lights scale from the intensity they had when the fade started.
                l.Key.intensity = l.Value * alphaValue;
            }

            yield return null;
        }

        // Shaders, lights and the shadow are restored only after the delay. Root is deactivated
        // only when fading out.
        yield return new WaitForSeconds(inactive_delay);

        foreach(var r in restore_shaders){
            r.Key.material.shader = r.Value;
        }
        foreach(var l in lights){
            l.Key.intensity = l.Value;
        }
        if (fadingOut) root.gameObject.SetActive(false);

        if (shadow)
        {
            shadow.enabled = true;
            shadow.Color = shadowColorOrg;
        }
    }

    public void FadeIn(float newFadeTime, float inactive_delay, Transform root)
    {
        // A new fade replaces any fade still running on this component.
        StopAllCoroutines();
        StartCoroutine(FadeSequence(newFadeTime, inactive_delay, root));
    }

    public void FadeOut(float newFadeTime, float inactive_delay, Transform root)
    {
        StopAllCoroutines();
        // The negated time tells FadeSequence to fade out.
        StartCoroutine(FadeSequence(-newFadeTime, inactive_delay, root));
    }

    /// <summary>
    /// Hides the renderers and the shadow so nothing shows before FadeIn enables them again.
    /// </summary>
    public void HideBeforeFadeIn(Transform root)
    {
        SwiftShadow shadow = GetComponent<SwiftShadow>();
        if (shadow)
        {
            shadow.enabled = false;
        }

        colors = null;

        restore_shaders = new List<KeyValuePair<Renderer, Shader>>();

        var renderers = GetRenderers(root);
        foreach(var r in renderers){
            r.enabled = false;
        }

        // GetRenderers swaps shaders as a side effect, and this puts them back right away.
        foreach(var r in restore_shaders){
            r.Key.material.shader = r.Value;
        }
    }

}
