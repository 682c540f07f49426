/*
 * Interpolates a target's local scale to a fixed value. The start is either given or read from
 * localScale during construction. Activate is empty, so the start never follows changes made
 * between building and running the action.
 */
using UnityEngine;

namespace VallaNex
{    
    public class ActionScaleTo : Action
    {
        Vector3 originalScale;
        Vector3 startScale;
        Vector3 targetScale;

        public ActionScaleTo(GameObject target, Vector3 targetScale, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            this.targetScale = targetScale;
            this.m_duration = duration;
            m_easingType = easing;
            // The start is sampled here, at construction, and not at activation.
            startScale = m_target.transform.localScale;
        }

        public ActionScaleTo(GameObject target, Vector3 scaleFrom, Vector3 targetScale, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            this.startScale = scaleFrom;
            this.targetScale = targetScale;
            this.m_duration = duration;
            m_easingType = easing;
        }

        public override void UpdateAction(float t)
        {
            // For example, from (1,1,1) to (2,2,2) at t 0.5 the scale is (1.5,1.5,1.5).
            m_target.transform.localScale = Vector3.Lerp(startScale, targetScale, t);
        }

        public override void Activate()
        {
        }
    }
}
