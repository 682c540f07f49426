/*
 * Shop screen whose buttons grant fixed amounts directly: 5000 soft currency, 100 hard currency or
 * 5000 coin experience. Its back button returns to the previous menu.
 */
using UnityEngine;

public class ShopMenuController : BaseMenuController
{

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
        MenuStateController.Instance.PreviousMenu();
    }

    public void OnCashButton()
    {
        CurrencyManager.Instance.UpdateCurrency(CurrencyManager.CurrencyType.SOFT, 5000);
    }

    public void OnGearsButton()
    {
        CurrencyManager.Instance.UpdateCurrency(CurrencyManager.CurrencyType.HARD, 100);
    }

    public void OnExperienceButton()
    {
        ExperienceManager.Instance.GiveCoinExperience(5000);
        // The experience display is refreshed right after the grant, so the new total appears.
        ExperienceManager.Instance.UpdateExperienceUI();
    }
}
