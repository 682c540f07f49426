/*
 * Changes a target's local scale by an additive offset. Activate reads localScale and adds
 * deltaScale to get the end value, and each update lerps between the two.
 */
using UnityEngine;
using System;

namespace VallaNex
{
    public class ActionScaleBy : Action
    {
        private Vector3 startScale;
        private Vector3 targetScale;
        private Vector3 deltaScale = Vector3.zero;

        public ActionScaleBy(GameObject target, Vector3 deltaScale, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            this.deltaScale = deltaScale;
            m_duration = duration;
            m_easingType = easing;
        }

        public override void UpdateAction(float t)
        {
            m_target.transform.localScale = Vector3.Lerp(startScale, targetScale, t);
        }

        public override void Activate()
        {
            startScale = m_target.transform.localScale;
            // Additive, not multiplicative: a scale of (2,2,2) plus (1,1,1) ends at (3,3,3).
            targetScale = startScale + deltaScale;
        }
    }
}
