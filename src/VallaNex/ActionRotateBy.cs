/*
 * Rotates a target in world space by Euler angles relative to its rotation at activation. Activate
 * adds the angles to the start's Euler form and converts the sum back to a quaternion.
 * UpdateAction then interpolates between the two quaternions.
 */
using UnityEngine;

namespace VallaNex
{    
    public class ActionRotateBy : Action
    {
        private Quaternion startRot;
        private Quaternion targetRot;
        private Vector3 rotateBy;


        public ActionRotateBy(GameObject target, Vector3 rot, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            rotateBy = rot;
            m_duration = duration;
            m_easingType = easing;
        }

        public override void UpdateAction(float t)
        {
            // Only the start and end orientations are interpolated, so adding 360 degrees on one
            // axis produces no visible turn.
            m_target.transform.rotation = Quaternion.Lerp(startRot, targetRot, t);
        }

        public override void Activate()
        {
            startRot = m_target.transform.rotation;
            Vector3 targetEuler = startRot.eulerAngles;

            targetEuler += rotateBy;

            targetRot = Quaternion.Euler(targetEuler);
        }
    }
}
