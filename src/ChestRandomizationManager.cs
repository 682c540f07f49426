/*
 * Rolls race chest rewards and stores them for the reveal screen. Race end events map finishing
 * places one to three to gold, silver and bronze chests; other results write an empty chest.
 * RandomizeChest credits gold plus either diamonds or a car part immediately, and saves a JSON
 * record of what was given under "raceChest". A used chestBonus interval switches the roll to the
 * boosted table and is reset afterwards; ClearChest also resets it.
 */
using System.Collections.Generic;
using UnityEngine;

public class ChestRandomizationManager : MonoBehaviour {

    [System.Serializable]
    public class ChestDef {
        /// <summary>
        /// Compared with an integer roll from 0 to 99: a part is given when the roll exceeds this
        /// value, otherwise diamonds.
        /// </summary>
        public float partChance = 0.0f;
        public int goldMin = 0;
        public int goldMax = 0;
        public int premiumMin = 0;
        public int premiumMax = 0;
    }

    /// <summary>
    /// Percent chance, against a 0 to 99 roll, of skipping the search for missing parts and
    /// granting a duplicate.
    /// </summary>
    public int duplicateChance = 25;

    public ChestDef bronzeChest = new ChestDef();
    public ChestDef silverChest = new ChestDef();
    public ChestDef goldChest = new ChestDef();

    public ChestDef bronzeChestBoosted = new ChestDef();
    public ChestDef silverChestBoosted = new ChestDef();
    public ChestDef goldChestBoosted = new ChestDef();

    private List<ChestDef> chestDefs = new List<ChestDef>();
    private List<ChestDef> chestDefsBoosted = new List<ChestDef>();
    public static ChestRandomizationManager Instance = null;

    private void Awake() {
        if(Instance == null) {
            Instance = this;

            // Added in ChestType order so the enum value indexes the matching definition.
            chestDefs.Add(bronzeChest);
            chestDefs.Add(silverChest);
            chestDefs.Add(goldChest);

            chestDefsBoosted.Add(bronzeChestBoosted);
            chestDefsBoosted.Add(silverChestBoosted);
            chestDefsBoosted.Add(goldChestBoosted);

            Race.OnPlayerFinished += OnPlayerFinished;
            RankSystem.OnPlacementConfirmed += OnMultiplayerFinished;
        }
    }

    private void OnDestroy() {
        Race.OnPlayerFinished -= OnPlayerFinished;
        RankSystem.OnPlacementConfirmed -= OnMultiplayerFinished;
    }

    private void OnPlayerFinished(ArcadeCarController car, float time) {
        if(car.IsPlayer()) {
            // Converts the zero-based placement to a finishing place starting at 1.
            int placement = Race.Instance.GetPlacement(GameManager.Instance.PlayerCar) + 1;

            if(PhotonHelper.IsMatchmaking && placement == 1) {
                Profile profile = Profile.GetProfile();
                // Only first place in a matchmaking race counts as a win.
                profile.root["wins"] = profile.root.GetInt("wins", 0) + 1;
            }

            if(GameManager.Instance.Settings.ChestRequirements != null
              && GameManager.Instance.Settings.ChestRequirements.Validate(placement, time)) {
                // The expression 3 - placement maps first place to GOLD (2), second to SILVER (1)
                // and third to BRONZE (0).
                RandomizeChest((ChestController.ChestType)(3-placement));
            }else {
                ClearChest();
            }
        }
    }

    public void ClearChest() {
        // Resets any upgrade use so it does not carry into the next chest's roll.
        IntervalManager.Instance.GetInterval("chestBonus").ClearUse();

        SimpleJson.JsonObject data = new SimpleJson.JsonObject();
        data["chestType"] = (int)ChestController.ChestType.NOTHING;
        CloudPlayerPrefs.Instance.SetJson("raceChest", data);
        CloudPlayerPrefs.Instance.Save();
    }

    private void OnMultiplayerFinished(int placement) {
        placement++; //we count from zero.. let's fix this
        if(placement <= 3) {
            RandomizeChest((ChestController.ChestType)(3-placement));
        }else{
            ClearChest();
        }        
    }

