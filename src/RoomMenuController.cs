/*
 * Keeps a list of open Photon rooms in step with PhotonNetwork.GetRoomList, with one prefab item
 * per room keyed by room name. OnReceivedRoomListUpdate creates items for new rooms, refreshes the
 * names and player counts of existing ones and destroys items whose rooms are gone or closed. It
 * also runs on enable, so the list is current when the menu opens. A spinner and a message show
 * while no rooms are listed.
 */
using UnityEngine;
using System.Collections;
using TMPro;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

public class RoomMenuController : BaseMenuController
{
    public Transform itemRoot;
    public GameObject roomPrefab;
    public Transform topBar;
    public TextMeshProUGUI infoLabel;
    public Transform loadingIcon;

    private Dictionary<string, RoomItemHelper> roomItems = new Dictionary<string, RoomItemHelper>();

    void Update()
    {
        // Spins the icon clockwise at 270 degrees per second. Scaling by frame time keeps the
        // speed the same at any frame rate.
        loadingIcon.Rotate(new Vector3(0, 0, -Time.deltaTime * 270.0f));
    }

    public void OnEnable()
    {
        SelectTab(0);
        OnReceivedRoomListUpdate();
    }

    IEnumerator EnableRoom(RoomItemHelper room)
    {
        yield return new WaitForSeconds(0.2f);
        room.gameObject.SetActive(true);
    }

    public virtual void OnReceivedRoomListUpdate()
    {
        Debug.Log("update rooms");
        // The list starts with every known room. Each open room found below is struck off, so
        // whatever remains is stale and gets destroyed.
        var removeRooms = new List<string>(roomItems.Keys);

        foreach (var roomInfo in PhotonNetwork.GetRoomList())
        {
            // A closed room is not struck off removeRooms, so its existing item is removed as
            // well.
            if (!roomInfo.open)
                continue;

            RoomItemHelper room = null;
            if (!roomItems.ContainsKey(roomInfo.name))
            {                
                room = Instantiate(roomPrefab).GetComponent<RoomItemHelper>();
                room.transform.SetParent(itemRoot, false);
                roomItems[roomInfo.name] = room;
                room.gameObject.SetActive(false);
                StartCoroutine(EnableRoom(room));
            }
            else
            {
                room = roomItems[roomInfo.name];
            }

            // The custom name property is the display name when present; otherwise the internal
            // room name is shown.
            if (roomInfo.customProperties.ContainsKey("name"))
            {
                room.friendlyName.text = roomInfo.customProperties["name"].ToString();
            }else
            {
                room.friendlyName.text = roomInfo.name;
            }
            
            room.roomName = roomInfo.name;
            // Shows occupancy as count/max, for example 3/8.
            room.players.text = roomInfo.playerCount + "/" + roomInfo.maxPlayers;
            removeRooms.Remove(roomInfo.name);
        }

        foreach(var name in removeRooms)
        {
            Destroy(roomItems[name].gameObject);
            roomItems.Remove(name);
        }

        if (roomItems.Count == 0)
        {
            loadingIcon.gameObject.SetActive(true);
            infoLabel.text = "No available rooms!";
        } else
        {
            loadingIcon.gameObject.SetActive(false);
            infoLabel.text = "Available rooms: ";
        }
    }

    public void OnBackButton()
    {
        AnimateOut();    
        MenuStateController.Instance.InvokeMenu(MenuState.MULTI);
    }

    public void OnCreateRoom()
    {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.CREATE_ROOM);
    }

    private void SelectTab(int index)
    {
        for(int i = 0; i < topBar.childCount; ++i)
        {
            // The tab at index turns white and the others grey; each ButtonHelper then refreshes
            // its colours.
            bool selected = (index == i);
            var button = topBar.GetChild(i).GetComponent<ButtonHelper>();
            topBar.GetChild(i).GetComponent<TextMeshProUGUI>().color = selected ?
                new Color(1.0f, 1.0f, 1.0f) : new Color(0.5f, 0.5f, 0.5f);
            button.UpdateColors();
        }
    }
}
