/*
 * Single-race setup menu. Each button plays the exit transition and opens another menu, and the
 * start button loads the race after a short delay.
 */
using UnityEngine;
using TMPro;

public class SingleRaceMenuController : BaseMenuController
{
    public CarPreviewController carPreview;

    void Start()
    {

    }

    void Update()
    {


    }

    public void OnEnable()
    {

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
        // Invoke calls LoadRace by name 0.25 seconds later, which leaves time for the exit
        // transition. Renaming LoadRace breaks this without a compile error.
        base.Invoke("LoadRace", 0.25f);
    }

    public void OnSettingsButton()
    {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.SINGLE_RACE_OPTIONS);
    }

    public void LoadRace()
    {
        MenuStateController.Instance.ShowLoading();

        GameManager.SingleRace();
    }
}
