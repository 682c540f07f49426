/*
 * Spins a stand of scene cars and lets buttons cycle through them. Only one car is active at a
 * time, its default stats fill five bar images, and each change also sets the selection in
 * CarManager. Start opens on the car whose GameObject name matches the selected car's prefab name,
 * or on the first car if none matches.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class CarStandController : MonoBehaviour 
{
    public List<GameObject> cars = new List<GameObject>();
    public float rotateSpeed = 20;

    public Image speed;
    public Image accel;
    public Image handling;
    public Image nitro;
    public Image offroad;

    private int currentCar;

	// Use this for initialization
	void Start () 
    {
        for (int i = 0; i < cars.Count; i ++)
        {
            if (cars[i].GetComponent<StoredCar>().name == CarManager.Instance.GetSelectedCar().prefabName)
            {
                currentCar = i;
                break;
            }
        }

        SelectCar();
    }

    // Update is called once per frame
    void Update()
    {
        // Rotates this whole stand, turning whichever car is active, at rotateSpeed degrees per
        // second.
        transform.Rotate(new Vector3(0, rotateSpeed * Time.deltaTime,0));
    }

    /// <summary>
    /// Wraps from the last car back to the first; PreviousCar wraps the other way.
    /// </summary>
    public void NextCar()
    {
        currentCar++;
        if (currentCar >= cars.Count)
        {
            currentCar = 0;
        }
        SelectCar();
    }
    public void PreviousCar()
    {
        currentCar--;
        if (currentCar < 0)
        {
            currentCar = (cars.Count-1);
        }
        SelectCar();
    }

    /// <summary>
    /// Deactivating every car before activating one keeps exactly one visible. The default stat
    /// values are written straight into Image.fillAmount, which Unity limits to 0 to 1.
    /// </summary>
    public void SelectCar()
    {
        for (int i = 0; i < cars.Count; i ++)
        {
            cars[i].SetActive(false);
        }

        cars[currentCar].SetActive(true);

        StoredCar car = cars[currentCar].GetComponent<StoredCar>();
        speed.fillAmount = car.defaultValues.normalMaxSpeed;
        accel.fillAmount = car.defaultValues.acceleration;
        handling.fillAmount = car.defaultValues.turnSpeed;
        handling.fillAmount = car.defaultValues.turnSpeed;
        nitro.fillAmount = car.defaultValues.boostPerSecond;
        offroad.fillAmount = car.defaultValues.offroad;

        CarManager.Instance.SelectCar(car.name);
    }

    public void OnSelect()
    {
        Debug.Log("go to game");
    }
}
