/*
 * Moves a target in world space by a fixed offset. Activate reads transform.position and sets the
 * end to that point plus the offset, and UpdateAction interpolates between the two. The move
 * therefore builds on wherever earlier actions left the object.
 */
using UnityEngine;
using System;

namespace VallaNex
{
    // Moves an object by the delta position
    public class ActionMoveBy : Action
    {
        private Vector3 startPos;
        private Vector3 targetPos;
        private Vector3 deltaPos = Vector3.zero;

        public ActionMoveBy(GameObject target, Vector3 deltaPosition, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            deltaPos = deltaPosition;
            m_duration = duration;
            m_easingType = easing;
        }

        public override void UpdateAction(float t)
        {
            // Vector3.Lerp clamps t, so the position never passes startPos + deltaPos.
            m_target.transform.position = Vector3.Lerp(startPos, targetPos, t);
        }

        public override void Activate()
        {
            startPos = m_target.transform.position;
            targetPos = startPos + deltaPos;
        }
    }
}
