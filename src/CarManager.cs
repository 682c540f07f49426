/*
 * Runs the car catalogue. Part unlocks live in CloudPlayerPrefs as one int per car and part, and
 * the chosen car is written to PlayerPrefs and the profile. Awake publishes the instance, and
 * Start grants the starting car once per save. SpawnCar creates a base physics car, networked
 * inside a Photon room; AttachToCar then loads the named car prefab, moves its children onto the
 * base car, and wires up tires, sounds, shadow, skin and effects. Upgrades are lerped between a
 * car's default and max values, using saved upgrade counts for the player or difficulty for bots.
 */
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Handles cars including unlocking, spawning, and attaching 3D mesh to the player.
/// </summary>
public class CarManager : MonoBehaviour
{
    public GameObject BaseCar;
    public Sprite DefaultIcon;
    /// <summary>
    /// List order matters: GetLatestCar returns an index into this list, and SimilarCars picks
    /// neighbouring cars by position.
    /// </summary>
    public List<StoredCar> Cars = new List<StoredCar>();
    /// <summary>
    /// Indexed by the CarPart value, so entries must follow the enum order ENGINE, TRANSMISSION,
    /// EXHAUST, NITROUS, BODY.
    /// </summary>
    public List<Sprite> partIcons = new List<Sprite>();

    public enum CarPart
    {
        ENGINE,
        TRANSMISSION,
        EXHAUST,
        NITROUS,
        BODY,
    }

    string startingCar = "1.Mini";

    public static CarManager Instance { get; private set; }

    /// <summary>
    /// GetCarParts can return at most the five parts, so a count of five means every part of that
    /// car is unlocked.
    /// </summary>
    public int GetUnlockedCarCount()
    {
        int amount = 0;
        for (int i = 0; i < Cars.Count; i++)
        {
            if (GetCarParts(Cars[i].prefabName).Count >= 5)
            {
                amount++;
            }
        }
        return amount;
    }

    void Awake()
    {
        Instance = this;
    }
    void Start()
    {
        UnlockFirstCar();
    }

    /// <summary>
    /// Returns the last list index whose required level the player has reached. With required
    /// levels 1, 3 and 5 and player level 4, it returns 1; if no level is reached, it still returns
    /// 0.
    /// </summary>
    public int GetLatestCar()
    {
        int latest = 0;
        ExperienceManager.ExperienceLevel levelInfo = ExperienceManager.Instance.GetExperienceLevel();
        for (int i = 0; i < Cars.Count; i++)
        {
            if (levelInfo.currentLevel >= Cars[i].requiredLevel)
            {
                latest = i;
            }
        }
        return latest;
    }

    public void UnlockFirstCar()
    {
        // The firstCar flag is set before the unlocks, so the starter car is granted only once per
        // saved profile.
        if (CloudPlayerPrefs.Instance.GetInt("firstCar", 0) == 0)
        {
            CloudPlayerPrefs.Instance.SetInt("firstCar", 1);
            Instance.UnlockCarPart(startingCar, CarPart.BODY);
            Instance.UnlockCarPart(startingCar, CarPart.ENGINE);
            Instance.UnlockCarPart(startingCar, CarPart.EXHAUST);
            Instance.UnlockCarPart(startingCar, CarPart.NITROUS);
            Instance.UnlockCarPart(startingCar, CarPart.TRANSMISSION);
            SelectCar(startingCar);
            CloudPlayerPrefs.Instance.Save();
        }
    }

    public ArcadeCarController SpawnCar(string carName, int skin, Vector3 pos, Quaternion rot, ArcadeCarController.CarType type, float difficulty)
    {
        ArcadeCarController car = null;
        // Inside a Photon room the car is created through PhotonNetwork by prefab name, so other
        // clients get it too; offline, a plain local copy is made.
        if (PhotonNetwork.room != null)
        {
            car = PhotonNetwork.Instantiate(BaseCar.name, pos, rot, 0).GetComponent<ArcadeCarController>();
        }
        else
        {
            car = Instantiate(BaseCar, pos, rot).GetComponent<ArcadeCarController>();
        }
        car.carType = type;
        AttachToCar(car, carName, skin, difficulty);
        return car;
    }

    public void AttachToCar(ArcadeCarController baseCar, string carName, int skin, float difficulty)
    {
        AttachToCar(baseCar, carName, carName, skin, difficulty);
    }

    public Sprite GetPartSprite(CarPart partType)
    {
        return partIcons[(int)partType];
    }

