/*
 * Counts an integer from startNumber to targetNumber over the duration. Each update computes the
 * interpolated value, truncated toward zero by the int cast. The value goes to updateCallback if
 * one was given; otherwise it is written with the suffix into a TextMeshProUGUI on the target.
 * Activate does nothing, so both ends are fixed at construction.
 */
using UnityEngine;
using TMPro;
using System;

namespace VallaNex
{
    public class ActionRollNumber : Action
    {
        private int startNumber = 0;
        public int targetNumber = 0;
        private string suffix = string.Empty;
        private TextMeshProUGUI text;
        private Action<int> updateCallback = null;

        public ActionRollNumber(GameObject target, int startNumber, int targetNumber, string suffix, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            this.suffix = suffix;
            this.targetNumber = targetNumber;
            this.startNumber = startNumber;
            this.m_duration = duration;
            m_easingType = easing;
            // The text component is found once here. The callback overload never sets it.
            text = target.GetComponent<TextMeshProUGUI>();
        }

        /// <summary>
        /// This overload sets no target or text, so updateCallback is its only output.
        /// </summary>
        public ActionRollNumber(int startNumber, int targetNumber, Action<int> updateCallback, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            this.updateCallback = updateCallback;
            this.targetNumber = targetNumber;
            this.startNumber = startNumber;
            this.m_duration = duration;
            m_easingType = easing;
        }

        public override void UpdateAction(float t)
        {
            // For example, counting 0 to 100 at t 0.555 gives 55.5, which is cast to 55.
            // targetNumber itself appears only when t reaches 1.
            int n = (int)Mathf.Lerp(startNumber, targetNumber, t);

            if (updateCallback != null)
            {
                updateCallback(n);
            }
            else if (text != null)
            {
                text.text = n + suffix;
            }
        }

        public override void Activate()
        {
        }
    }
}
