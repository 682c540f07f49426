/*
 * Fades a CanvasGroup in and slides the RectTransform from positionFrom to positionTo as the
 * transition progress goes from 0 to 1.
 */
using UnityEngine;
using UnityEngine.UI;

public class TopBarAnimation : BaseTransition
{
    public Vector2 positionFrom;
    public Vector2 positionTo;

    private CanvasGroup canvasGroup;

    void Awake()
    {
        
    }

    public override void Animate(float t)
    {
        var weight = Mathf.Sin(t * Mathf.PI * 0.5f);
        var alpha = 1.0f + (Mathf.Cos(t * Mathf.PI * 0.5f) * -1.0f);

        if (canvasGroup == null)
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }

        canvasGroup.alpha = Mathf.Lerp(0.0f, 1.0f, alpha);

        // With the sine weight, t = 0.5 covers 71% of the path, so moving from (0,100) to (0,0)
        // puts the bar at y = 29.3.
        GetComponent<RectTransform>().anchoredPosition = Vector2.Lerp(positionFrom, positionTo, weight);
    }
}
