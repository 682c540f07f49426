/*
 * Fades a CanvasGroup in and shrinks the object from startScale to normal size as the transition
 * progress goes from 0 to 1.
 */
using UnityEngine;
using UnityEngine.UI;

public class ContentAnimation : BaseTransition {
    public float startScale = 1.2f;

    private CanvasGroup canvasGroup;

    void Awake()
    {
        
    }

    public override void Animate(float t)
    {
        var weight = Mathf.Sin(t * Mathf.PI * 0.5f);
        // Alpha is 1 - cos and the scale weight is sin of the same quarter turn, so at t = 0.5
        // alpha is 0.29, weight is 0.71 and scale is 1.06 with startScale 1.2.
        var alpha = 1.0f + (Mathf.Cos(t * Mathf.PI * 0.5f) * -1.0f);

        if (canvasGroup == null)
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }

        canvasGroup.alpha = Mathf.Lerp(0.0f, 1.0f, alpha);

        transform.localScale = Vector3.Lerp(Vector3.one * startScale, Vector3.one, weight);
        
    }
}
