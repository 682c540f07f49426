/*
 * Prepares the room-creation screen. Each time it is enabled, it builds a default room name from
 * the player's username property and labels the confirm button by whether the player is already in
 * a room. When it is disabled, it saves cloud preferences and raises the static OnSettingsClosed
 * event.
 */
using UnityEngine;
using TMPro;

public class RoomCreateController : BaseMenuController
{
    public static string roomName = string.Empty;

    public TextMeshProUGUI buttonText;

    void Start()
    {
        
    }

    void OnEnable()
    {
        if (PhotonNetwork.player.customProperties.ContainsKey("username"))
        {
            // Example: the username racer gives racer's room. Without a username, the previous
            // static value is kept.
            roomName = PhotonNetwork.player.customProperties["username"].ToString() + "'s room";
        }

        if (PhotonNetwork.room != null)
        {
            buttonText.text = "Ok";
        } else {
            buttonText.text = "Create room";
        }
    }

    void OnDisable()
    {
        CloudPlayerPrefs.Instance.Save();

        if (OnSettingsClosed != null)
        {
            OnSettingsClosed();
        }
    }

    public void OnBackButton()
    {
        AnimateOut();
        MenuStateController.Instance.PreviousMenu();
    }

    public void OnTrackButton()
    {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.TRACK_SELECT);
    }

    public void OnCreateRoom()
    {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.CUSTOMRACE_LOBBY);
    }

    public static event System.Action OnSettingsClosed;
}
