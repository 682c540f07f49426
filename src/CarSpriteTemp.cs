/*
 * Builds a display row of every stored car under carRoot when the component starts. Each car is
 * copied, moved with all its active children to the "Players" layer, has its tire controllers
 * switched off, and gets a new material carrying its selected skin texture before being placed
 * along the x axis.
 */
using System.Collections.Generic;
using UnityEngine;

public class CarSpriteTemp : MonoBehaviour
{
    public Transform carRoot;

    // Start is called before the first frame update
    void Start()
    {
        LoadCars();
    }

    // Update is called once per frame
    void Update()
    {

    }

    private void LoadCars()
    {
        float offset = 8;
        List<StoredCar> cars = CarManager.Instance.Cars;
        for (int i = 0; i < cars.Count; i++)
        {
            GameObject car = Instantiate(cars[i].gameObject);
            // Passing false skips inactive children, so they keep their original layer.
            Transform[] children = car.GetComponentsInChildren<Transform>(false);
            foreach (Transform child in children)
            {
                child.gameObject.layer = LayerMask.NameToLayer("Players");
            }
            TireController[] tires = car.GetComponentsInChildren<TireController>(false);
            foreach (TireController tire in tires)
            {
                tire.enabled = false;
            }
            MeshRenderer mesh = car.GetComponent<StoredCar>().CarMesh.GetComponent<MeshRenderer>();
            // The texture is set on a new material copied from the renderer's material, and that
            // copy is then assigned back.
            Material mat = new Material(mesh.material);
            mat.SetTexture("_MainTex", Resources.Load<Texture>("CarTextures/" + cars[i].GetSelectedSkin().textureName));
            mesh.material = mat;
            car.transform.SetParent(carRoot, false);
            // Integer division sets the centre: with 5 cars, 5 / 2 is 2, so x runs -16, -8, 0, 8,
            // 16; with 4 cars it runs -16, -8, 0, 8.
            car.transform.localPosition = new Vector3((i - cars.Count / 2) * offset, 0, 0);
            car.transform.localRotation = Quaternion.Euler(new Vector3(0, 97, 0));
        }
    }
}