    //Equips a car model to a physix controller
    public void AttachToCar(ArcadeCarController baseCar, string carName, string textureName, int skin, float difficulty)
    {
        // A temporary instance of the Resources prefab Cars/<carName> supplies the parts; its
        // children are moved onto the base car below, and the emptied object is destroyed at the
        // end.
        GameObject stored = GameObject.Instantiate(Resources.Load<GameObject>("Cars/" + carName));
        StoredCar storedCar = stored.GetComponent<StoredCar>();

        Rigidbody baseRigidbody = baseCar.GetComponent<Rigidbody>();
        // Only consulted for remote cars.
        bool showPlayerName = SettingsManager.GetString("playernames") == "On";

        baseRigidbody.mass = storedCar.Mass;
        //Movement
        if(baseCar.IsLocal())
        {
            // A global upgrade override is used once and then cleared, so the next spawn falls
            // back to saved or difficulty-based upgrades.
            if (GameManager.GlobalSettings.CarUpgrades != null)
            {
                Debug.Log("Using overrided car upgrades!");
                baseCar.SetUpgrades(GameManager.GlobalSettings.CarUpgrades);
                GameManager.GlobalSettings.CarUpgrades = null;
            }
            else
            {
                // Players get upgrades from saved counts and bots get them from difficulty; a
                // local car of any other type keeps whatever upgrades it already had.
                if (baseCar.IsPlayer())
                    baseCar.SetUpgrades(GetUpgrades(storedCar, carName));
                else if (baseCar.IsBot())
                {
                    Debug.Log("Use bot upgrade: " + difficulty);
                    baseCar.SetUpgrades(GetUpgrades(storedCar, carName, difficulty));
                }
            }
            MultiplayerCar multiplayerCar = baseCar.GetComponent<MultiplayerCar>();
            if (multiplayerCar != null && baseCar.IsPlayer())
            {
                multiplayerCar.PlayerName.text = "You";
                multiplayerCar.PlayerName.gameObject.SetActive(true);
            }
        }
        else
        {
            // Remote cars get no upgrades here; they only show the owner's name when the
            // playernames setting is On.
            MultiplayerCar multiplayerCar = baseCar.GetComponent<MultiplayerCar>();
            if(multiplayerCar != null && showPlayerName)
            {
                multiplayerCar.PlayerName.text = baseCar.GetUsername();
                multiplayerCar.PlayerName.gameObject.SetActive(true);
            }
        }

        //Tires
        baseCar.tires.Clear();
        // Tires are gathered and given the base car's rigidbody while they are still under the
        // stored car, because the following loop empties the stored car.
        foreach (TireController tire in storedCar.GetComponentsInChildren<TireController>())
        {
            tire.rigidbody = baseRigidbody;
            tire.car = baseCar;
            baseCar.tires.Add(tire);
        }

        // Walks backwards because each SetParent removes the child and shifts the remaining
        // indices. Passing false keeps local offsets, so parts sit on the base car as they did on
        // the prefab.
        for (int i = storedCar.transform.childCount - 1; i >= 0; i--)
        {
            Transform child = storedCar.transform.GetChild(i);
            child.SetParent(baseCar.transform, false);
        }

        // Looked up after the move, so a sound controller brought over from the prefab can be
        // found.
        baseCar.carSounds = baseCar.GetComponentInChildren<CarSoundController>();
        baseCar.carSounds.car = baseCar;
        baseCar.carSounds.Init();


        //Models
        baseCar.model = storedCar.CarMesh.parent;
        baseCar.GetComponentInChildren<CarShadow>().shadowModel = storedCar.ShadowMesh.gameObject;
        storedCar.ShadowMesh.gameObject.SetActive(true);

        var meshRenderer = baseCar.model.GetComponentInChildren<MeshRenderer>();
        // The skin texture goes on a new material copy, so other cars built from the same prefab
        // keep their own skins; skin must be a valid index into Textures.
        Material material = new Material(meshRenderer.material);
        material.SetTexture("_MainTex", Resources.Load<Texture>("CarTextures/" + storedCar.Textures[skin].textureName));
        meshRenderer.material = material;

        CarEffectsController effects = baseCar.GetComponent<CarEffectsController>();
        // Rear effects and tire marks take the first two tires, so the prefab's TireController
        // order decides which wheels count as rear.
        effects.rearLeft = baseCar.tires[0];
        effects.rearRight = baseCar.tires[1];
        effects.visibilityHelper = baseCar.model.GetComponentInChildren<CarVisibilityHelper>();

        TireMarkGenerator[] generators = baseCar.GetComponentsInChildren<TireMarkGenerator>();
        // Generators found in the hierarchy take priority; otherwise the car's own
        // TireMarkGenerators array is used. Either source must hold at least two.
        if (generators.Length > 0)
        {
            generators[0].tire = baseCar.tires[0];
            generators[1].tire = baseCar.tires[1];
        }
        else
        {
            baseCar.TireMarkGenerators[0].tire = baseCar.tires[0];
            baseCar.TireMarkGenerators[1].tire = baseCar.tires[1];
        }

        baseCar.SetStoredCar(storedCar);
        GameObject.Destroy(stored);
    }
    /// <summary>
    /// Each stat moves from its default to its max by saved count over the car's total steps;
    /// handling drives three stats and nitro drives two. With speedCount 4 and 2 saved, max speed
    /// lands halfway. Mathf.Lerp clamps the fraction, so counts past the total stay at max.
    /// </summary>
    public CarProperties.Values GetUpgrades(StoredCar car, string carName)
    {
        return new CarProperties.Values()
        {
            normalMaxSpeed = Mathf.Lerp(car.defaultValues.normalMaxSpeed, car.maxValues.normalMaxSpeed, (float)CloudPlayerPrefs.Instance.GetInt(carName + "speedCount", 0) / (float)car.speedCount),
            acceleration = Mathf.Lerp(car.defaultValues.acceleration, car.maxValues.acceleration, (float)CloudPlayerPrefs.Instance.GetInt(carName + "accelerationCount", 0) / (float)car.accelerationCount),
            driftFriction = Mathf.Lerp(car.defaultValues.driftFriction, car.maxValues.driftFriction, (float)CloudPlayerPrefs.Instance.GetInt(carName + "handlingCount", 0) / (float)car.handlingCount),
            normalfriction = Mathf.Lerp(car.defaultValues.normalfriction, car.maxValues.normalfriction, (float)CloudPlayerPrefs.Instance.GetInt(carName + "handlingCount", 0) / (float)car.handlingCount),
            turnSpeed = Mathf.Lerp(car.defaultValues.turnSpeed, car.maxValues.turnSpeed, (float)CloudPlayerPrefs.Instance.GetInt(carName + "handlingCount", 0) / (float)car.handlingCount),
            boostMaxSpeed = Mathf.Lerp(car.defaultValues.boostMaxSpeed, car.maxValues.boostMaxSpeed, (float)CloudPlayerPrefs.Instance.GetInt(carName + "nitroCount", 0) / (float)car.nitroCount),
            boostPerSecond = Mathf.Lerp(car.defaultValues.boostPerSecond, car.maxValues.boostPerSecond, (float)CloudPlayerPrefs.Instance.GetInt(carName + "nitroCount", 0) / (float)car.nitroCount),
            offroad = Mathf.Lerp(car.defaultValues.offroad, car.maxValues.offroad, (float)CloudPlayerPrefs.Instance.GetInt(carName + "offroadCount", 0) / (float)car.offroadCount),
        };
    }

