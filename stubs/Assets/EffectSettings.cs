// Stands in for the effect-pack asset's EffectSettings: keeps whether the effect is visible, draws nothing.
using UnityEngine;

public class EffectSettings : MonoBehaviour
{
    public bool IsVisible = true;
}
