/*
 * Maps a progress value through an easing curve chosen by EasingType in Tick. Each curve maps 0 to
 * 0 and 1 to 1, so only the pace in between differs. Examples at t 0.5: Linear gives 0.5, EaseOut
 * 0.25, SineIn about 0.293, SineOut about 0.707, SineInOut 0.5 and BounceOut about 0.766.
 */
using UnityEngine;

namespace VallaNex
{  
    public static class Easing
    {
        /// <summary>
        /// Any value not tested in Tick, LINEAR included, falls through to Linear.
        /// </summary>
        public enum EasingType { LINEAR, SINE_IN, SINE_IN_OUT, SINE_OUT, EASE_OUT, BOUNCE_OUT };

        public static float Linear(float t)
        {
            return t;
        }

        /// <summary>
        /// Piecewise curve made of four parabolas with the same curvature 7.5625, split at 1/2.75,
        /// 2/2.75 and 2.5/2.75. For example, t 0.5 lands in the second band: 0.5 − 0.5455 =
        /// −0.0455, squared and times 7.5625 gives 0.015625, and adding 0.75 gives 0.765625.
        /// </summary>
        public static float BounceOut(float time)
        {
            if (time < 1 / 2.75)
            {
                return 7.5625f * time * time;
            }

            if (time < 2 / 2.75)
            {
                time -= 1.5f / 2.75f;
                return 7.5625f * time * time + 0.75f;
            }

            if (time < 2.5 / 2.75)
            {
                time -= 2.25f / 2.75f;
                return 7.5625f * time * time + 0.9375f;
            }

            time -= 2.625f / 2.75f;
            return 7.5625f * time * time + 0.984375f;
        }

        public static float EaseOut(float t)
        {
            // Returns t squared, which starts slowly and speeds up toward 1.
            return Mathf.Pow(t, 2);
        }

        public static float SineIn(float t)
        {        
            // Equal to 1 − cos(t·π/2). It starts slowly, and t 0.5 gives about 0.293.
            return 1 + Mathf.Cos(t * Mathf.PI * 0.5f) * -1.0f;
        }

        public static float SineOut(float t)
        {
            // Starts fast and slows near 1. At t 0.5 it gives sin(π/4), about 0.707.
            return Mathf.Sin(t * Mathf.PI * 0.5f);
        }

        public static float SineInOut(float t)
        {
            // Slow at both ends and symmetric around t 0.5. For example, t 0.25 gives about 0.146.
            return -0.5f * (Mathf.Cos(t * Mathf.PI) - 1.0f);
        }

        /// <summary>
        /// One branch per easing type, checked in order; unmatched types return t unchanged.
        /// </summary>
        public static float Tick(float t, EasingType easing)
        {
            if (easing == EasingType.BOUNCE_OUT)
            {
                return BounceOut(t);
            }
            if (easing == EasingType.EASE_OUT)
            {
                return EaseOut(t);
            }
            if (easing == EasingType.SINE_IN)
            {
                return SineIn(t);
            }
            if (easing == EasingType.SINE_IN_OUT)
            {
                return SineInOut(t);
            }
            if (easing == EasingType.SINE_OUT)
            {
                return SineOut(t);
            }
            else
            {
                return Linear(t);
            }
        }
    }
}
