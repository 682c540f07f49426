/*
 * Moves a target toward a position along a parabolic hop. The x, z and straight-line y components
 * advance in proportion to t, and a parabola of the given height is added to y. Positions are
 * anchoredPosition3D for a RectTransform target and localPosition otherwise. Without an explicit
 * start, the start is read at construction and again in Activate, which also recomputes delta from
 * targetPos.
 */
using UnityEngine;
using System;

namespace VallaNex
{    
    public class ActionJumpTo : Action
    {
        private Vector3 startPos;
        public Vector3 targetPos;
        private Vector3 delta;
        private float height;
        RectTransform rectTransform;
        /// <summary>
        /// Set only by the explicit-start constructor; it stops Activate from overwriting startPos
        /// and delta.
        /// </summary>
        private bool startGiven;

        public ActionJumpTo(GameObject target, Vector3 targetPosition, float height, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            targetPos = targetPosition;
            m_duration = duration;
            m_easingType = easing;
            this.height = height;
            rectTransform = m_target.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                startPos = rectTransform.anchoredPosition3D;
            }
            else
            {
                startPos = m_target.transform.localPosition;
            }
            delta = targetPosition - startPos;
        }

        public ActionJumpTo(GameObject target, Vector3 startPosition, Vector3 targetPosition, float height, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            startPos = startPosition;
            startGiven = true;
            rectTransform = m_target.GetComponent<RectTransform>();
            targetPos = targetPosition;
            m_duration = duration;
            m_easingType = easing;
            this.height = height;
            this.delta = targetPosition - startPos;
        }

        public override void UpdateAction(float t)
        {
            // The arc term 4·h·p·(1−p) is 0 at t 0 and at t 1 and peaks at h at t 0.5. For
            // example, height 2 at t 0.25 gives 4·2·0.25·0.75 = 1.5.
            float phase = t % 1f;
            var y = height * 4 * phase * (1f - phase);
            // delta is scaled by t directly, so at t 1 the position is exactly startPos + delta,
            // which equals targetPos.
            y += delta.y * t;
            var x = delta.x * t;
            var z = delta.z * t;
            if (rectTransform != null)
            {
                rectTransform.anchoredPosition3D = startPos + new Vector3(x, y, z);
            }
            else
            {
                m_target.transform.localPosition = startPos + new Vector3(x, y, z);
            }
        }

        /// <summary>
        /// Without a given start, the jump starts where the target is when its turn in the queue
        /// comes.
        /// </summary>
        public override void Activate()
        {
            if (!startGiven)
            {
                startPos = rectTransform != null ? rectTransform.anchoredPosition3D : m_target.transform.localPosition;
                delta = targetPos - startPos;
            }
        }
    }
}
