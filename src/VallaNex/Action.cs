/*
 * Defines timed steps that an ActionQueue drives frame by frame. On the first call, Tick runs
 * Activate once. On later calls it adds the frame time and passes the eased progress to
 * UpdateAction until the duration has passed. The four subclasses here do nothing in UpdateAction:
 * ActionDelay only waits out its duration, and the others act once in Activate and, with the
 * default duration of 0, finish on that same tick.
 */
using UnityEngine;

namespace VallaNex
{
    /// <summary>
    /// Base of every tween step: activates on its first tick, then eases elapsed/duration into UpdateAction.
    /// </summary>
    public abstract class Action
    {
        public GameObject m_target;
        public float m_duration;
        public Easing.EasingType m_easingType = Easing.EasingType.LINEAR;
        public ActionQueue m_queue;
        private float elapsed;
        private bool activated;

        public abstract void UpdateAction(float t);
        public abstract void Activate();

        /// <summary>
        /// Returns true once the step is finished. The activating call adds no dt, so progress
        /// starts at 0. With m_duration 2 and dt 0.5 each frame, the calls see t of 0, 0.25, 0.5,
        /// 0.75 and 1, and only the fifth returns true.
        /// </summary>
        public bool Tick(float dt)
        {
            if (!activated)
            {
                activated = true;
                Activate();
            }
            else
            {
                elapsed += dt;
            }

            // A zero or negative duration skips the division and jumps straight to t = 1, so
            // instant steps such as ActionDestroy complete on the call that activates them.
            float t = m_duration > 0f ? Mathf.Clamp01(elapsed / m_duration) : 1f;
            UpdateAction(Easing.Tick(t, m_easingType));
            return elapsed >= m_duration;
        }

        /// <summary>
        /// Rewinds the step so that the next Tick runs Activate again and progress restarts from 0.
        /// </summary>
        public void Reset()
        {
            elapsed = 0f;
            activated = false;
        }

        /// <summary>
        /// m_queue must be assigned before this is called, or it throws a NullReferenceException.
        /// </summary>
        public Action AddAction(Action a)
        {
            return m_queue.AddAction(a);
        }
    }

    public class ActionDelay : Action
    {
        public ActionDelay(float duration)
        {
            m_duration = duration;
        }

        public override void UpdateAction(float t) { }
        public override void Activate() { }
    }

    public class ActionDestroy : Action
    {
        public ActionDestroy(GameObject target)
        {
            m_target = target;
        }

        public override void UpdateAction(float t) { }
        public override void Activate() { Object.Destroy(m_target); }
    }

    public class ActionDisable : Action
    {
        public ActionDisable(GameObject target)
        {
            m_target = target;
        }

        public override void UpdateAction(float t) { }
        public override void Activate() { m_target.SetActive(false); }
    }

    public class ActionEnable : Action
    {
        public ActionEnable(GameObject target)
        {
            m_target = target;
        }

        public override void UpdateAction(float t) { }
        public override void Activate() { m_target.SetActive(true); }
    }
}
