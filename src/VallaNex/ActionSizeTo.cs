/*
 * Resizes a RectTransform's width and height toward a target size, reading the start size once at
 * construction. Each update sets both axes with SetSizeWithCurrentAnchors. A target without a
 * RectTransform is left untouched.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace VallaNex
{    
    public class ActionSizeTo : Action
    {
        private Vector2 startSize;
        public Vector2 targetSize;
        RectTransform rectTransform;

        public ActionSizeTo(GameObject target, Vector2 targetSize, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            this.targetSize = targetSize;
            this.m_duration = duration;
            m_easingType = easing;
            rectTransform = m_target.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                startSize = rectTransform.rect.size;
            }
        }

        public override void UpdateAction(float t)
        {
            if (rectTransform != null)
            {
                // SetSizeWithCurrentAnchors adjusts sizeDelta so the rect reaches the given size
                // under the current anchors. For example, a width going from 100 to 200 is 125 at
                // t 0.25.
                rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Lerp(startSize.x, targetSize.x, t));
                rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Lerp(startSize.y, targetSize.y, t));
            }
        }

        public override void Activate()
        {
        }
    }
}
