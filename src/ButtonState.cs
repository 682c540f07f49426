/*
 * Holds the visual state of one button and eases it toward another state.
 */
using UnityEngine;

public class ButtonState : ScriptableObject 
{
    public Color bgColor;
    public float angle;
    public Vector2 size;
    public float scale;

    /// <summary>
    /// Moves each field a fraction t of the way to lerpTo and changes this asset itself; t = 1
    /// copies the target values.
    /// </summary>
    public void Lerp(ButtonState lerpTo, float t)
    {
        bgColor = Color.Lerp(bgColor, lerpTo.bgColor, t);
        angle = Mathf.Lerp(angle, lerpTo.angle, t);
        size = Vector2.Lerp(size, lerpTo.size, t);
        scale = Mathf.Lerp(scale, lerpTo.scale, t);
    }
}
