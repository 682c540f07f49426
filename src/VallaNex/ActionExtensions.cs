/*
 * Builds one of the library's action objects from the arguments and registers it in a single call.
 * The overloads on ActionHandler go through ActionHandler.AddAction, which wraps the new action in
 * a queue of its own. Each such call therefore starts a separate sequence that runs alongside the
 * others, and returns the new action itself. The overloads on Action hand the new action to that
 * action's AddAction instead and return whatever that returns, so calls can be written as one
 * chain. Easing defaults to LINEAR in every overload that takes it.
 */
using UnityEngine;
using System;

namespace VallaNex
{
    /// <summary>
    /// The two halves of this class mirror each other overload for overload. A new action type
    /// needs a method in each half to be reachable both from a handler and from a chain.
    /// </summary>
    public static class ActionExtensions
    {
        /// <summary>
        /// Passes duration straight to the ActionDelay constructor. Called on a handler, the delay
        /// sits alone in its own queue, so nothing else waits on it.
        /// </summary>
        public static Action Delay(this ActionHandler handler, float duration)
        {
            return handler.AddAction( new ActionDelay(duration) );
        }

        /// <summary>
        /// Destroy, Disable and Enable take only a target; no duration or easing is passed to their
        /// actions.
        /// </summary>
        public static Action Destroy(this ActionHandler handler, GameObject target)
        {
            return handler.AddAction( new ActionDestroy(target) );
        }

        public static Action Disable(this ActionHandler handler, GameObject target)
        {
            return handler.AddAction( new ActionDisable(target) );
        }

        public static Action Enable(this ActionHandler handler, GameObject target)
        {
            return handler.AddAction( new ActionEnable(target) );
        }

        /// <summary>
        /// Without a start alpha, ActionFadeTo reads the current alpha inside its constructor. The
        /// fade therefore starts from the alpha at the moment of this call, not from the alpha when
        /// the action's turn comes.
        /// </summary>
        public static Action FadeTo(this ActionHandler handler, GameObject target, float targetAlpha, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction( new ActionFadeTo(target, targetAlpha, duration, easing) );
        }

        /// <summary>
        /// The explicit start overrides whatever the object shows. For example, startAlpha 0 and
        /// targetAlpha 1 fade in from fully transparent even if the object was opaque before.
        /// </summary>
        public static Action FadeTo(this ActionHandler handler, GameObject target, float startAlpha, float targetAlpha, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction( new ActionFadeTo(target, startAlpha, targetAlpha, duration, easing) );
        }

        /// <summary>
        /// ActionFunc sets its own duration to 0. activationAction runs once with the target when
        /// the action activates, and updateAction is optional and may be left null.
        /// </summary>
        public static Action Func(this ActionHandler handler, GameObject target, Action<GameObject> activationAction, Action<GameObject, float> updateAction = null)
        {
            return handler.AddAction( new ActionFunc(target, activationAction, updateAction) );
        }

        /// <summary>
        /// deltaPosition is an offset added to the world position read at activation.
        /// </summary>
        public static Action MoveBy(this ActionHandler handler, GameObject target, Vector3 deltaPosition, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            // Unlike MoveTo, this works on transform.position in world space and never looks for a
            // RectTransform.
            return handler.AddAction( new ActionMoveBy(target, deltaPosition, duration, easing) );
        }

        /// <summary>
        /// Positions are anchoredPosition3D for a RectTransform target and localPosition otherwise.
        /// The start sampled here is replaced in Activate, so the move begins from wherever the
        /// target is when the action activates.
        /// </summary>
        public static Action MoveTo(this ActionHandler handler, GameObject target, Vector3 targetPosition, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction( new ActionMoveTo(target, targetPosition, duration, easing) );
        }

        /// <summary>
        /// With startPosition given, Activate leaves the start alone, and the target snaps to
        /// startPosition as the move begins.
        /// </summary>
        public static Action MoveTo(this ActionHandler handler, GameObject target, Vector3 startPosition, Vector3 targetPosition, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction( new ActionMoveTo(target, startPosition, targetPosition, duration, easing) );
        }

        /// <summary>
        /// Only targets with a RectTransform are affected. The start size is taken from rect.size
        /// during construction and never read again.
        /// </summary>
        public static Action SizeTo(this ActionHandler handler, GameObject target, Vector2 targetSize, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction( new ActionSizeTo(target, targetSize, duration, easing) );
        }