    /// <summary>
    /// Bots start from 75% of each default, floored at 0, and lerp toward max by t. A default speed
    /// of 20, a max of 30 and t of 0.5 give lerp(15, 30, 0.5) = 22.5.
    /// </summary>
    public CarProperties.Values GetUpgrades(StoredCar car, string carName, float t)
    {
        CarProperties.Values data = new CarProperties.Values();
        float baseMulti = 0.75f;
        data.normalMaxSpeed = Mathf.Lerp(Mathf.Max(0, baseMulti * car.defaultValues.normalMaxSpeed), car.maxValues.normalMaxSpeed, t);
        data.acceleration = Mathf.Lerp(Mathf.Max(0, baseMulti * car.defaultValues.acceleration), car.maxValues.acceleration, t);
        data.driftFriction = Mathf.Lerp(Mathf.Max(0, baseMulti * car.defaultValues.driftFriction), car.maxValues.driftFriction, t);
        data.normalfriction = Mathf.Lerp(Mathf.Max(0, baseMulti * car.defaultValues.normalfriction), car.maxValues.normalfriction, t);
        data.turnSpeed = Mathf.Lerp(Mathf.Max(0, baseMulti * car.defaultValues.turnSpeed), car.maxValues.turnSpeed, t);
        data.boostMaxSpeed = Mathf.Lerp(Mathf.Max(0, baseMulti * car.defaultValues.boostMaxSpeed), car.maxValues.boostMaxSpeed, t);
        data.boostPerSecond = Mathf.Lerp(Mathf.Max(0, baseMulti * car.defaultValues.boostPerSecond), car.maxValues.boostPerSecond, t);
        data.offroad = Mathf.Lerp(Mathf.Max(0, baseMulti * car.defaultValues.offroad), car.maxValues.offroad, t);
        return data;
    }

