/*
 * Moves a target in a straight line to a fixed position. A RectTransform target is moved through
 * anchoredPosition3D and any other target through transform.localPosition, so targetPosition must
 * be given in that same space. The start is sampled in the first constructor and sampled again in
 * Activate unless an explicit start was given. UpdateAction lerps between the start and targetPos.
 */
using UnityEngine;

namespace VallaNex
{
    public class ActionMoveTo : Action
    {
        private Vector3 startPos;
        public Vector3 targetPos;
        RectTransform rectTransform;
        private bool startGiven;

        public ActionMoveTo(GameObject target, Vector3 targetPosition, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            targetPos = targetPosition;
            m_duration = duration;
            m_easingType = easing;
            rectTransform = m_target.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                startPos = rectTransform.anchoredPosition3D;
            }
            else
            {
                startPos = m_target.transform.localPosition;
            }
        }

        public ActionMoveTo(GameObject target, Vector3 startPosition, Vector3 targetPosition, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            startPos = startPosition;
            startGiven = true;
            // The explicit-start constructor still looks up the RectTransform, so the given start
            // is applied in the matching space.
            rectTransform = m_target.GetComponent<RectTransform>();
            targetPos = targetPosition;
            m_duration = duration;
            m_easingType = easing;
        }

        public override void UpdateAction(float t)
        {
            if (rectTransform != null)
            {
                // Lerp clamps t. For example, start (0,0,0) and target (100,0,0) at t 0.3 give
                // (30,0,0).
                rectTransform.anchoredPosition3D = Vector3.Lerp(startPos, targetPos, t);
            }
            else
            {
                m_target.transform.localPosition = Vector3.Lerp(startPos, targetPos, t);
            }
        }

        /// <summary>
        /// Without a given start, the move starts where the target is when its turn in the queue
        /// comes.
        /// </summary>
        public override void Activate()
        {
            if (!startGiven)
            {
                startPos = rectTransform != null ? rectTransform.anchoredPosition3D : m_target.transform.localPosition;
            }
        }
    }
}
