/*
 * Starts matchmaking when enabled. Each frame it shows the connection or search status, a start
 * countdown, and up to four player slots ordered by Photon player ID.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using System.Linq;

public class MatchMakingController : BaseMenuController
{
	public List<MatchMakingItem> items = new List<MatchMakingItem>();
	public TextMeshProUGUI infoText;

	// Use this for initialization
	void OnEnable()
	{
		PhotonHelper.Instance.Matchmaking();
	}

	void Update()
	{
		if (PhotonHelper.IsMatchmaking)
		{
			infoText.text = "Connecting...";

			if (PhotonNetwork.room != null)
			{
				// The countdown appears once two or fewer players are missing. It is missing
				// players × waitForPlayers − matchmakingTimer, floored at 0; for example, 1
				// missing × 10 − 4 gives 6.00.
				var playersLeftToShow = PhotonHelper.Instance.matchMakingPlayers - PhotonNetwork.room.playerCount;

				infoText.text = "Searching for players...";

				if(playersLeftToShow <= 2)
				{
					var time = playersLeftToShow * PhotonHelper.Instance.waitForPlayers - PhotonHelper.Instance.matchmakingTimer;
					if(time < 0)
					{
						time = 0f;
					}

					infoText.text = "Searching for players...     Race starting in " + time.ToString("0.00");
				}

				var players = PhotonNetwork.playerList.OrderBy(p => p.ID).ToList();
				// Expects items to hold at least four slots. Slots past the player count are
				// cleared.
				for (int i = 0; i < 4; i++)
				{
					if (i < players.Count)
					{
						items[i].SetInfo(true, players[i]);
					}
					else
					{
						items[i].SetInfo(false, null);
					}
				}
			}
		}
	}

	public void OnBackButton()
	{
		AnimateOut();
		MenuStateController.Instance.PreviousMenu();
		
		// The room is left after navigation is queued, so the matchmaking state is dropped along
		// with the menu.
		if (PhotonNetwork.room != null)
		{
			PhotonNetwork.LeaveRoom();
		}
	}

}
