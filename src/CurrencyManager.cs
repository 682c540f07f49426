/*
 * Keeps soft, hard and real currency balances in CloudPlayerPrefs under "currency" plus the enum
 * name, and raises OnCurrencyChanged after every change. Start grants a one-time starting balance,
 * guarded by a stored flag. TryPurchase deducts the cost and awards experience for soft and hard
 * spending. Only the first instance becomes Instance.
 */
using UnityEngine;
using ExitGames.Client.Photon;
using PlayFab.ClientModels;
using PlayFab;
using PlayFab.Json;

public class CurrencyManager : MonoBehaviour {
	public enum CurrencyType {
		SOFT,
		HARD,
		REAL

	};

    public static event System.Action<CurrencyType> OnCurrencyChanged;

    public static CurrencyManager Instance { get; private set; }

    void Awake() {
        if (Instance == null) {
            Instance = this;
        }

	}

    void GiveStartCurrency() {
		// A flag of 0 means the start grant has not been given yet; it is set to 1 before
		// granting, so the grant happens once per save.
		if (CloudPlayerPrefs.Instance.GetInt ("startCurrency", 0) == 0) {
			CloudPlayerPrefs.Instance.SetInt("startCurrency", 1);
            UpdateCurrency(CurrencyType.SOFT, 2000);
            UpdateCurrency(CurrencyType.HARD, 100);
            CloudPlayerPrefs.Instance.Save();
        }
    }

	void Start () {
	    GiveStartCurrency();
	}

	public bool TryPurchase(CurrencyType type, int cost){
		// For example, 500 against a cost of 300 leaves 200; REAL purchases deduct but award no
		// experience.
		if (GetCurrencyAmount (type) >= cost) {
			UpdateCurrency (type, -cost);

			if (type == CurrencyType.SOFT) {

				ExperienceManager.Instance.GiveCoinExperience (cost);
				ExperienceManager.Instance.UpdateExperienceUI ();

			} else if (type == CurrencyType.HARD) {

				ExperienceManager.Instance.GivePremiumExperience (cost);
				ExperienceManager.Instance.UpdateExperienceUI ();

			}

			return true;
		}

		return false;
	}

	public int GetCurrencyAmount(CurrencyType type){
		return CloudPlayerPrefs.Instance.GetInt ("currency" + type.ToString (), 0);
	}

	public void UpdateCurrency(CurrencyType type, int changeAmount){
		int currentAmount = CloudPlayerPrefs.Instance.GetInt ("currency" + type.ToString (), 0);
		// UpdateCurrency itself has no lower bound, so the balance check exists only in
		// TryPurchase.
		CloudPlayerPrefs.Instance.SetInt ("currency" + type.ToString (), currentAmount + changeAmount);
		CloudPlayerPrefs.Instance.Save ();

        if (OnCurrencyChanged != null)
        {
            OnCurrencyChanged(type);
        }
    }
}
