/*
 * Lays out an instance of every car in a horizontal row under carRoot and lets the player scroll
 * through them by dragging or flicking. During a drag the row follows the pointer. When the drag
 * ends, the last pointer deltas become a velocity that decays in Update. Once the motion slows,
 * the row snaps to the nearest car, which spins and grows while the others ease back. Each time
 * the centred car changes, the stats bars and the locked or normal garage menu are refreshed. A
 * short tap inside TapSelectArea tries to make the centred car the player's selection.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using TMPro;

public class CarSelector : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public Transform carRoot;
    /// <summary>
    /// Scroll speed along carRoot.right, set by a flick and decayed each frame in Update.
    /// </summary>
    private float moveVelocity;
    private float xTo;
    public TextMeshProUGUI carName;
    private string currentCar;
    /// <summary>
    /// True while a drag is in progress; Update skips all inertia, snapping and tap handling during
    /// that time.
    /// </summary>
    private bool hold;

    public StatsItem speedBar;
    public StatsItem accelerationBar;
    public StatsItem handlingBar;
    public StatsItem nitroBar;
    public StatsItem offroadBar;

    private GarageController garage;

    public Camera UICamera;
    public RectTransform TapSelectArea;
    private Vector3 startTap;

    /// <summary>
    /// Horizontal pointer deltas in pixels, one per drag event, used to compute the flick speed.
    /// </summary>
    List<float> velocityList = new List<float>();

    void Start()
    {
        garage = GetComponentInParent<GarageController>();
        currentCar = CarManager.Instance.GetSelectedCar().prefabName;
        LoadCars();

        // Shifting carRoot by minus a car's local x puts that car at the root's origin, so the row
        // starts centred on the selected car.
        for (int i = 0; i < cars.Count; i++)
        {
            if (cars[i].GetComponent<StoredCar>().prefabName == currentCar)
            {
                carRoot.localPosition = new Vector3(-cars[i].localPosition.x, 0, 0);
            }
        }
    }

    public void OnEnable()
    {
        // Resetting to -1 makes the first settled frame after enabling refresh the menu, even if
        // the same car is centred.
        previousID = -1;
    }

    List<Transform> cars = new List<Transform>();
    private void LoadCars()
    {
        // Integer division centres the row. For example, with 5 cars Count / 2 is 2, giving x
        // positions -16, -8, 0, 8, 16.
        float gap = 8;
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
            temp.transform.localPosition = new Vector3((i - cars.Count / 2) * gap, 0, 0);
            temp.transform.localRotation = Quaternion.Euler(new Vector3(0, 140, 0));

            GameObject shadow = new GameObject();
            SpriteRenderer spriteRend = shadow.AddComponent<SpriteRenderer>();
            spriteRend.sprite = cars[i].shadowSprite;
            spriteRend.color = new Color(0, 0, 0, 0.35f);

            shadow.transform.parent = temp.transform;
            shadow.transform.localPosition = new Vector3(0, -0.6f, 0);
            shadow.transform.localRotation = Quaternion.Euler(new Vector3(90, 0, 0));
            // The shadow is a dark, 35% opaque sprite laid flat under the car.
            shadow.transform.localScale = Vector3.one * 11;

            foreach (Transform t in temp.GetComponentsInChildren<Transform>(false))
            {
                t.gameObject.layer = LayerMask.NameToLayer("Players");//so that skids are hidden and lights from cars are not visible
            }

            this.cars.Add(temp.transform);
        }
    }

    void Update()
    {
        if (!hold)
        {
            Vector3 move = Vector3.Project(new Vector3(moveVelocity * Time.deltaTime, 0, 0), carRoot.right);
            carRoot.position += move;

            // Exponential decay: each frame removes about 3 * deltaTime of the remaining velocity.
            moveVelocity = Mathf.Lerp(moveVelocity, 0, Time.deltaTime * 3);

            CenterOnClosestCar();
            LimitMove();


            // A press starts a possible tap. The release counts as a tap only if the pointer moved
            // less than 10 pixels and ended inside TapSelectArea.
            if (Input.GetMouseButtonDown(0))
            {
                startTap = Input.mousePosition;
            }
            else if (Input.GetMouseButtonUp(0) &&
                    Vector3.Distance(startTap, Input.mousePosition) < 10 &&
                    RectTransformUtility.RectangleContainsScreenPoint(TapSelectArea, Input.mousePosition, UICamera))
            {
                OnTap();
            }

        }
    }

    private void OnTap()
    {
        TrySelectCar();
    }

    StoredCar selectedCar;
    public StoredCar GetSelectedCar()
    {
        return selectedCar;
    }
    /// <summary>
    /// Past either end of the row, velocity decays at twice the normal rate. The x check is flipped
    /// because carRoot moves opposite to its cars.
    /// </summary>
    public void LimitMove()
    {
        if (carRoot.localPosition.x > -cars[0].localPosition.x)
        {
            moveVelocity = Mathf.Lerp(moveVelocity, 0, Time.deltaTime * 6);
        }
        if (carRoot.localPosition.x < -cars[cars.Count - 1].localPosition.x)
        {
            moveVelocity = Mathf.Lerp(moveVelocity, 0, Time.deltaTime * 6);
        }
    }
    /// <summary>
    /// Beyond the ends the row follows the pointer at 0.3 of its movement, inside it at 0.75, so
    /// overscroll feels resistant.
    /// </summary>
    public float DragSpeed()
    {
        if (carRoot.localPosition.x > -cars[0].localPosition.x ||
            carRoot.localPosition.x < -cars[cars.Count - 1].localPosition.x)
        {
            return 0.3f;
        }
        else
        {
            return 0.75f;
        }
    }
    
    int previousID;
    /// <summary>
    /// A car is selected only if the player's level meets its requirement and it has at least 5
    /// parts; otherwise nothing changes and the method returns false.
    /// </summary>
    public bool TrySelectCar()
    {
        int ID = FindClosestCar();
        StoredCar car = cars[ID].GetComponent<StoredCar>();
        if (ExperienceManager.Instance.GetExperienceLevel().currentLevel >= car.requiredLevel)
        {
            List<CarManager.CarPart> parts = CarManager.Instance.GetCarParts(car.prefabName);
            if (parts.Count >= 5)
            {
                CarManager.Instance.SelectCar(car);
                Debug.Log("selected car: " + car.prefabName);

                UpdateCarMenu(ID);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the index of the car whose centred position -x is nearest carRoot's x. On a tie the
    /// lower index wins, and an empty list gives 0.
    /// </summary>
    public int FindClosestCar()
    {
        float minDist = float.MaxValue;
        int minID = 0;
        for (int i = 0; i < cars.Count; i++)
        {
            float dist = Mathf.Abs(carRoot.localPosition.x - -cars[i].localPosition.x);
            if (dist < minDist)
            {
                minDist = dist;
                minID = i;
            }
        }

        return minID;
    }

    public void CenterOnClosestCar()
    {
        int ID = FindClosestCar();
        xTo = -cars[ID].localPosition.x;

        // The snap and the spin only start once the speed is below 5, so a flick carries on past
        // several cars before settling.
        if (Mathf.Abs(moveVelocity) < 5)
        {
            carRoot.localPosition = Vector3.Lerp(carRoot.localPosition, new Vector3(xTo, 0, 0), Time.deltaTime * 6);
        }
        
        for (int i = 0; i < cars.Count; i++)
        {
            if (i == ID && Mathf.Abs(moveVelocity) < 5)
            {
                cars[i].Rotate(new Vector3(0, 100 * Time.deltaTime, 0));
                cars[i].localScale = Vector3.Lerp(cars[i].localScale, Vector3.one * 1.28f, Time.deltaTime * 6);

                // The menu is refreshed only when the centred car changes; previousID records the
                // last car shown.
                if (previousID != ID)
                {
                    UpdateCarMenu(ID);
                }
            }
            else
            {
                cars[i].localRotation = Quaternion.Slerp(cars[i].localRotation, Quaternion.Euler(new Vector3(0, 140, 0)), Time.deltaTime * 3);
                cars[i].localScale = Vector3.Lerp(cars[i].localScale, Vector3.one * 0.85f, Time.deltaTime * 3);
            }
        }

    }

    /// <summary>
    /// Fills the five stat bars with the car's default value, its max value, the stored upgrade
    /// count (read under the car's prefab name plus a stat suffix, the same keys CarUpgradeManager
    /// uses) and the total count. It then shows the lock menu when the car has fewer than 5 parts,
    /// or the normal menu otherwise.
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
            // Part progress is only shown for a locked car whose level requirement is already met.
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
        previousID = ID;
    }

    public CarUnlockMenuController carUnlock;

    //Drag support
    public void OnBeginDrag(PointerEventData eventData)
    {
        hold = true;
        velocityList.Clear();
    }
    public void OnDrag(PointerEventData eventData)
    {
        // Reads a Camera from this same GameObject, so the selector has to sit on the camera.
        Camera cam = GetComponent<Camera>();

        // The pointer's previous and current screen positions are projected at the near clip
        // plane, so their world x difference turns pixels into world movement.
        Vector3 screenBefore = eventData.position - eventData.delta; screenBefore.z = cam.nearClipPlane;
        Vector3 screenCurrent = eventData.position; screenCurrent.z = cam.nearClipPlane;

        Vector3 prev = cam.ScreenToWorldPoint(screenBefore);
        Vector3 current = cam.ScreenToWorldPoint(screenCurrent);

        Vector3 move = Vector3.Project(new Vector3((current - prev).x * DragSpeed(), 0, 0), carRoot.right);
        carRoot.position += move;

        velocityList.Add(eventData.delta.x);
    }
    public void OnEndDrag(PointerEventData eventData)
    {
        float avgVelx = 0;
        // Averages up to five of the latest deltas, from the sixth-last through the second-last.
        // With 10 samples, indices 4 to 8 are summed and divided by 5.
        for (int i = Mathf.Clamp(velocityList.Count - 6, 0, velocityList.Count); i < velocityList.Count-1; i++)
        {
            avgVelx += velocityList[i];
        }
        avgVelx /= Mathf.Min(5, velocityList.Count);

        // Half the average pixel delta becomes the starting scroll velocity that Update decays.
        moveVelocity = avgVelx * 0.5f;
        hold = false;
    }
}
