/*
 * Garage menu that switches between a normal panel for a usable car and a locked panel showing the
 * level it needs, and hands off to the upgrade and paint menus. Disabling the garage raises
 * OnGarageClosed, so listeners learn whenever it leaves the screen.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using VallaNex;
using static VallaNex.Easing;
using TMPro;

public class GarageController : BaseMenuController {
    public static event System.Action OnGarageClosed;

    public CarSelectorSwap carSelector;

    public GameObject normalRoot;
    public GameObject unlockRoot;
    public GameObject lockIcon;


    public void OnBackButton() {
        AnimateOut();
        MenuStateController.Instance.PreviousMenu();
    }

    public void OnEnable() {

    }

    private void OnDisable() {
        if(OnGarageClosed != null)
            OnGarageClosed();
    }

    public void SetNormalMenu() {
        // Asks the selector to select the shown car before the normal panel is displayed.
        carSelector.TrySelectCar();
        normalRoot.SetActive(true);
        unlockRoot.SetActive(false);
        lockIcon.SetActive(false);
    }

    public void SetLockMenu() {
        normalRoot.SetActive(false);
        unlockRoot.SetActive(true);
        lockIcon.SetActive(true);

        int required = carSelector.GetSelectedCar().requiredLevel;
        int currentLevel = ExperienceManager.Instance.GetExperienceLevel().currentLevel;

        // Passes whether the current level reaches the car's required level, together with that
        // level; for example, level 5 against a requirement of 8 is unavailable.
        unlockRoot.GetComponent<CarUnlockMenuController>().SetAvailable(currentLevel >= required, required);
    }

    public void OpenUpgrade() {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.UPGRADE);
    }

    public void OpenPaint() {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.PAINT);
    }
}
