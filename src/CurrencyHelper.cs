/*
 * Keeps a label showing one currency's amount current. It refreshes on enable, whenever that
 * currency changes, and after cloud data loads. Handlers are added in Awake and removed in
 * OnDestroy, so updates arrive even while the object is inactive.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class CurrencyHelper : MonoBehaviour {
    public CurrencyManager.CurrencyType type;
    public Image currencyIcon;
    public TextMeshProUGUI currencyText;

    private void OnEnable() {
        UpdateAmount();
    }

    private void Awake() {
        CurrencyManager.OnCurrencyChanged += OnCurrencyChanged;
        CloudPlayerPrefs.OnLoaded += OnCloudLoad;
    }

    private void OnDestroy() {
        CurrencyManager.OnCurrencyChanged -= OnCurrencyChanged;
        CloudPlayerPrefs.OnLoaded -= OnCloudLoad;
    }

    private void OnCloudLoad() {
        UpdateAmount();
    }

    public void UpdateAmount() {
        currencyText.text = CurrencyManager.Instance.GetCurrencyAmount(type).ToString();
    }

    private void OnCurrencyChanged(CurrencyManager.CurrencyType type) {
        // Changes to other currency types are ignored.
        if(this.type == type)
            UpdateAmount();
    }
}
