/*
 * One entry in the room list. Its join handler stores the room's internal name for the custom-race
 * lobby, plays the parent menu's exit transition and opens that lobby.
 */
using UnityEngine;
using TMPro;

public class RoomItemHelper : MonoBehaviour
{
    public TextMeshProUGUI friendlyName;
    public TextMeshProUGUI players;

    [System.NonSerialized]
    public string roomName;

    public void OnJoin()
    {
        PhotonHelper.CustomRaceRoom = roomName;
        GetComponentInParent<BaseMenuController>().AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.CUSTOMRACE_LOBBY);
    }
}
