/*
 * Tints every Graphic under this object by multiplying its captured original colour with a colour
 * blended from white toward endColor. AnimateIn and AnimateOut set the target blend, and Update
 * eases toward it until it snaps within 0.001.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIColorController : MonoBehaviour
{
    private Color startColor = Color.white;
    private Color endColor = new Color(0.23f, 0.15f, 0.15f);

    private Graphic[] graphicElements;
    private Color[] originalColors;

    private bool animate;
    private float animT;
    private float animTTo;

    void Awake()
    {
        // Original colours are captured only here and in later UpdateColors calls; after the
        // children change, Animate would otherwise write stale colours back.
        UpdateColors();
    }

    void Start()
    {

    }

    public void AnimateIn()
    {
        animate = true;
        animTTo = 1.0f;
    }

    public void AnimateOut()
    {
        animate = true;
        animTTo = 0.0f;
    }

    public virtual void Update()
    {
        if (animate)
        {
            // Unscaled time keeps the fade running while Time.timeScale is 0. Leaving eases at a
            // quarter of the entering rate.
            var animStep = Time.unscaledDeltaTime * 40.0f;
            if (animTTo <= 0.0f)
            {
                animStep = Time.unscaledDeltaTime * 10.0f;
            }

            // Each frame closes a fraction of the remaining gap. At 60 fps entering uses a step of
            // 0.67, so animT goes 0, 0.67, 0.89; a step above 1 is clamped by Lerp and reaches the
            // target at once.
            animT = Mathf.Lerp(animT, animTTo, animStep);

            if (Mathf.Abs(animT - animTTo) < 0.001f)
            {
                animT = animTTo;
                animate = false;
            }

            Animate(animT);
        }
    }

    public void UpdateColors()
    {
        graphicElements = transform.GetComponentsInChildren<Graphic>();
        originalColors = new Color[graphicElements.GetLength(0)];

        for (var i = 0; i < graphicElements.GetLength(0); ++i)
        {
            originalColors[i] = graphicElements[i].color;
        }
    }

    public void Animate(float t)
    {
        var swapColor = Color.Lerp(startColor, endColor, t);

        for (var i = 0; i < graphicElements.GetLength(0); ++i)
        {
            graphicElements[i].color = originalColors[i] * swapColor;
        }
    }
}
