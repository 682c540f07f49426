/*
 * Fills one player row in a custom race lobby from the player's Photon custom properties: name,
 * ready state, profile picture and car icon.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class CustomRacePlayerItem : MonoBehaviour {
    public TextMeshProUGUI playerName;
    public GameObject readyIcon;
    public Image playerIcon;
    public Image carIcon;
    public Sprite defaultPlayerIcon;

    public void SetInfo(PhotonPlayer player) {
        readyIcon.SetActive(player.IsReadyForCustomRace());

        // The name and car are set only when their keys exist; otherwise a reused row keeps its
        // previous values.
        if(player.customProperties.ContainsKey("username")) {
            playerName.text = (player.customProperties["username"]).ToString();
        }

        // The sprite arrives through the callback, and a null result falls back to
        // defaultPlayerIcon.
        Profile.GetProfilePic(player.GetCustomString("facebook", string.Empty), player.GetCustomString("social", string.Empty), delegate (Sprite sprite) {
            if(sprite != null) {
                playerIcon.sprite = sprite;
            } else {
                playerIcon.sprite = defaultPlayerIcon;
            }
        });

        if(player.customProperties.ContainsKey("car")) {
            StoredCar car = CarManager.Instance.FindCar((player.customProperties["car"]).ToString());
            carIcon.sprite = car.icon;
        }
    }
}
