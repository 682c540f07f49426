/*
 * Runs the chest reveal screen. When enabled it reads the stored race chest, turns its gold,
 * diamond and part rewards into a list of items, and first offers an upgrade. Each tap through
 * ShowItemAnimation reveals the next item with a jump and pop-in animation. After the list is
 * exhausted the screen animates out, calls onClose and disables itself. The stored chest is
 * cleared as soon as it is loaded, so the chest type is kept in currentType for an upgrade to
 * re-roll it.
 */
using System.Collections.Generic;
using UnityEngine;
using VallaNex;
using static VallaNex.Easing;
using UnityEngine.UI;
using TMPro;

public class ChestOpenController : MonoBehaviour {
    
    public Transform itemRoot;
    public Transform item;
    public Transform itemTarget;
    public Transform displayRoot;
    public RectTransform carUnlocked;
    public GameObject tapText;

    public GameObject upgradeRoot;
    public GameObject countRoot;
    public TextMeshProUGUI countText;

    public ChestController chestController;

    public GameObject trophyRender;

    public ChestItemDisplayController itemDisplay;

    public TextMeshProUGUI chestBonusCount;

    public void AnimateIn() {
        actionHandler.ClearActions();

        // Alpha is set to zero first so the render is hidden before the first fade step runs.
        trophyRender.GetComponent<CanvasGroup>().alpha = 0.0f;
        actionHandler.FadeTo(trophyRender, 0.0f, 1.0f, 0.4f, EasingType.SINE_OUT);
        actionHandler.ScaleTo(trophyRender, Vector3.one * 1.25f, Vector3.one, 0.4f, EasingType.SINE_OUT);
    }

    public void AnimateOut() {
        actionHandler.ClearActions();
        actionHandler.FadeTo(trophyRender, 0.0f, 0.4f, EasingType.SINE_OUT);
        // The close callback runs only after the fade and scale finish, and the object is then
        // disabled, so the next enable reloads the chest.
        actionHandler.ScaleTo(trophyRender, Vector3.one, Vector3.one * 1.25f, 0.4f, EasingType.SINE_OUT).Func(gameObject, (go) => {
            if(onClose != null)
                onClose();
            
        }).Disable(gameObject);
    }

    public void OnEnable() {
        // Awake runs before OnEnable, so actionHandler is already set when LoadChest calls
        // AnimateOut for an empty chest.
        LoadChest();
    }

    public bool CheckChest() {
        SimpleJson.JsonObject data = CloudPlayerPrefs.Instance.GetJson("raceChest");
        
        // A missing key defaults to 3, the NOTHING value, so absent data reads as no chest.
        ChestController.ChestType type = (ChestController.ChestType)data.GetInt("chestType", 3);
        if(type != ChestController.ChestType.NOTHING) {
            return true;
        }
        return false;
    }

    public enum ChestItemType {
        PART,
        GOLD,
        PREMIUM
    }

    [System.Serializable]
    public class ChestItem {
        public ChestItemType type;
        public string carName;
        /// <summary>
        /// For PART items this holds the CarPart value cast to int; for GOLD and PREMIUM it holds
        /// the amount.
        /// </summary>
        public int value;
        public bool isNew;
        public bool carUnlocked;

        public ChestItem(ChestItemType type, int value, string carName, bool isNew, bool carUnlocked) {
            this.type = type;
            this.value = value;
            this.carName = carName;
            this.isNew = isNew;
            this.carUnlocked = carUnlocked;
        }
    }

    private List<ChestItem> chestItems = new List<ChestItem>();

    private ChestController.ChestType currentType = ChestController.ChestType.NOTHING;

    private IntervalManager.Interval chestBonusInterval;

