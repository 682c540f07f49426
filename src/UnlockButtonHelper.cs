using UnityEngine;
using TMPro;

public class UnlockButtonHelper : ButtonHelper
{
    public CurrencyManager.CurrencyType currencyType;
    public int cost;
    public GameObject checkIcon;
    public GameObject priceTag;
    public CarManager.CarPart partType;
    public UnityEngine.UI.Image icon;

    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        // This forwards to the ButtonHelper animation update.
        base.Update();
    }

    /// <summary>
    /// When active, the item counts as owned: the button is disabled, the check icon shows and the
    /// price tag hides. The price text is still updated.
    /// </summary>
    public void Set(bool active)
    {
        GetComponent<UnityEngine.UI.Button>().interactable = !active;
        priceTag.SetActive(!active);
        checkIcon.SetActive(active);
        priceTag.GetComponentInChildren<TextMeshProUGUI>(true).text = cost.ToString();

        if (active)
        {
            // 0 is the ease position to start from, so the change animates from its beginning.
            SetTargetState(inactiveState, 0.0f);
        }else
        {
            SetTargetState(normalState, 0.0f);
        }
    }
}
