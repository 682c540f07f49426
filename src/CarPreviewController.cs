/*
 * Shows one spinning car in a preview, by default the car the player has selected. The car is
 * built under a pivot that is created once under carRoot, and Update turns that pivot.
 * InstantiateCar keeps the current instance when the car and skin are unchanged; otherwise it
 * destroys the old instance and its material copy and builds a new one.
 */
using UnityEngine;

public class CarPreviewController : MonoBehaviour
{
    public bool ShowSelectedCar = true;
    public Transform carRoot;

    private Transform carRotate;
    private Transform previewCar;
    private StoredCar car;
    private int selectedSkin = -1;
    
    // Use this for initialization
    void OnEnable()
    {
        if (ShowSelectedCar)
        {
            UpdateCar(CarManager.Instance.GetSelectedCar().prefabName, CarManager.Instance.GetSelectedCar().GetSelectedSkinIndex());
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (carRotate != null)
        {
            // Turns at 120 degrees per second, independent of frame rate.
            carRotate.Rotate(new Vector3(0, 120 * Time.deltaTime, 0));
        }
    }

    public void UpdateCar(string carName, int skinID)
    {
        InstantiateCar(carName, skinID);
    }

    public void InstantiateCar(string carName, int skinID)
    {
        // The pivot is created on the first call only, so later calls reuse the same rotation.
        if (carRotate == null)
        {
            GameObject cr = new GameObject();
            cr.transform.SetParent(carRoot, false);
            cr.transform.localPosition = Vector3.zero;
            cr.transform.localScale = Vector3.one;
            cr.transform.localRotation = Quaternion.identity;

            carRotate = cr.transform;
        }

        StoredCar car = CarManager.Instance.FindCar(carName); 
        // this.car is only read once a preview exists, and it was set when that preview was built,
        // so the first call never reads it.
        if (previewCar != null)
        {
            if (carName == this.car.prefabName && selectedSkin == skinID)
            {
                //we already have same car as selected
                return;
            }
            else
            {
                // The material is a per-instance copy made below, so it has to be destroyed along
                // with the instance.
                Destroy(previewCar.GetComponent<StoredCar>().CarMesh.GetComponent<MeshRenderer>().material);
                Destroy(previewCar.gameObject);
            }
        }

        GameObject temp = Instantiate(car.gameObject) as GameObject;
        foreach (Transform t in temp.GetComponentsInChildren<Transform>(false))
        {
            t.gameObject.layer = LayerMask.NameToLayer("Players");//so that skids are hidden and lights from cars are not visible
        }
        foreach (TireController tc in temp.GetComponentsInChildren<TireController>(false))
        {
            tc.enabled = false;
        }

        MeshRenderer mr = temp.GetComponent<StoredCar>().CarMesh.GetComponent<MeshRenderer>();
        // The material is copied from sharedMaterial, so setting the skin texture leaves the
        // prefab's asset unchanged.
        Material mat = new Material(mr.sharedMaterial);
        selectedSkin = skinID;
        mat.SetTexture("_MainTex", Resources.Load<Texture>("CarTextures/" + temp.GetComponent<StoredCar>().GetSkin(skinID).textureName));
        mr.material = mat;

        temp.transform.SetParent(carRotate, false);
        temp.transform.localPosition = Vector3.zero;
        // The 140-degree yaw is the starting angle inside the spinning pivot.
        temp.transform.localRotation = Quaternion.Euler(new Vector3(0, 140, 0));
        previewCar = temp.transform;
        this.car = car;
        Debug.Log("create car preview car " + car.prefabName);
    }
}