        /// <summary>
        /// height is the peak of the arc above the straight path, reached halfway through. As with
        /// MoveTo, the start is taken again at activation.
        /// </summary>
        public static Action JumpTo(this ActionHandler handler, GameObject target, Vector3 targetPosition, float height, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction( new ActionJumpTo(target, targetPosition, height, duration, easing) );
        }

        /// <summary>
        /// A given startPosition is kept at activation, and delta stays targetPosition minus
        /// startPosition.
        /// </summary>
        public static Action JumpTo(this ActionHandler handler, GameObject target, Vector3 startPosition, Vector3 targetPosition, float height, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction( new ActionJumpTo(target, startPosition, targetPosition, height, duration, easing) );
        }

        /// <summary>
        /// rot holds Euler degrees that are added to the world rotation read at activation. Only
        /// the start and end orientations are interpolated, so an extra 360 degrees on an axis
        /// produces no visible turn.
        /// </summary>
        public static Action RotateBy(this ActionHandler handler, GameObject target, Vector3 rot, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction( new ActionRotateBy(target, rot, duration, easing) );
        }

        /// <summary>
        /// Spherically interpolates from the world rotation the target has at activation to
        /// targetRot.
        /// </summary>
        public static Action RotateTo(this ActionHandler handler, GameObject target, Quaternion targetRot, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction( new ActionRotateTo(target, targetRot, duration, easing) );
        }

        /// <summary>
        /// ScaleTo reads localScale in its constructor and its Activate is empty. The start is
        /// therefore the scale at the time of this call, even when the action runs much later.
        /// </summary>
        public static Action ScaleTo(this ActionHandler handler, GameObject target, Vector3 targetScale, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction( new ActionScaleTo(target, targetScale, duration, easing) );
        }

        /// <summary>
        /// The given startScale is used as is, with the object snapping to it when updates begin.
        /// </summary>
        public static Action ScaleTo(this ActionHandler handler, GameObject target, Vector3 startScale, Vector3 targetScale, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction( new ActionScaleTo(target, startScale, targetScale, duration, easing) );
        }

        /// <summary>
        /// Additive: a localScale of (1,1,1) at activation plus deltaScale (0.5,0.5,0) ends at
        /// (1.5,1.5,1).
        /// </summary>
        public static Action ScaleBy(this ActionHandler handler, GameObject target, Vector3 deltaScale, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction( new ActionScaleBy(target, deltaScale, duration, easing) );
        }

        /// <summary>
        /// The number and suffix are written into a TextMeshProUGUI on target. Without one and
        /// without a callback, updates change nothing visible.
        /// </summary>
        public static Action RollNumber(this ActionHandler handler, GameObject target, int startNumber, int targetNumber, string suffix, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction(new ActionRollNumber(target, startNumber, targetNumber, suffix, duration, easing));
        }
        
        /// <summary>
        /// Needs no GameObject. updateCallback receives each intermediate integer instead of any
        /// text being written.
        /// </summary>
        public static Action RollNumber(this ActionHandler handler, int startNumber, int targetNumber, Action<int> updateCallback, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return handler.AddAction(new ActionRollNumber(startNumber, targetNumber, updateCallback, duration, easing));
        }

        /// <summary>
        /// From here on, each method attaches the new action to an existing action rather than to a
        /// handler. Action.AddAction decides what that attachment means, and the returned action is
        /// what the next call in a chain extends.
        /// </summary>
        public static Action Delay(this Action action, float duration)
        {
            return action.AddAction( new ActionDelay(duration) );
        }

        /// <summary>
        /// Same single-target constructors as the handler versions, reached from a chain.
        /// </summary>
        public static Action Destroy(this Action action, GameObject target)
        {
            return action.AddAction( new ActionDestroy(target) );
        }

        public static Action Disable(this Action action, GameObject target)
        {
            return action.AddAction( new ActionDisable(target) );
        }

        public static Action Enable(this Action action, GameObject target)
        {
            return action.AddAction( new ActionEnable(target) );
        }

        /// <summary>
        /// The no-start overload reads alpha while the chain is being built. A fade placed earlier
        /// in the same chain therefore does not change where this one begins.
        /// </summary>
        public static Action FadeTo(this Action action, GameObject target, float targetAlpha, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionFadeTo(target, targetAlpha, duration, easing) );
        }

