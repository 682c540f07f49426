/*
 * Time-trial setup menu. Each button plays the exit transition and opens another menu, and the
 * start button loads the time trial after a short delay.
 */
using UnityEngine;
using TMPro;

public class TimeTrialMenuController : BaseMenuController
{
    public CarPreviewController carPreview;

    public void OnEnable()
    {
        // The preview is refreshed every time the menu is shown, so a car or skin chosen in the
        // garage appears on return.
        carPreview.UpdateCar(CarManager.Instance.GetSelectedCar().prefabName,
            CarManager.Instance.GetSelectedCar().GetSelectedSkinIndex());
    }

    public void OnBackButton()
    {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.SINGLE);
    }

    public void OnGarageButton()
    {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.GARAGE);
    }

    public void OnTrackButton()
    {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.TRACK_SELECT);
    }

    public void OnStartRaceButton()
    {
        AnimateOut();
        // LoadRace runs by name 0.25 seconds later, after the exit transition has started.
        base.Invoke("LoadRace", 0.25f);
    }

    public void OnLeaderboardButton()
    {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.LEADERBOARDS);
    }

    public void LoadRace()
    {
        MenuStateController.Instance.ShowLoading();

        GameManager.TimeTrial();
    }
}
