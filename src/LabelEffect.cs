/*
 * Holds one label effect's settings: an on flag, a color, an offset distance and a padding.
 */
using UnityEngine;

internal class LabelEffect
{
    public bool enabled;
    public Color color;
    public Vector2 distance;
    public int padding;

    /// <summary>
    /// Chains to the distance constructor with a zero offset, then sets padding; the other
    /// constructor leaves padding at 0.
    /// </summary>
    internal LabelEffect(bool enabled, Color color, int padding) : this(enabled, color, Vector2.zero)
    {
        this.padding = padding;
    }

    internal LabelEffect(bool enabled, Color color, Vector2 distance)
    {
        this.enabled = enabled;
        this.color = color;
        this.distance = distance;
    }
}