    /// <summary>
    /// Rebuilds the item list in the order gold, diamonds, part, skipping zero amounts. For
    /// example, a chest with 120 gold and a part yields two items and a count of 2. With no chest,
    /// the screen closes at once.
    /// </summary>
    private void LoadChest() {
        chestItems.Clear();
        currentItem = 0;
        SimpleJson.JsonObject data = CloudPlayerPrefs.Instance.GetJson("raceChest");
        
        ChestController.ChestType type = (ChestController.ChestType)data.GetInt("chestType", 3);
        if(type != ChestController.ChestType.NOTHING) {
            Debug.Log("loaded a chest");

            currentType = type;

            chestController.ShowChest(type, data.GetInt("boosted", 0) > 0);
            int gold = data.GetInt("goldGiven", 0);
            int premium = data.GetInt("premiumGiven", 0);

            int part = data.GetInt("part" ,0);

            if(gold > 0)
                chestItems.Add(new ChestItem(ChestItemType.GOLD, gold, string.Empty, false, false));
            
            if(premium > 0)
                chestItems.Add(new ChestItem(ChestItemType.PREMIUM, premium, string.Empty, false, false));
            
            if(part > 0) {
                string carName = data.GetString("carName", "1.Mini");
                CarManager.CarPart partType = (CarManager.CarPart)data.GetInt("partType", 0);
                bool isNew = data.GetInt("isNew", 0) > 0;

                bool carUnlock = data.GetInt("carUnlocked", 0) > 0;

                chestItems.Add(new ChestItem(ChestItemType.PART, (int)partType, carName, isNew, carUnlock));
            }
            // The counter starts at the total and counts down as items are revealed.
            countText.text = chestItems.Count.ToString();
            ShowUpgrade();
        } else {
            Debug.Log("no chest found, skip!!");
            HideChest();
        }

        // Writes an empty chest back to storage, so the reward is shown only once; currentType
        // keeps the type for OnUpgradeChest.
        ChestRandomizationManager.Instance.ClearChest();
    }

    public void ShowCarUnlocked() {
        carUnlocked.gameObject.SetActive(true);
        carUnlocked.GetComponent<RectTransform>().anchoredPosition = new Vector2(-700, 0);

        // The banner starts 700 units to the left and slides to its anchor after 0.3 seconds.
        actionHandler.Delay(0.3f).MoveTo(carUnlocked.gameObject, new Vector3(-700, 0, 0), Vector3.zero, 0.5f, EasingType.SINE_OUT);
    }

    public void HideChest() {
        Debug.Log("chest is empty, let's hide it");
        AnimateOut();
    }

