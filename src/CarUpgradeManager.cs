/*
 * Prices car upgrades and records purchased upgrade levels. GetUpgradeData gathers, for one car
 * and stat, the stored count key, current and maximum counts, price multiplier, and default and
 * max values. GetUpgradePrice and AddUpgrade both build on it. Counts are read from and saved to
 * CloudPlayerPrefs under the car's prefab name followed by a stat suffix.
 */
using UnityEngine;

public class CarUpgradeManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; later instances leave it unchanged.
    /// </summary>
    public static CarUpgradeManager Instance = null;

    [System.Serializable]
    public class UpgradeData
    {
        public UpgradeType type;
        /// <summary>
        /// CloudPlayerPrefs key holding how many upgrades of this type the car has.
        /// </summary>
        public string key;
        public int count = 0;
        public int countTotal;
        public float multiplier;
        public float defaultValue;
        public float maxValue;
    }

    public enum UpgradeType
    {
        SPEED,
        ACCELERATION,
        HANDLING,
        NITRO,
        OFFROAD
    }

    public float speedPriceMultiplier = 1.0f;
    public float accelerationPriceMultiplier = 1.0f;
    public float handlingPriceMultiplier = 1.0f;
    public float nitroPriceMultiplier = 1.0f;
    public float offroadPriceMultiplier = 1.0f;

    public int startPrice = 500;
    public int maxPrice = 50000;

    /// <summary>
    /// Prices are rounded up to a multiple of this value.
    /// </summary>
    public int priceRounder = 100;

    private void Awake()
    {
        if (Instance == null)
            Instance = this;
    }

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// Builds a price index from the car's level requirement plus half a step per bought upgrade,
    /// clamped to 0 to 40. It blends 75% of a quadratic curve with 25% of a linear curve, both from
    /// startPrice to maxPrice, applies the type multiplier and rounds up. With the defaults, level
    /// 4 and 2 upgrades give index 5: square = 49500 / 1600 * 25 + 500 = 1273.4, linear = 1237 * 5
    /// + 500 = 6685, blend = 2626.3, rounded up to 2700.
    /// </summary>
    public int GetUpgradePrice(StoredCar car, UpgradeType upgradeType)
    {
        UpgradeData upgradeData = GetUpgradeData(car, upgradeType);
        float priceID = car.requiredLevel + upgradeData.count * 0.5f;

        int maxID = 40;
        priceID = Mathf.Clamp(priceID, 0 , maxID);
        float squarePrice = ((maxPrice-startPrice) / Mathf.Pow(maxID,2)) * Mathf.Pow(priceID,2) + startPrice;
        // (maxPrice - startPrice) / maxID is integer division; with the defaults 49500 / 40 gives
        // 1237, not 1237.5.
        float linearPrice = ((maxPrice - startPrice)/maxID) * priceID + startPrice;

        float price = (squarePrice * 0.75f + linearPrice * 0.25f) * upgradeData.multiplier;

        // Ceil on the price divided by the rounder always rounds up; for example 2626.3 becomes 27
        // hundreds, giving 2700.
        int roundPrice = (int) Mathf.Ceil(price / priceRounder) * priceRounder;

        return roundPrice;
    }

    /// <summary>
    /// Adds one upgrade, capped at the car's total count for that type, and saves it at once. At
    /// the cap the stored value stays the same.
    /// </summary>
    public void AddUpgrade(StoredCar car, UpgradeType upgradeType)
    {
        UpgradeData upgradeData = GetUpgradeData(car, upgradeType);

        int count = upgradeData.count;
        count++;
        if (count >= upgradeData.countTotal)
        {
            count = upgradeData.countTotal;
        }
        CloudPlayerPrefs.Instance.SetInt(upgradeData.key, count);
        CloudPlayerPrefs.Instance.Save();
    }

    /// <summary>
    /// Returns a new object on every call, reading the current count from storage each time. A type
    /// not listed in the switch leaves every field at its default.
    /// </summary>
    public UpgradeData GetUpgradeData(StoredCar car, UpgradeType upgradeType)
    {
        UpgradeData upgradeData = new UpgradeData();

        switch (upgradeType)
        {
            case UpgradeType.SPEED :
                upgradeData.key =  car.prefabName + "speedCount";
                upgradeData.count = CloudPlayerPrefs.Instance.GetInt(upgradeData.key, 0);
                upgradeData.countTotal = car.speedCount;
                upgradeData.multiplier = speedPriceMultiplier;
                upgradeData.defaultValue = car.defaultValues.normalMaxSpeed;
                upgradeData.maxValue = car.maxValues.normalMaxSpeed;
                break;
            case UpgradeType.ACCELERATION:
                upgradeData.key = car.prefabName + "accelerationCount";
                upgradeData.count = CloudPlayerPrefs.Instance.GetInt(upgradeData.key, 0);
                upgradeData.countTotal = car.accelerationCount;
                upgradeData.multiplier = accelerationPriceMultiplier;
                upgradeData.defaultValue = car.defaultValues.acceleration;
                upgradeData.maxValue = car.maxValues.acceleration;
                break;
            case UpgradeType.HANDLING:
                upgradeData.key = car.prefabName + "handlingCount";
                upgradeData.count = CloudPlayerPrefs.Instance.GetInt(upgradeData.key, 0);
                upgradeData.countTotal = car.handlingCount;
                upgradeData.multiplier = handlingPriceMultiplier;
                upgradeData.defaultValue = car.defaultValues.turnSpeed;
                upgradeData.maxValue = car.maxValues.turnSpeed;
                break;
            case UpgradeType.NITRO:
                upgradeData.key = car.prefabName + "nitroCount";
                upgradeData.count = CloudPlayerPrefs.Instance.GetInt(upgradeData.key, 0);
                upgradeData.countTotal = car.nitroCount;
                upgradeData.multiplier = nitroPriceMultiplier;
                upgradeData.defaultValue = car.defaultValues.boostPerSecond;
                upgradeData.maxValue = car.maxValues.boostPerSecond;
                break;
            case UpgradeType.OFFROAD:
                upgradeData.key = car.prefabName + "offroadCount";
                upgradeData.count = CloudPlayerPrefs.Instance.GetInt(upgradeData.key, 0);
                upgradeData.countTotal = car.offroadCount;
                upgradeData.multiplier = offroadPriceMultiplier;
                upgradeData.defaultValue = car.defaultValues.offroad;
                upgradeData.maxValue = car.maxValues.offroad;
                break;
        }

        return upgradeData;
    }
}
