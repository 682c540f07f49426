/*
 * Displays one revealed chest reward: either a car part with its car and part icons, or a currency
 * gain with the running total. Each show call activates its own panel and hides the other, so only
 * one is visible at a time.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ChestItemDisplayController : MonoBehaviour {
    public GameObject partRoot;
    public TextMeshProUGUI partName;
    public TextMeshProUGUI partCount;
    public GameObject newText;
    public Image carIcon;
    public Image partIcon;

    public GameObject currencyRoot;
    public TextMeshProUGUI currencyName;
    public TextMeshProUGUI currencyAdd;
    public TextMeshProUGUI currencyTotal;

    void Start() {

    }

    void Update() {

    }

    /// <summary>
    /// The name is shown as given; the car icon comes from the car looked up by carName and the
    /// part icon from the part type.
    /// </summary>
    public void ShowPart(string carName, CarManager.CarPart partType, string name, bool isNew) {
        newText.SetActive(isNew);
        partRoot.SetActive(true);
        currencyRoot.SetActive(false);
        StoredCar car = CarManager.Instance.FindCar(carName);
        carIcon.sprite = car.icon;
        partIcon.sprite = CarManager.Instance.GetPartSprite(partType);
        partName.text = name;
    }

    public void ShowCurrency(string name, int add, int total) {
        partRoot.SetActive(false);
        currencyRoot.SetActive(true);
        currencyName.text = name;
        currencyAdd.text = add.ToString();
        currencyTotal.text = total.ToString();
    }
}
