/*
 * Builds the paint menu for the currently selected car. On enable it shows the car's name and
 * selected skin in the preview, then creates one paint item per texture under paintRoot. Preview
 * buttons only change what is displayed. Use buttons commit the skin to the car and then call
 * UpdateButtons so every item reflects the new selection. The paintButtons list mirrors the
 * created items by texture index, which is why Clear runs before each rebuild.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;

public class CarPaintController : BaseMenuController {
    public GameObject PaintItemPrefab;
    public Transform paintRoot;
    public CarPreviewController carPreview;
    public TextMeshProUGUI carName;
    public TextMeshProUGUI skinName;
    /// <summary>
    /// Items are kept in texture order, and UpdateButtons relies on position i matching
    /// car.Textures[i].
    /// </summary>
    List<PaintItemController> paintButtons = new List<PaintItemController> ();
    private StoredCar car;
    public void OnEnable () {
        // The car is read again each time the menu opens, so a selection changed elsewhere is
        // picked up before the buttons are built.
        car = CarManager.Instance.GetSelectedCar ();
        carPreview.UpdateCar (car.prefabName, car.GetSelectedSkinIndex ());
        carName.text = car.carDisplayName;
        skinName.text = car.GetSelectedSkin ().textureName;
        SetPaintButtons ();
    }

    public void OnBackButton () {
        AnimateOut ();
        MenuStateController.Instance.PreviousMenu ();
    }

    public void SetPaintButtons () {
        Clear ();
        Debug.Log ("Selected car: " + car.prefabName + ", skins: " + car.Textures.Count);
        for (int y = 0; y < car.Textures.Count; y++) {

            PaintItemController paintItemController = Instantiate (PaintItemPrefab).GetComponent<PaintItemController> ();
            // Passing false keeps the prefab's local layout relative to paintRoot instead of
            // preserving its world position.
            paintItemController.transform.SetParent (paintRoot, false);
            paintItemController.gameObject.SetActive (true);
            paintItemController.PaintImage.color = car.Textures[y].color;
            paintItemController.previewButton.GetComponent<ButtonHelper> ().UpdateColors ();
            // The id is the prefab name plus "skin" plus the index; for example, texture 2 of
            // prefab "rally" gives "rallyskin2".
            paintItemController.Set (car.prefabName + "skin" + y.ToString (), car.Textures[y].price, (car.GetSelectedSkinIndex () == y));
            // Copies the loop variable so each listener captures its own index rather than the
            // shared y.
            int index = y;

            paintItemController.previewButton.GetComponent<Button> ().onClick.AddListener (() => {
                // This only previews the skin; the car's stored skin is left as it is.
                carPreview.UpdateCar (car.prefabName, index);
                carName.text = car.carDisplayName;
                skinName.text = car.GetSkin (index).textureName;
            });

            // Commits the skin, then refreshes every button so only the new one shows as selected.
            // PaintItemController's listener has bought it first; an unbought skin is not applied.
            paintItemController.useButton.GetComponent<Button> ().onClick.AddListener (() => {
                if (!paintItemController.purchased) return;
                car.SetSkin (index);
                carPreview.UpdateCar (car.prefabName, index);
                skinName.text = car.GetSkin (index).textureName;
                UpdateButtons ();
            });

            paintButtons.Add (paintItemController);

        }
        // A second pass lets purchased items receive their selected state once every item exists.
        UpdateButtons ();
    }

    /// <summary>
    /// Sets id, price and selection again on every item. SetSelected is called only for purchased
    /// items, so an unbought item keeps whatever Set gave it.
    /// </summary>
    void UpdateButtons () {
        for (int i = 0; i < paintButtons.Count; i++) {
            paintButtons[i].Set (car.prefabName + "skin" + i.ToString (), car.Textures[i].price, (car.GetSelectedSkinIndex () == i));
            if (paintButtons[i].purchased) {
                paintButtons[i].SetSelected (car.GetSelectedSkinIndex () == i);
            }
        }
    }

    void Clear () {
        var children = new List<GameObject> ();
        // The children are collected into a list first so the loop over paintRoot does not run
        // while objects are being destroyed.
        foreach (Transform child in paintRoot) children.Add (child.gameObject);
        foreach (var child in children) Destroy (child);
        // Destroy takes effect at the end of the frame, but the list is emptied at once so
        // rebuilding starts from index 0.
        paintButtons.Clear ();
    }
}
