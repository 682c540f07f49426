using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Upgrade menu for the selected car. Each item shows the price of its next upgrade, or its maxed-out marker once the
/// car has all of them; an item's buy button buys that upgrade with soft currency.
/// </summary>
public class CarUpgradeController : BaseMenuController {
    public List<UpgradeItemController> upgradeItems = new List<UpgradeItemController> ();
    private StoredCar car;

    public void OnEnable () {
        car = CarManager.Instance.GetSelectedCar ();
        UpdateItems ();
    }

    public void OnBackButton () {
        AnimateOut ();
        MenuStateController.Instance.PreviousMenu ();
    }

    // The sender is the item's buy button (or the item itself).
    public void OnUpgradeButton (GameObject sender) {
        UpgradeItemController item = sender.GetComponentInParent<UpgradeItemController> ();
        // AddUpgrade charges nothing itself, so the price is taken here first.
        if (CurrencyManager.Instance.TryPurchase (CurrencyManager.CurrencyType.SOFT, item.price)) {
            CarUpgradeManager.Instance.AddUpgrade (car, item.upgradeType);
            UpdateItems ();
        } else {
            MenuStateController.Instance.ShowPopup ("Not enough currency!", true, true, true);
        }
    }

    void UpdateItems () {
        foreach (var item in upgradeItems) {
            CarUpgradeManager.UpgradeData data = CarUpgradeManager.Instance.GetUpgradeData (car, item.upgradeType);
            item.SetInfo (car, CarUpgradeManager.Instance.GetUpgradePrice (car, item.upgradeType), data.count < data.countTotal);
        }
    }
}