    # region CarParts
    [System.Serializable]
    public class CarPartDef
    {
        public string car;
        public CarPart part;
        public bool isNew; // If the part should have the new sign on it.
        public bool carUnlocked;

        public CarPartDef(string car, CarPart part, bool isNew, bool carUnlocked)
        {
            this.car = car;
            this.part = part;
            this.isNew = isNew;
            this.carUnlocked = carUnlocked;
        }
    }
    /// <summary>
    /// Keys are the car name followed by the part name, such as 1.MiniENGINE. Any stored value
    /// above 0 counts as unlocked, and parts come back in enum order.
    /// </summary>
    public List<CarPart> GetCarParts(string carName)
    {
        List<CarPart> returnParts = new List<CarPart>();
        if (CloudPlayerPrefs.Instance.GetInt(carName + CarPart.ENGINE.ToString(), 0) > 0)
        {
            returnParts.Add(CarPart.ENGINE);
        }
        if (CloudPlayerPrefs.Instance.GetInt(carName + CarPart.TRANSMISSION.ToString(), 0) > 0)
        {
            returnParts.Add(CarPart.TRANSMISSION);
        }
        if (CloudPlayerPrefs.Instance.GetInt(carName + CarPart.EXHAUST.ToString(), 0) > 0)
        {
            returnParts.Add(CarPart.EXHAUST);
        }
        if (CloudPlayerPrefs.Instance.GetInt(carName + CarPart.NITROUS.ToString(), 0) > 0)
        {
            returnParts.Add(CarPart.NITROUS);
        }
        if (CloudPlayerPrefs.Instance.GetInt(carName + CarPart.BODY.ToString(), 0) > 0)
        {
            returnParts.Add(CarPart.BODY);
        }
        return returnParts;
    }

    public void UnlockCarPart(string carName, CarPart part)
    {
        // Saves after every unlock, so UnlockFirstCar writes storage five times before its own
        // save.
        CloudPlayerPrefs.Instance.SetInt(carName + part.ToString(), 1);
        CloudPlayerPrefs.Instance.Save();
    }
    #endregion
    #region Cars
    public List<string> GetCarNames()
    {
        List<string> names = new List<string>();
        foreach (StoredCar car in Cars)
        {
            names.Add(car.prefabName);
        }
        return names;
    }

    /// <summary>
    /// Linear search by prefabName; returns null for an unknown name, which GetSelectedCar passes
    /// on to its caller.
    /// </summary>
    public StoredCar FindCar(string carName)
    {
        foreach (StoredCar car in Cars)
        {
            if (car.prefabName == carName)
            {
                return car;
            }
        }
        return null;
    }

    /// <summary>
    /// Picks count random cars, with repeats allowed, from a window of up to five list positions.
    /// Lower difficulty starts the window further below the given car.
    /// </summary>
    public List<StoredCar> SimilarCars(string carName, int count, float difficulty)
    {
        float t = 1 - difficulty;
        StoredCar currentCar = FindCar(carName);
        int index = Cars.IndexOf(currentCar);
        int range = 2;
        // With 10 cars, the car at index 5 and difficulty 0.5: t of 0.5 gives a shift of 1, so
        // minIndex is 4 and maxIndex is 8. An unknown car has index -1 and clamps to 0.
        int minIndex = Mathf.Clamp(index - (int)(range * t), 0, Cars.Count - 1 - range);
        int maxIndex = Mathf.Min(minIndex + range * 2, Cars.Count - 1);

        List<StoredCar> returnCars = new List<StoredCar>();

        for (int i = 0; i < count; i++)
        {
            // The int overload of Random.Range excludes its upper bound, hence maxIndex + 1.
            returnCars.Add(Cars[Random.Range(minIndex, maxIndex + 1)]);
        }

        return returnCars;
    }

    public void SelectCar(string carName)
    {
        // Stored both in the profile and in local PlayerPrefs; GetSelectedCar reads only the
        // PlayerPrefs copy.
        ProfileHelper.SetObject("car", carName, false);
        PlayerPrefs.SetString("selected_car", carName);
        PlayerPrefs.Save();
    }

    public void SelectCar(StoredCar car)
    {
        SelectCar(car.prefabName);
    }

    public StoredCar GetSelectedCar()
    {
        // Falls back to 1.Mini, the same car that UnlockFirstCar grants and selects.
        string selectedCarName = PlayerPrefs.GetString("selected_car", "1.Mini");
        return FindCar(selectedCarName);
    }
    #endregion
}
