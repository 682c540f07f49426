/*
 * Shows and hides a menu by animating its content window in or out and toggling whether that
 * window takes input, then deactivating the whole object a quarter second after AnimateOut.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class BaseMenuController : Photon.MonoBehaviour {
    public GameObject contentWindow;

    void Update () {
	
	}

    public void AnimateIn()
    {
        // A Disable still pending from an AnimateOut would switch the menu off again.
        CancelInvoke("Disable");
        contentWindow.GetComponent<BaseTransition>().AnimateIn();
        contentWindow.GetComponent<CanvasGroup>().interactable = true;
    }

    public void AnimateOut()
    {
        contentWindow.GetComponent<BaseTransition>().AnimateOut();
        // Input is blocked at once, while the window is still visible and animating out.
        contentWindow.GetComponent<CanvasGroup>().interactable = false;
        // The delay gives the out animation time to play before SetActive(false) hides everything.
        Invoke("Disable", 0.25f);
    }

    public void Disable()
    {
        gameObject.SetActive(false);
    }

}
