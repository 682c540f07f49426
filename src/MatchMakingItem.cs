using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MatchMakingItem : MonoBehaviour
{
	public TextMeshProUGUI nameText;
	public Image icon;
	public Sprite defaultIcon;
	public GameObject readyIndicator;

	private PhotonPlayer currentPlayer;

	// Use this for initialization
	void OnEnable()
	{
		SetInfo(false, null);
	}

	// Update is called once per frame
	void Update()
	{
		readyIndicator.SetActive(currentPlayer != null && PhotonHelper.IsCustomRace && currentPlayer.IsReadyForCustomRace());
	}

	public void SetInfo(bool active, PhotonPlayer player)
	{
		// Visibility only changes on a switch between filled and empty, so the slot is not reset
		// every frame.
		if (nameText.gameObject.activeInHierarchy != active)
		{
			nameText.gameObject.SetActive(active);

			if (active)
			{
				icon.color = Color.white;
			}
			else
			{
				currentPlayer = null;
				icon.sprite = defaultIcon;
				icon.color = new Color(1f, 1f, 1f, 0.2f);
			}
		}

		// The profile picture is only requested when the slot gets a different player, not on each
		// Update call.
		if (player != null && player != currentPlayer)
		{
			if (player.customProperties.ContainsKey("username"))
			{
				nameText.text = player.customProperties["username"].ToString();
			}

			string fbId = String.Empty;
			if (player.customProperties.ContainsKey("facebook"))
			{
				fbId = player.customProperties["facebook"].ToString();
			}

			string steamId = String.Empty;
			if (player.customProperties.ContainsKey("social"))
			{
				steamId = player.customProperties["social"].ToString();
			}

			currentPlayer = player;

			Profile.GetProfilePic(fbId, steamId, sprite =>
			{
				// A null picture falls back to the default icon; a picture arriving after the
				// player has left the slot is dropped.
				if (currentPlayer == player)
				{
					icon.sprite = sprite == null ? defaultIcon : sprite;
				}
			});
		}
	}
}
