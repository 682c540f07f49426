using UnityEngine;
using TMPro;

public class UpgradeItemController : MonoBehaviour
{
    public CarUpgradeManager.UpgradeType upgradeType;
    public StatsItem statsItem;
    public TextMeshProUGUI priceLabel;
    public GameObject priceButton;
    public GameObject maxedOut;
    public int price;

    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public void SetInfo(StoredCar car, int price, bool canUpgrade)
    {

        // The canUpgrade flag selects between the buy button and the maxed-out marker. The two are
        // never shown together.
        priceButton.SetActive(canUpgrade);
        maxedOut.SetActive(!canUpgrade);
        this.price = price;
        priceLabel.text = this.price.ToString();

        // The stats bar is taken from the car's current upgrade data, not from the price.
        var data = CarUpgradeManager.Instance.GetUpgradeData(car, upgradeType);
        statsItem.UpdateStats(data.defaultValue, data.maxValue, data.count, data.countTotal);
    }
}
