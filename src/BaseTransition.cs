/*
 * Drives a progress value between 0 and 1 over transitionTime seconds and passes it each frame to
 * the virtual Animate, which subclasses override to apply the visual change; AnimateIn and
 * AnimateOut set the start point and the direction.
 */
using UnityEngine;

public class BaseTransition : MonoBehaviour
{
    public float transitionTime = 0.3f;

    protected float timer;
    protected float direction = 1.0f;

    private float tTo;
    private bool animate;

    protected void Update()
    {
        if (animate)
        {
            // The step is capped at 0.03333 s so a long frame cannot skip the animation: 0.3 s
            // always takes at least nine frames.
            timer += Mathf.Clamp(Time.deltaTime, 0.0f, 0.03333f) * direction;
            var t = Mathf.Clamp01(timer / transitionTime);

            if (Mathf.Abs(t - tTo) < 0.01f)
            {
                t = tTo;
                animate = false;
            }

            Animate(t);
        }
    }

    public virtual void Animate(float t)
    {
    }

    public void AnimateIn()
    {
        animate = true;
        timer = 0.0f;
        tTo = 1.0f;
        direction = 1.0f;
        Animate(0.0f);
    }

    public void AnimateOut()
    {
        animate = true;
        timer = transitionTime;
        tTo = 0.0f;
        direction = -1.0f;
        Animate(1.0f);
    }
}
