/*
 * A pause panel that publishes its actions through static events and a static Instance. Show and
 * Hide switch the panel's GameObject and raise OnShow or OnHide only when the state actually
 * changes. Restart, Options and Exit only raise their events and leave any handling to
 * subscribers.
 */
using UnityEngine;
using System;
 
public class PauseMenu : MonoBehaviour {
    public static PauseMenu Instance;
    public static event Action OnExit;
    public static event Action OnHide;
    public static event Action OnRestart;
    public static event Action OnOptions;
    public static event Action OnShow;

    public static bool IsOpen() {
        // False when there is no live instance, as well as when the panel is inactive.
        return Instance != null && Instance.gameObject.activeInHierarchy;
    }

    void Awake() {
        Instance = this;
    }

    /// <summary>
    /// Static events outlive this object, so all subscribers are dropped along with it; any
    /// listener must subscribe again for a new panel.
    /// </summary>
    void OnDestroy() {
        Instance = null;
        OnExit = null;
        OnHide = null;
        OnRestart = null;
        OnOptions = null;
        OnShow = null;
    }

    public void Hide() {
        if (gameObject.activeInHierarchy) {
            gameObject.SetActive(false);
            if (OnHide != null) {
                OnHide();
            }
        }
    }

    public void Show() {
        if (!gameObject.activeInHierarchy) {
            gameObject.SetActive(true);
            if (OnShow != null) {
                OnShow();
            }
        }
    }

    public void Restart() {
        if (OnRestart != null) {
            OnRestart();
        }
    }

    public void Options() {
        if (OnOptions != null) {
            OnOptions();
        }
    }

    public void Exit() {
        if (OnExit != null) {
            OnExit();
        }
    }
}
