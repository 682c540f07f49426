/*
 * Shows one car at a time from a set of hidden instances stacked at carRoot's origin, while
 * carRoot spins. Previous and next buttons step through the cars without wrapping. Each step tries
 * to commit the car to CarManager and refreshes the stats and the lock or normal menu. Awake
 * builds the instances before OnEnable; each enable re-shows the player's selected car and
 * reapplies every car's selected skin.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using TMPro;

public class CarSelectorSwap : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public Transform carRoot;
    public TextMeshProUGUI carName;
    string currentCar;

    public StatsItem speedBar;
    public StatsItem accelerationBar;
    public StatsItem handlingBar;
    public StatsItem nitroBar;
    public StatsItem offroadBar;

    private GarageController garage;
    public Camera UICamera;

    void Awake()
    {
        garage = GetComponentInParent<GarageController>();
        LoadCars();
    }

    public void OnEnable()
    {
        // Re-reads the selection on every enable, so the view matches any change made elsewhere
        // while it was hidden.
        currentCar = CarManager.Instance.GetSelectedCar().prefabName;
        SelectCar(GetCarID(currentCar));
        UpdateCarMenu(currentCarID);
        UpdateSkins();
    }

    /// <summary>
    /// Skins may have changed since the instances were built, so each car's texture is set again
    /// from its currently selected skin.
    /// </summary>
    public void UpdateSkins()
    {
        for (int i = 0; i < cars.Count; i++)
        {
            MeshRenderer mr = cars[i].GetComponent<StoredCar>().CarMesh.GetComponent<MeshRenderer>();
            Material mat = new Material(mr.material);
            mat.SetTexture("_MainTex", Resources.Load<Texture>("CarTextures/" + cars[i].GetComponent<StoredCar>().GetSelectedSkin().textureName));
            // The copy made for the previous opening is this renderer's own and goes with it.
            Destroy(mr.material);
            mr.material = mat;
        }
    }

    /// <summary>
    /// Falls back to index 0 when no car has that prefab name.
    /// </summary>
    public int GetCarID(string prefabName)
    {
        for (int i = 0; i < cars.Count; i++)
        {
            if (cars[i].GetComponent<StoredCar>().prefabName == prefabName)
            {
                return i;
            }
        }

        return 0;
    }

    public void HideCars()
    {
        for (int i = 0; i < cars.Count; i++)
        {
            cars[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Clamping stops previous at the first car and next at the last; there is no wrap-around. It
    /// also makes sure exactly one instance is active.
    /// </summary>
    public void SelectCar(int carID)
    {
        carID =  Mathf.Clamp(carID, 0, cars.Count-1);
        currentCarID = carID;
        currentCar = cars[carID].GetComponent<StoredCar>().prefabName;

        HideCars();
        cars[carID].gameObject.SetActive(true);
    }
    
    List<Transform> cars = new List<Transform>();
    private void LoadCars()
    {
        List<StoredCar> cars = CarManager.Instance.Cars;
        for (int i = 0; i < cars.Count; i++)
        {
            GameObject temp = Instantiate(cars[i].gameObject) as GameObject;

            foreach (TireController tc in temp.GetComponentsInChildren<TireController>(false))
            {
                tc.enabled = false;
            }

            MeshRenderer mr = temp.GetComponent<StoredCar>().CarMesh.GetComponent<MeshRenderer>();
            Material mat = new Material(mr.material);
            mat.SetTexture("_MainTex", Resources.Load<Texture>("CarTextures/" + cars[i].GetSelectedSkin().textureName));
            mr.material = mat;

            temp.transform.SetParent(carRoot, false);
            // Every instance sits at the same origin; only the active one is visible.
            temp.transform.localPosition = new Vector3(0, 0, 0);
            temp.transform.localRotation = Quaternion.Euler(new Vector3(0, 140, 0));

            GameObject shadow = new GameObject();
            SpriteRenderer spriteRend = shadow.AddComponent<SpriteRenderer>();
            spriteRend.sprite = cars[i].shadowSprite;
            spriteRend.color = new Color(0, 0, 0, 0.35f);

            shadow.transform.parent = temp.transform;
            shadow.transform.localPosition = new Vector3(0, -0.6f, 0);
            shadow.transform.localRotation = Quaternion.Euler(new Vector3(90, 0, 0));
            shadow.transform.localScale = Vector3.one * 11;

            foreach (Transform t in temp.GetComponentsInChildren<Transform>(false))
            {
                t.gameObject.layer = LayerMask.NameToLayer("Players");//so that skids are hidden and lights from cars are not visible
            }

            temp.gameObject.SetActive(false);
            this.cars.Add(temp.transform);
        }
    }

    void Update()
    {
        // Spins all cars together at 100 degrees per second by rotating their common parent.
        carRoot.Rotate(new Vector3(0, 100 * Time.deltaTime, 0));
    }

    StoredCar selectedCar;
    public StoredCar GetSelectedCar()
    {
        return selectedCar;
    }
    
    /// <summary>
    /// Commits the shown car only if the player's level meets its requirement and it has at least 5
    /// parts. A locked car is still shown, but the stored selection stays unchanged.
    /// </summary>
    public bool TrySelectCar()
    {
        StoredCar car = cars[currentCarID].GetComponent<StoredCar>();
        if (ExperienceManager.Instance.GetExperienceLevel().currentLevel >= car.requiredLevel)
        {
            List<CarManager.CarPart> parts = CarManager.Instance.GetCarParts(currentCar);
            if (parts.Count >= 5)
            {
                CarManager.Instance.SelectCar(car);
                Debug.Log("selected car: " + car.prefabName);
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Fills the stat bars from default, max, stored upgrade count and total count, then shows the
    /// lock menu when the car has fewer than 5 parts and the normal menu otherwise.
    /// </summary>
    public void UpdateCarMenu(int ID)
    {
        selectedCar = cars[ID].GetComponent<StoredCar>();

        CarProperties.Values upgrades = CarManager.Instance.GetUpgrades(selectedCar, selectedCar.prefabName);

        speedBar.UpdateStats(selectedCar.defaultValues.normalMaxSpeed, selectedCar.maxValues.normalMaxSpeed, CloudPlayerPrefs.Instance.GetInt(selectedCar.prefabName + "speedCount", 0), selectedCar.speedCount);
        accelerationBar.UpdateStats(selectedCar.defaultValues.acceleration, selectedCar.maxValues.acceleration, CloudPlayerPrefs.Instance.GetInt(selectedCar.prefabName + "accelerationCount", 0), selectedCar.accelerationCount);
        handlingBar.UpdateStats(selectedCar.defaultValues.turnSpeed, selectedCar.maxValues.turnSpeed, CloudPlayerPrefs.Instance.GetInt(selectedCar.prefabName + "handlingCount", 0), selectedCar.handlingCount);
        nitroBar.UpdateStats(selectedCar.defaultValues.boostPerSecond, selectedCar.maxValues.boostPerSecond, CloudPlayerPrefs.Instance.GetInt(selectedCar.prefabName + "nitroCount", 0), selectedCar.nitroCount);
        offroadBar.UpdateStats(selectedCar.defaultValues.offroad, selectedCar.maxValues.offroad, CloudPlayerPrefs.Instance.GetInt(selectedCar.prefabName + "offroadCount", 0), selectedCar.offroadCount);

        List<CarManager.CarPart> parts = CarManager.Instance.GetCarParts(selectedCar.prefabName);
        if (parts.Count < 5)
        {
            garage.SetLockMenu();
            if (ExperienceManager.Instance.GetExperienceLevel().currentLevel >= selectedCar.requiredLevel)
            {
                carUnlock.UpdateParts(selectedCar.prefabName);
            }
        }
        else
        {
            garage.SetNormalMenu();
        }

        carName.text = selectedCar.carDisplayName;
    }
    
    public CarUnlockMenuController carUnlock;

    int currentCarID;
    /// <summary>
    /// Steps back one car, tries to commit it, then refreshes the menu for it whether or not the
    /// commit succeeded.
    /// </summary>
    public void OnPreviousButton()
    {
        SelectCar(currentCarID - 1);
        TrySelectCar();
        UpdateCarMenu(currentCarID);
    }
    public void OnNextButton()
    {
        SelectCar(currentCarID + 1);
        TrySelectCar();
        UpdateCarMenu(currentCarID);
    }

    //Drag support
    public void OnBeginDrag(PointerEventData eventData)
    {
    }
    public void OnDrag(PointerEventData eventData)
    {
    }
    public void OnEndDrag(PointerEventData eventData)
    {
    }
}
