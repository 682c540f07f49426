/*
 * Single-player hub. Each mode button plays the exit transition and opens the grand prix, time
 * trial or single race menu, and back always goes to the main menu.
 */
using UnityEngine;

public class SingleplayerMenuController : BaseMenuController
{
    public GameObject loading;

    private int botCount;

    void Start()
    {
    }

    void Update()
    {
        
    }

    public void OnBackButton()
    {                
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.MAINMENU);
    }

    public void OnGradPrixButton()
    {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.GRAND_PRIX);
    }

    public void OnTimeTrialButton()
    {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.TIME_TRIAL);
    }

    public void OnSingleRaceButton()
    {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.SINGLE_RACE);
    }

    public void LoadRace()
    {
        // Shows the local loading object, not the shared loading screen, before the single race
        // starts.
        loading.SetActive(true);
        GameManager.SingleRace();
    }
}
