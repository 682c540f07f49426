/*
 * Tints and scales a button's child graphics by blending a working copy of a ButtonState toward a
 * target state: normal, pressed or inactive. Pointer events choose pressed and normal, while
 * Update switches between normal and inactive from the Selectable's interactable flag whenever the
 * button is not held. SetTargetState restarts a blend factor t, DoAnimation eases t toward 1 each
 * frame, and Animate applies it through UpdateButton, which multiplies each remembered original
 * colour by the state's bgColor.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ButtonHelper : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {

    public event Action onButtonDown, onButtonUp;

    public ButtonState normalState;
    public ButtonState pressedState;
    public ButtonState inactiveState;
    public RectTransform rootTransform;
    public float transitionSpeed = 5;
    public float transitionOutSpeed = 5;

    Graphic[] graphicElements;
    TextMeshProUGUI[] texts;
    /// <summary>
    /// Parallel by index to graphicElements and texts; UpdateColors rebuilds all four arrays
    /// together.
    /// </summary>
    Color[] originalColors;
    Color[] originalTextColors;

    ButtonState currentState;
    ButtonState targetState;

    Selectable item;

    void Awake() {
        UpdateColors();
        // A copy made with Instantiate, so blending it in Animate changes the copy and not the
        // normalState asset.
        currentState = Instantiate(normalState);
        // Update and the pointer handlers read item without a null check, so a Selectable must sit
        // on the same object.
        item = GetComponent<Selectable>();
        UpdateButton();
    }

    /// <summary>
    /// Records the current colours as the untinted base, so calling it while a tint is applied
    /// bakes that tint into the base.
    /// </summary>
    public void UpdateColors() {
        graphicElements = rootTransform.GetComponentsInChildren<Graphic>();
        texts = rootTransform.GetComponentsInChildren<TextMeshProUGUI>();

        originalColors = new Color[graphicElements.GetLength(0)];
        originalTextColors = new Color[texts.GetLength(0)];

        for (int i = 0; i < graphicElements.GetLength(0); i++) {
            originalColors[i] = graphicElements[i].color;
        }
        for (int i = 0; i < texts.GetLength(0); i++) {
            originalTextColors[i] = texts[i].color;
        }
    }
    float t;
    bool animate = false;
    void DoAnimation() {
        if (animate) {
            float speed = Time.unscaledDeltaTime * transitionSpeed;
            if (targetState == normalState) {
                speed = Time.unscaledDeltaTime * transitionOutSpeed;
            }
            // Eases t toward 1 by a fraction of the remaining gap. At 60 fps with speed 5 the
            // fraction is about 0.083, so t goes from 0 to about 0.083 on the first frame and
            // takes many frames to reach 0.99, where it snaps to 1 and the animation stops.
            t = Mathf.Lerp(t, 1, speed);

            if (t >= 0.99f) {
                t = 1;
                animate = false;
            }

            Animate(t);
        }
    }

    public virtual void Update() {
        DoAnimation();
        // While pressed, only OnPointerUp leaves that state.
        if (targetState != pressedState) {
            if (!item.interactable && targetState != inactiveState) {
                SetTargetState(inactiveState);
            } else if (item.interactable && targetState != normalState) {
                SetTargetState(normalState);
            }
        }
    }

    public void SetTargetState(ButtonState target, float t = 0) {
        // Ignoring a repeat of the current target keeps the per-frame calls from Update from
        // restarting the blend.
        if (target != null && targetState != target) {
            targetState = target;
            this.t = t;
            animate = true;
        }
    }

    public void OnPointerDown(PointerEventData e) {
        if (!item.interactable) return;
        if (onButtonDown != null) onButtonDown();
        SetTargetState(pressedState);
    }

    public void OnPointerUp(PointerEventData e) {
        if (!item.interactable) return;
        if (onButtonUp != null) onButtonUp();
        SetTargetState(normalState);
    }

    public void Animate(float t) {
        if (targetState != null) {
            currentState.Lerp(targetState, t);
            UpdateButton();
        }
    }

    void UpdateButton() {
        rootTransform.localScale = new Vector3(currentState.scale, currentState.scale, currentState.scale);

        for (int i = 0; i < graphicElements.GetLength(0); i++) {
            graphicElements[i].color = originalColors[i] * currentState.bgColor;
        }

        for (int i = 0; i < texts.GetLength(0); i++) {
            texts[i].color = originalTextColors[i] * currentState.bgColor;
        }
    }
}
