/*
 * Rotates a target to a fixed world rotation, spherically interpolating from the rotation it has
 * when the action activates.
 */
using UnityEngine;

namespace VallaNex
{    
    public class ActionRotateTo : Action
    {
        Quaternion targetRot;
        Quaternion startRot;

        public ActionRotateTo(GameObject target, Quaternion targetRot, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            this.targetRot = targetRot;
            m_duration = duration;
            m_easingType = easing;
        }

        public override void UpdateAction(float t)
        {
            // Slerp clamps t, and targetRot applies to the world rotation, not the local one.
            m_target.transform.rotation = Quaternion.Slerp(startRot, targetRot, t);
        }

        public override void Activate()
        {
            startRot = m_target.transform.rotation;
        }
    }
}
