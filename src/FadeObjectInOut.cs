using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LostPolygon.SwiftShadows;

public class FadeObjectInOut : MonoBehaviour
{
    private Color[] colors;

    public Shader MobileDiffuseFade;

    /// <summary>
    /// Any material without _Color gets the fade shader, and the material's old shader is recorded
    /// in restore_shaders. The renderer is added once per material, so a renderer with two materials
    /// appears twice.
    /// </summary>
    private Renderer[] GetRenderers(Transform root){
        Renderer[] rendererObjects = root.GetComponentsInChildren<Renderer>();
        List<Renderer> temp_list = new List<Renderer>();

        for(int r = 0; r < rendererObjects.Length; r++){
            for(int m = 0; m < rendererObjects[r].materials.Length; m++){
                var mat = rendererObjects[r].materials[m];
                if(!mat.HasProperty("_Color")){
                    restore_shaders.Add(new KeyValuePair<Material, Shader>(mat, mat.shader));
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

    private List<KeyValuePair<Material, Shader>> restore_shaders = new List<KeyValuePair<Material, Shader>>();

    // A fade that a new one stops keeps what it recorded (colors, shaders, lights, shadow), so the
    // new one fades from and back to the same originals.
    private bool fading;
    private Dictionary<Light, float> lights = new Dictionary<Light, float>();
    private Color shadowColorOrg = new Color();

    /// <summary>
    /// The sign of fadingOutTime picks the direction: negative fades out. For example, -2 gives a
    /// speed of -0.5 per second, so alpha runs from 1 to 0 in 2 s.
    /// </summary>
    IEnumerator FadeSequence(float fadingOutTime, float inactive_delay, Transform root)
    {
        // Reset so that only the shaders swapped during this run (or the fade it stopped) are
        // restored at the end.
        if (!fading)
        {
            colors = null;
            restore_shaders = new List<KeyValuePair<Material, Shader>>();
        }

        bool fadingOut = fadingOutTime < 0;
        float fadingOutSpeed = 1f/fadingOutTime;

        if(!fadingOut){
            root.gameObject.SetActive(true);
        }

        var rendererObjects = GetRenderers(root);
        
        Light[] temp_lights = root.GetComponentsInChildren<Light>();
        if (!fading)
        {
            lights = new Dictionary<Light, float>();
            foreach(var l in temp_lights)
            {
                lights.Add(l, l.intensity);
            }
        }

        // The shadow is read from this component's own GameObject, not from root.
        SwiftShadow shadow = GetComponent<SwiftShadow>();
        if (shadow && !fading)
        {
            shadowColorOrg = shadow.Color;
        }
        fading = true;

        if (shadow)
        {
            shadow.enabled = fadingOut ? false : true;
        }

        // This runs unless a stopped fade recorded the colors. With several materials, the last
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
                // Lights scale from the intensity they had before the fade (or the one it stopped).
                l.Key.intensity = l.Value * alphaValue;
            }

            yield return null;
        }

        // Shaders, lights and the shadow are restored only after the delay. Root is deactivated
        // only when fading out.
        yield return new WaitForSeconds(inactive_delay);

        foreach(var r in restore_shaders){
            r.Key.shader = r.Value;
        }
        foreach(var l in lights){
            l.Key.intensity = l.Value;
        }
        fading = false;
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

        restore_shaders = new List<KeyValuePair<Material, Shader>>();

        var renderers = GetRenderers(root);
        foreach(var r in renderers){
            r.enabled = false;
        }

        // GetRenderers swaps shaders as a side effect, and this puts them back right away.
        foreach(var r in restore_shaders){
            r.Key.shader = r.Value;
        }
    }

}
