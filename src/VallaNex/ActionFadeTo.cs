/*
 * Fades the alpha of a GameObject by finding one supported component and writing an interpolated
 * alpha into it on each update. GetFadeObject picks the first match in the order CanvasGroup,
 * TextMeshProUGUI, MeshRenderer, SpriteRenderer, then any UI Graphic. UpdateAction and GetAlpha
 * test the cached fields in that same order. Without an explicit start alpha, the start is read
 * from the component during construction. Activate searches the components again, so the fade
 * applies to what the target carries when its turn comes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
namespace VallaNex
{  
    public class ActionFadeTo : Action
    {
        private float targetAlpha = 0f;
        private float startAlpha;
        private MeshRenderer mesh;
        private SpriteRenderer sprite;
        private TextMeshProUGUI text;
        private Graphic uiGraphic;
        private CanvasGroup canvasGroup;

        public ActionFadeTo(GameObject target, float targetAlpha, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            this.targetAlpha = targetAlpha;
            this.m_duration = duration;
            this.m_easingType = easing;
            // startAlpha is read here in the constructor and is not refreshed in Activate.
            startAlpha = GetAlpha();
        }

        public ActionFadeTo(GameObject target, float fromAlpha, float targetAlpha, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            m_target = target;
            this.targetAlpha = targetAlpha;
            this.m_duration = duration;
            this.m_easingType = easing;
            this.startAlpha = fromAlpha;
            // The components are found here as well, although Activate searches again.
            GetFadeObject();
        }

        public override void UpdateAction(float t)
        {
            // Mathf.Lerp clamps t to 0..1. For example, start 1 and target 0 at t 0.25 give alpha
            // 0.75.
            float alpha = Mathf.Lerp(startAlpha, targetAlpha, t);

            if (canvasGroup != null)
            {
                canvasGroup.alpha = alpha;
            }
            else if (text != null)
            {
                var c = text.color;
                c.a = alpha;
                text.color = c;
            }
            else if (mesh != null)
            {
                // Using Renderer.material gives this renderer its own material instance, so other
                // objects sharing the material are not faded.
                var c = mesh.material.color;
                c.a = alpha;
                mesh.material.color = c;
            }
            else if (sprite != null)
            {
                var c = sprite.material.color;
                c.a = alpha;
                sprite.material.color = c;
            }
            else if (uiGraphic != null)
            {
                var c = uiGraphic.color;
                c.a = alpha;
                uiGraphic.color = c;
            }
        }

        public override void Activate()
        {
            GetFadeObject();
        }

        private float GetAlpha()
        {
            // Fills the component fields first. When none is found, the method falls through to 0,
            // and UpdateAction then writes nothing.
            GetFadeObject();
            
            if (canvasGroup != null)
            {
                return canvasGroup.alpha;
            }
            else if (text != null)
            {
                return text.color.a;
            }
            else if (mesh != null)
            {
                return mesh.material.color.a;
            }
            else if (sprite != null)
            {
                return sprite.material.color.a;
            }
            else if (uiGraphic != null)
            {
                return uiGraphic.color.a;
            }

            // Fallback..
            return 0f;
        }

        public void GetFadeObject()
        {
            // The order of these lookups decides which component fades when a target has several.
            // TextMeshProUGUI is itself a Graphic, but it is matched before the generic Graphic
            // check.
            canvasGroup = m_target.GetComponent<CanvasGroup>();

            if (canvasGroup == null)
            {
                text = m_target.GetComponent<TextMeshProUGUI>();

                if (text == null)
                {
                    mesh = m_target.GetComponent<MeshRenderer>();

                    if (mesh == null)
                    {
                        sprite = m_target.GetComponent<SpriteRenderer>();

                        if (sprite == null)
                        {
                            uiGraphic = m_target.GetComponent<Graphic>();
                        }
                    }
                }
            }
        }
    }
}