    public void RandomizeChest(ChestController.ChestType type) {
        Debug.Log("give chest from race: " + type.ToString());
        if(type == ChestController.ChestType.NOTHING)
            return;

        ChestDef def = chestDefs[(int)type];

        bool boosted = false;
        // A use recorded by the reveal screen's upgrade button switches to the boosted definition
        // of the same chest type.
        if(IntervalManager.Instance.GetInterval("chestBonus").GetUsedCount() > 0) {
            Debug.Log("RandomizeChest: using bonus chest!");
            def = chestDefsBoosted[(int)type];
            boosted = true;
        }

        SimpleJson.JsonObject json = new SimpleJson.JsonObject();
        json["chestType"] = (int)type;
        
        // For example, a partChance of 70 gives a part on rolls 71 to 99 (29 in 100) and diamonds
        // otherwise.
        if(Random.Range(0, 100) > def.partChance) {
            CarManager.CarPartDef newPart = GiveRandomPart();
            json["part"] = 1;
            json["carName"] = newPart.car;
            json["partType"] = (int)newPart.part;
            json["isNew"] = (newPart.isNew) ? 1 : 0;
            json["carUnlocked"] = (newPart.carUnlocked) ? 1 : 0;
        }else{
            // premiumMax + 1 makes the maximum reachable, since the int overload of Random.Range
            // excludes its upper bound.
            int premium = Random.Range(def.premiumMin, def.premiumMax+1);
            CurrencyManager.Instance.UpdateCurrency(CurrencyManager.CurrencyType.HARD, premium);
            json["premiumGiven"] = premium;
        }
        json["boosted"] = (boosted) ? 1 : 0;

        int gold = Random.Range(def.goldMin, def.goldMax+1);
        // Currency is credited now, before the chest is shown, so the reveal only displays it.
        CurrencyManager.Instance.UpdateCurrency(CurrencyManager.CurrencyType.SOFT, gold);
        
        json["goldGiven"] = gold;

        CloudPlayerPrefs.Instance.SetJson("raceChest", json);

        // Consumes the upgrade so the next chest rolls from the normal table unless a new use is
        // recorded.
        IntervalManager.Instance.GetInterval("chestBonus").ClearUse();
    }

    /// <summary>
    /// Builds a weighted pool of parts and unlocks one pick. Usually the pool lists every part
    /// missing from cars the player's level allows, repeated to favour nearby cars. For example,
    /// one missing part on the next car (10 copies) and one on another car (5 copies) gives the
    /// next car 10 in 15 odds. On a duplicate roll, or when nothing is missing, each owned part of
    /// every allowed car is added once.
    /// </summary>
    public CarManager.CarPartDef GiveRandomPart() {
        List<CarManager.CarPartDef> partDefs = new List<CarManager.CarPartDef>();

        List<CarManager.CarPart> everyPart = new List<CarManager.CarPart>() {
            CarManager.CarPart.BODY,
            CarManager.CarPart.ENGINE,
            CarManager.CarPart.EXHAUST,
            CarManager.CarPart.NITROUS,
            CarManager.CarPart.TRANSMISSION
        };

        ExperienceManager.ExperienceLevel experience = ExperienceManager.Instance.GetExperienceLevel();
        
        // With duplicateChance at 25, rolls 26 to 99 (74 in 100) search for missing parts.
        bool lookForMissing = (Random.Range(0, 100) > duplicateChance);

        int currentCarIndex = CarManager.Instance.GetLatestCar();

        if(lookForMissing) {
            //create a list of all missing parts
            List<StoredCar> cars = CarManager.Instance.Cars;
            for(int i=0; i < cars.Count; i++) {

                if(experience.currentLevel >= cars[i].requiredLevel) {
                    List<CarManager.CarPart> parts = CarManager.Instance.GetCarParts(cars[i].prefabName);
                    // With five parts in everyPart, owning four means a missing one would complete
                    // the car; this flag is passed with each missing entry of that car.
                    bool allParts = parts.Count == 4;
                    foreach(CarManager.CarPart everyPartItem in everyPart) {
                        bool found = false;
                        foreach(CarManager.CarPart part in parts) {
                            if(part == everyPartItem) {
                                found = true;
                                break;
                            }
                        }

                        if(!found) {
                            int partChance = 5; //five times more likely to get a part from a car
                            // Neighbours are chosen by list position relative to the latest car
                            // index from CarManager.
                            if(i == currentCarIndex+1)
                                partChance = 10; //ten times more likely to get a part from the next car
                            if(i == currentCarIndex-1)
                                partChance = 7; //seven times more likely to get a part from the previous car

                            for(int p=0; p < partChance; p++) {
                                partDefs.Add(new CarManager.CarPartDef(cars[i].prefabName, everyPartItem, true, allParts));
                            }
                        }
                    }
                }
            }
        }

        if(!lookForMissing || partDefs.Count == 0) { //player has all the cars, give him a duplicate then
            foreach(StoredCar car in CarManager.Instance.Cars) {

                if(experience.currentLevel >= car.requiredLevel) {
                    List<CarManager.CarPart> parts = CarManager.Instance.GetCarParts(car.prefabName);
                    foreach(CarManager.CarPart part in parts) {
                        partDefs.Add(new CarManager.CarPartDef(car.prefabName, part, false, false));
                    }
                }
            }
        }

        int pick = Random.Range(0, partDefs.Count);

        // The pick is unlocked here, even for duplicates; RandomizeChest only records the result.
        CarManager.Instance.UnlockCarPart(partDefs[pick].car, partDefs[pick].part);

        Debug.Log("got a part from a chest: " + partDefs[pick].car + ": " + partDefs[pick].part);

        return partDefs[pick];
    }
}
