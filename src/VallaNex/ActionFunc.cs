/*
 * Wraps caller-supplied delegates as an action. activationAction runs with the target on
 * activation, and updateAction receives the target and the progress value t on each update. Either
 * may be null and is then skipped.
 */
using UnityEngine;
using System;

namespace VallaNex
{
    public class ActionFunc : Action
    {
        Action<GameObject> activationAction = null;
        Action<GameObject, float> updateAction = null;

        public ActionFunc(GameObject target, Action<GameObject> activationAction, Action<GameObject, float> updateAction)
        {
            m_target = target;
            // The duration is fixed at zero whatever the delegates do.
            m_duration = 0f;
            this.activationAction = activationAction;
            this.updateAction = updateAction;
        }

        public override void UpdateAction(float t)
        {
            if (updateAction != null)
            {
                updateAction(m_target, t);
            }
        }

        public override void Activate()
        {
            if (activationAction != null)
            {
                activationAction(m_target);
            }
        }
    }
}
