/*
 * Splash screen that waits for the backend login before entering the main menu. A Play press made
 * before login is remembered and the button is disabled. Update then polls each frame until login
 * completes, hides the popup and replays the press. Entering the menu hides the splash objects and
 * turns on the fade.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SplashMenuController : BaseMenuController
{
    public GameObject fade;
    public GameObject title;
    public GameObject sceneRoot;
    public Camera mainCam;

    public Button playButton;
    private bool playButtonPressed;

    void Start()
    {

    }

    void Update()
    {
        if (playButtonPressed && Backend.HasLoggedIn)
        {
            playButton.interactable = true;
            // The flag is cleared before the replay, so a later frame cannot replay the press
            // again.
            playButtonPressed = false;
            PopupController.Instance.Hide(false);
            OnPlayButton();
        }
    }

    public void HideSplash()
    {        
        title.SetActive(false);
        gameObject.SetActive(false);
        sceneRoot.SetActive(false);
        fade.SetActive(true);
    }

    public void OnPlayButton()
    {
        // Before login the press is held for Update to replay once logged in.
        if (!Backend.HasLoggedIn)
        {
            playButtonPressed = true;
            playButton.interactable = false;
            PopupController.Instance.Show("Connecting...", false);
            return;
        }

        HideSplash();
        MenuStateController.Instance.InvokeMenu(MenuState.MAINMENU);
    }

    public void OnFacebookButton()
    {
        Application.OpenURL("https://www.facebook.com/examplestudio");        
    }

    public void OnTwitterButton()
    {
        Application.OpenURL("https://twitter.com/examplestudio");
    }

}