        /// <summary>
        /// Passing startAlpha avoids depending on the alpha at build time.
        /// </summary>
        public static Action FadeTo(this Action action, GameObject target, float startAlpha, float targetAlpha, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionFadeTo(target, startAlpha, targetAlpha, duration, easing) );
        }

        /// <summary>
        /// Lets arbitrary code run at a point in a chain. activationAction fires once, and
        /// updateAction, if given, sees each progress value.
        /// </summary>
        public static Action Func(this Action action, GameObject target, Action<GameObject> activationAction, Action<GameObject, float> updateAction = null)
        {
            return action.AddAction( new ActionFunc(target, activationAction, updateAction) );
        }

        /// <summary>
        /// MoveBy and ScaleBy read their start at activation, so in a chain they build on where
        /// earlier actions left the target.
        /// </summary>
        public static Action MoveBy(this Action action, GameObject target, Vector3 deltaPosition, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionMoveBy(target, deltaPosition, duration, easing) );
        }

        /// <summary>
        /// Although the start is sampled at construction, Activate resamples it, so a MoveTo after
        /// a MoveBy in a chain begins where the MoveBy ended.
        /// </summary>
        public static Action MoveTo(this Action action, GameObject target, Vector3 targetPosition, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionMoveTo(target, targetPosition, duration, easing) );
        }

        /// <summary>
        /// An explicit start is never resampled.
        /// </summary>
        public static Action MoveTo(this Action action, GameObject target, Vector3 startPosition, Vector3 targetPosition, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionMoveTo(target, startPosition, targetPosition, duration, easing) );
        }

        /// <summary>
        /// The start size is captured now, while the chain is built and before any earlier action
        /// in it has run.
        /// </summary>
        public static Action SizeTo(this Action action, GameObject target, Vector2 targetSize, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionSizeTo(target, targetSize, duration, easing) );
        }

        /// <summary>
        /// Like MoveTo, the start and delta are recomputed at activation, so the hop begins from
        /// the target's position at that time.
        /// </summary>
        public static Action JumpTo(this Action action, GameObject target, Vector3 targetPosition, float height, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionJumpTo(target, targetPosition, height, duration, easing) );
        }

        /// <summary>
        /// A fixed start is kept even if earlier actions moved the target elsewhere.
        /// </summary>
        public static Action JumpTo(this Action action, GameObject target, Vector3 startPosition, Vector3 targetPosition, float height, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionJumpTo(target, startPosition, targetPosition, height, duration, easing) );
        }

        /// <summary>
        /// The angles are added to the rotation found at activation, so successive RotateBy calls
        /// in a chain accumulate.
        /// </summary>
        public static Action RotateBy(this Action action, GameObject target, Vector3 rot, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionRotateBy(target, rot, duration, easing) );
        }

        /// <summary>
        /// The start rotation is read at activation, after earlier actions in the chain have run.
        /// </summary>
        public static Action RotateTo(this Action action, GameObject target, Quaternion targetRot, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionRotateTo(target, targetRot, duration, easing) );
        }

        /// <summary>
        /// As with SizeTo, the start scale is fixed when this line runs. A ScaleTo chained after a
        /// ScaleBy starts from the scale before the chain, unless the startScale overload is used.
        /// </summary>
        public static Action ScaleTo(this Action action, GameObject target, Vector3 targetScale, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionScaleTo(target, targetScale, duration, easing) );
        }

        /// <summary>
        /// Explicit start scale, the one way to make the start independent of build time.
        /// </summary>
        public static Action ScaleTo(this Action action, GameObject target, Vector3 startScale, Vector3 targetScale, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionScaleTo(target, startScale, targetScale, duration, easing) );
        }

        /// <summary>
        /// Reads localScale at activation and adds deltaScale, so it follows earlier scale changes
        /// in the chain.
        /// </summary>
        public static Action ScaleBy(this Action action, GameObject target, Vector3 deltaScale, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction( new ActionScaleBy(target, deltaScale, duration, easing) );
        }

        /// <summary>
        /// The suffix is appended directly after the number with no separator, e.g. 42 and " pts"
        /// give "42 pts".
        /// </summary>
        public static Action RollNumber(this Action action, GameObject target, int startNumber, int targetNumber, string suffix, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction(new ActionRollNumber(target, startNumber, targetNumber, suffix, duration, easing));
        }
        
        /// <summary>
        /// Both ends are fixed here; nothing about the count depends on when the action activates.
        /// </summary>
        public static Action RollNumber(this Action action, int startNumber, int targetNumber, Action<int> updateCallback, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            return action.AddAction(new ActionRollNumber(startNumber, targetNumber, updateCallback, duration, easing));
        }
    }
}
