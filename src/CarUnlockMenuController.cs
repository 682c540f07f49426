/*
 * Runs the garage panel where a locked car is built from parts bought with currency. UpdateParts
 * records the current car and marks each part button owned or not. OnPartButton charges the
 * button's price, unlocks the part for currentCar and refreshes, so UpdateParts must run first to
 * set the car.
 */
using UnityEngine;
using System.Collections.Generic;
using TMPro;

public class CarUnlockMenuController : MonoBehaviour {
	public TextMeshProUGUI partText;

    public GameObject partRoot;
    public GameObject availableRoot;
    public TextMeshProUGUI availableText;

    public GarageController garage;

    public List<UnlockButtonHelper> partButtons = new List<UnlockButtonHelper>();

    private string currentCar = string.Empty;

	// Use this for initialization
	void Start () {
		
	}
	
    public void SetAvailable(bool available, int levelReq)
    {
        // The parts panel and the level-requirement message are mutually exclusive.
        partRoot.SetActive(available);
        availableRoot.SetActive(!available);

        availableText.text = "This car will be available at LEVEL " + levelReq;
    }

	// Update is called once per frame
	void Update () {
	
	}

    public void OnPartButton(GameObject sender)
    {
        UnlockButtonHelper helper = sender.GetComponent<UnlockButtonHelper>();
        // TryPurchase only deducts when the balance covers the cost; otherwise nothing changes and
        // the popup appears.
        if (CurrencyManager.Instance.TryPurchase(helper.currencyType, helper.cost))
        {
            CarManager.CarPart part = sender.GetComponent<UnlockButtonHelper>().partType;
            CarManager.Instance.UnlockCarPart(currentCar, part);
            UpdateParts(currentCar);
        }
        else
        {
            MenuStateController.Instance.ShowPopup("Not enough currency!", true, true, true);
        }
    }

    public void UpdateParts(string carName)
    {
        currentCar = carName;
        List<CarManager.CarPart> parts = CarManager.Instance.GetCarParts(currentCar);

        partText.text = parts.Count + "/5 parts gained";

        // Five owned parts complete the car, so the garage returns to its normal menu.
        if (parts.Count >= 5)
        {
            garage.SetNormalMenu();
        }



        // A button counts as owned when its partType appears anywhere in the car's part list.
        for (int i = 0; i < partButtons.Count; i++)
        {
            bool owned = false;

            for (int j = 0; j < parts.Count; j++)
            {
                if (partButtons[i].partType == parts[j])
                {
                    Debug.Log("has part");
                    owned = true;
                    break;
                }
            }

            partButtons[i].Set(owned);
        }
    }
}
