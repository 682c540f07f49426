/*
 * Grand prix entry menu that picks a cup by setting CupMenuController.SelectedCup to 0, 1 or 2
 * before opening the cup menu, which clamps the index when enabled.
 */
using UnityEngine;
using TMPro;

public class GrandPrixMenuController : BaseMenuController {
    public void OnBackButton() {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.SINGLE);
    }

    public void OnBeginnerButton() {
        AnimateOut();
        // Set before InvokeMenu so the new index is in place when the cup menu reads it.
        CupMenuController.SelectedCup = 0;
        MenuStateController.Instance.InvokeMenu(MenuState.CUP_MENU);
    }

    public void OnProfessionalButton() {
        AnimateOut();
        CupMenuController.SelectedCup = 1;
        MenuStateController.Instance.InvokeMenu(MenuState.CUP_MENU);
    }

    public void OnExpertButton() {
        AnimateOut();
        CupMenuController.SelectedCup = 2;
        MenuStateController.Instance.InvokeMenu(MenuState.CUP_MENU);
    }
}
