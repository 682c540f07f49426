/*
 * Shows the daily challenge's target time, level and car from DailyChallengeHelper, and starts the
 * race through it. Start runs once per object, so the content is filled on first activation only.
 */
using UnityEngine;
using VallaNex;
using static VallaNex.Easing;
using TMPro;
using UnityEngine.SceneManagement;
using BayatGames;

public class DailyChallengeMenuController : BaseMenuController {
    public TextMeshProUGUI targetTime;

    public CarPreviewController carPreview;

    public LevelButton levelButton;
    // Use this for initialization
    void Start () {
        UpdateMenu();
    }

    private void UpdateMenu() {
        targetTime.text = Utils.HumanTime(DailyChallengeHelper.Instance.TargetTime);

        levelButton.SetContent(LevelManager.Instance.GetLevel(DailyChallengeHelper.Instance.LevelName));

        carPreview.InstantiateCar(DailyChallengeHelper.Instance.CarName, 0);
    }

    /// <summary>
    /// Back goes straight to the main menu rather than to the previous menu.
    /// </summary>
    public void OnBackButton() {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.MAINMENU);
    }

    public void StartRaceButton() {
        DailyChallengeHelper.Instance.OpenGame();
    }
}
