/*
 * Holds the text and image that the lobby fills with the room's track and laps.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CustomRaceSettingsButton : MonoBehaviour {
    public TextMeshProUGUI settingsText;
    public Image levelImage;
}