    public void ShowItemAnimation() {
        // Called once per tap; a tap after the last item closes the screen instead.
        if(currentItem >= chestItems.Count) {
            HideChest();
            return;
        }

        ChestItem item = chestItems[currentItem];

        if(item.type == ChestItemType.GOLD) {
            // Rewards were credited when the chest was randomized, so the total shown already
            // includes the amount added.
            itemDisplay.ShowCurrency("Gold", item.value, CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.SOFT));
        }else if(item.type == ChestItemType.PREMIUM) {
            itemDisplay.ShowCurrency("Diamonds", item.value, CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.HARD));
        }else if(item.type == ChestItemType.PART) {
            // The display name joins the car name and the enum name of the part.
            itemDisplay.ShowPart(item.carName, (CarManager.CarPart)item.value, item.carName + " " + ((CarManager.CarPart)item.value).ToString(), item.isNew);
        }

        ++currentItem;

        countText.text = (chestItems.Count - currentItem).ToString();

        // On the last item the tap prompt is hidden, though the next tap still closes the screen.
        if(currentItem >= chestItems.Count) {
            tapText.SetActive(false);
        }
        
        chestController.OpenChest();

        // Clears earlier animations so a fast tap does not leave the previous item's jump or
        // pop-in running.
        actionHandler.ClearActions();

        if(tapText.activeInHierarchy) 
        actionHandler.FadeTo(tapText, 0.0f, 0.5f, EasingType.SINE_OUT).Disable(tapText);

        carUnlocked.gameObject.SetActive(false);

        // Snapping to itemRoot's origin and then reparenting to itemTarget while keeping world
        // position makes the jump to Vector3.zero travel from the chest to the target's origin.
        this.item.transform.SetParent(itemRoot, true);
        this.item.transform.localPosition = Vector3.zero;
        this.item.transform.SetParent(itemTarget, true);
        this.item.gameObject.SetActive(true);
        // The arc is 30 percent of screen height high and lasts 0.7 seconds, after which the
        // flying item hides.
        actionHandler.JumpTo(this.item.gameObject, Vector3.zero, Screen.height * 0.3f, 0.7f, EasingType.SINE_IN_OUT).Disable(this.item.gameObject);
        displayRoot.gameObject.SetActive(false);
        displayRoot.transform.localScale = new Vector3(0.1f, 0.8f, 1);
        // The panel appears when the 0.7 second jump ends and grows from a thin 0.1 by 0.8 sliver
        // to full size in 0.2 seconds.
        actionHandler.Delay(0.7f).Enable(displayRoot.gameObject).ScaleTo(displayRoot.gameObject, Vector3.one, 0.2f, EasingType.SINE_OUT);

        if(item.carUnlocked) {
            // At 0.65 seconds plus ShowCarUnlocked's own 0.3 second delay, the banner slides in
            // just after the item panel appears.
            actionHandler.Delay(0.65f).Func(gameObject, delegate (GameObject go) {
                ShowCarUnlocked();
            });
        }
    }
    /// <summary>
    /// Reset in LoadChest, so each chest's reveal starts from its first item.
    /// </summary>
    private int currentItem = 0;

    public System.Action onClose;

    /// <summary>
    /// Centres the chest render and disables its button, so the chest cannot be opened until the
    /// upgrade is taken or skipped; HideUpgrade reverses each setting.
    /// </summary>
    public void ShowUpgrade() {
        RectTransform rect = trophyRender.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(0, 60);
        upgradeRoot.SetActive(true);
        tapText.SetActive(false);
        countRoot.SetActive(false);
        trophyRender.GetComponent<Button>().interactable = false;
    }

    public void HideUpgrade() {
        RectTransform rect = trophyRender.GetComponent<RectTransform>();
        Vector3 pos = rect.localPosition;
        // Re-anchoring to the right edge and then restoring localPosition keeps the render
        // visually in place before it slides to (-210, 60) over one second.
        rect.anchorMin = new Vector2(1.0f, 0.5f);
        rect.anchorMax = new Vector2(1.0f, 0.5f);
        rect.localPosition = pos;

        actionHandler.MoveTo(trophyRender, new Vector3(-210, 60, 0), 1.0f, EasingType.SINE_OUT);
        upgradeRoot.SetActive(false);
        tapText.SetActive(true);
        countRoot.SetActive(true);
        trophyRender.GetComponent<Button>().interactable = true;
    }

    public void OnUpgradeChest() {
        // Each upgrade spends one unit of the chestBonus interval. RandomizeChest sees that use
        // and rolls from the boosted table, and LoadChest then rebuilds the list from the new
        // chest.
        if(chestBonusInterval.value > 0) {
            chestBonusInterval.Use(1);
            chestBonusCount.text = chestBonusInterval.value + "/" + chestBonusInterval.maxValue;

            ChestRandomizationManager.Instance.RandomizeChest(currentType);
            LoadChest();
            Debug.Log("upgrade chest");
            HideUpgrade();
        }
    }
    public void OnSkipUpgrade() {
        Debug.Log("skip upgrade");
        HideUpgrade();
    }

    private void Awake() {
        chestBonusInterval = IntervalManager.Instance.GetInterval("chestBonus");
        // Shows remaining upgrades as value over maxValue, for example "2/3".
        chestBonusCount.text = chestBonusInterval.value + "/" + chestBonusInterval.maxValue;
        actionHandler = GetComponent<ActionHandler>();
    }

    private ActionHandler actionHandler;
}
