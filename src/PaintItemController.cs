using UnityEngine;
using UnityEngine.UI;
using TMPro;

// One skin in the paint menu. An unbought skin shows its price and its use button buys it; the
// paint menu applies the skin only once it is bought.
public class PaintItemController : MonoBehaviour {
    public Graphic PaintImage;
    public GameObject previewButton;
    public GameObject useButton;
    public GameObject priceTag;
    public TextMeshProUGUI priceText;
    public GameObject selectedMark;
    public CurrencyManager.CurrencyType currencyType = CurrencyManager.CurrencyType.SOFT;
    public bool purchased;

    string purchaseKey;
    int price;

    void Awake () {
        // Added before CarPaintController's listener, so the skin is bought before it is applied.
        useButton.GetComponent<Button> ().onClick.AddListener (Buy);
    }

    public void Set (string key, int price, bool selected) {
        purchaseKey = key;
        this.price = price;
        purchased = price == 0 || CloudPlayerPrefs.Instance.GetInt (key, 0) == 1;
        priceTag.SetActive (!purchased);
        priceText.text = price.ToString ();
        SetSelected (purchased && selected);
        if (!purchased) {
            useButton.GetComponent<Button> ().interactable = CurrencyManager.Instance.GetCurrencyAmount (currencyType) >= price;
        }
    }

    public void SetSelected (bool selected) {
        selectedMark.SetActive (selected);
        useButton.GetComponent<Button> ().interactable = !selected;
    }

    void Buy () {
        if (!purchased && CurrencyManager.Instance.TryPurchase (currencyType, price)) {
            CloudPlayerPrefs.Instance.SetInt (purchaseKey, 1);
            CloudPlayerPrefs.Instance.Save ();
            purchased = true;
        }
    }
}
