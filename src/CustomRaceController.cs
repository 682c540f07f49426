/*
 * Runs the custom race lobby on top of Photon. Enabling the menu asks PhotonHelper to start a
 * custom race, and Photon callbacks then send the room settings when this client creates the room
 * and the player's car when it joins. The master client writes scene, laps and max players into
 * the room properties whenever the settings menu closes. Every client rebuilds its lobby view each
 * frame from the room properties and the player list. The garage and settings events are
 * subscribed in Awake and removed in OnDestroy, so they stay hooked while the menu is only
 * disabled.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Advertisements;
using SimpleJson;
using TMPro;

public class CustomRaceController : BaseMenuController {
    /// <summary>
    /// Set in Awake, so the last instance to wake is the one referenced.
    /// </summary>
    public static CustomRaceController Instance;
    public TextMeshProUGUI infoText;
    public Button settingsButton;
    public Button readyButton;

    public CustomRaceSettingsButton customSettingsButton;
    public Sprite randomTrackIcon;

    public List<CustomRacePlayerItem> items = new List<CustomRacePlayerItem> ();

    void Awake () {
        Instance = this;
        RoomCreateController.OnSettingsClosed += OnSettingsClosed;
        GarageController.OnGarageClosed += OnGarageClosed;
    }

    void OnGarageClosed () {
        SetCar ();
    }

    void SetCar () {
        Debug.Log ("Set player car: " + CarManager.Instance.GetSelectedCar ().prefabName);
        // The car is added to the player's existing property table, so other keys already on the
        // player are sent along with it.
        ExitGames.Client.Photon.Hashtable hash = PhotonNetwork.player.customProperties;
        hash["car"] = CarManager.Instance.GetSelectedCar ().prefabName;
        PhotonNetwork.player.SetCustomProperties (hash);
    }

    private void SetRoomSettings () {
        Debug.Log ("Set room settings");
        ExitGames.Client.Photon.Hashtable hash = PhotonNetwork.room.customProperties;
        // Stores either the literal "random" or the scene name; SetRoomInfo reads the same key
        // back.
        hash["scene"] = LevelManager.Instance.IsSelectedLevelRandom ? "random" : LevelManager.Instance.GetSelectedLevel ().SceneName;
        hash["laps"] = SettingsManager.GetInt ("customRaceLapCount");
        PhotonNetwork.room.SetCustomProperties (hash);
        PhotonNetwork.room.maxPlayers = SettingsManager.GetInt ("customRaceMaxPlayers");
    }

    void OnSettingsClosed () {
        // Room settings are written only by the master client, and only while in a custom race.
        if (PhotonHelper.IsCustomRace && PhotonNetwork.isMasterClient) {
            SetRoomSettings ();
        }
    }

    void SetRoomInfo () {
        if (PhotonNetwork.room.customProperties.ContainsKey ("scene")) {
            string scene = PhotonNetwork.room.customProperties["scene"].ToString ();
            string lvlName = "Random";
            Sprite image = null;
            if (scene != "random") {
                Level l = LevelManager.Instance.GetLevel (scene);
                lvlName = l.FriendlyName;
                image = l.Sprite;
            } else {
                image = randomTrackIcon;
            }
            // The cast expects an int; laps is read whenever scene exists because SetRoomSettings
            // writes the two keys together.
            int laps = (int) PhotonNetwork.room.customProperties["laps"];
            // Every client copies the room's lap count into the global settings.
            GameManager.GlobalSettings.LapCount = laps;
            customSettingsButton.settingsText.text = "Game Mode: Race\nTrack: " + lvlName + "\nLaps: " + laps;
            customSettingsButton.levelImage.sprite = image;
        }
    }

    /// <summary>
    /// Photon callback for the creating client; creating a room also joins it, so OnJoinedRoom sets
    /// this player's car too.
    /// </summary>
    void OnCreatedRoom () {
        SetRoomSettings ();
    }

    void OnJoinedRoom () {
        SetCar ();
    }

    void OnEnable () {
        PhotonHelper.Instance.CustomRace ();
    }

    void OnDestroy () {
        RoomCreateController.OnSettingsClosed -= OnSettingsClosed;
        GarageController.OnGarageClosed -= OnGarageClosed;
    }

    void Update () {
        if (PhotonHelper.IsCustomRace) {
            settingsButton.interactable = PhotonNetwork.isMasterClient;
            // Ready is enabled only when at least two players are in the room.
            readyButton.interactable = PhotonNetwork.room != null && PhotonNetwork.room.playerCount > 1;
            if (PhotonNetwork.room != null) {
                if (PhotonNetwork.room.customProperties.ContainsKey ("name")) {
                    infoText.text = PhotonNetwork.room.customProperties["name"].ToString ();
                }

                // Sorting by ID gives every client the same slot order. Slots without a player are
                // hidden, and players beyond items.Count get no slot.
                List<PhotonPlayer> players = PhotonNetwork.playerList.OrderBy (p => p.ID).ToList ();
                for (int i = 0; i < items.Count; i++) {
                    if (i < players.Count) {
                        items[i].gameObject.SetActive (true);
                        items[i].SetInfo (players[i]);
                    } else {
                        items[i].gameObject.SetActive (false);
                    }
                }

                SetRoomInfo ();
            } else {
                infoText.text = "Joining room...";
            }
        }
    }

    public void OnReadyButton () {
        // Toggles the flag, so pressing the button again clears ready.
        PhotonNetwork.player.SetReadyForCustomRace (!PhotonNetwork.player.IsReadyForCustomRace ());
    }

    public void OnSettingsButton () {
        AnimateOut ();
        MenuStateController.Instance.InvokeMenu (MenuState.CREATE_ROOM);
    }

    public void OnGarageButton () {
        AnimateOut ();
        MenuStateController.Instance.InvokeMenu (MenuState.GARAGE);
    }

    public void OnBackButton () {
        AnimateOut ();
        MenuStateController.Instance.InvokeMenu (MenuState.MULTI);
        // The room is left only if one was joined; the menu switches either way.
        if (PhotonNetwork.room != null) {
            PhotonNetwork.LeaveRoom ();
        }
    }

}
