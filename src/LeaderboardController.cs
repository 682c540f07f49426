/*
 * Shows a scrolling leaderboard for either the selected level's time scores or player ranks,
 * drawing at most 12 row objects and reusing them as the list scrolls. OnEnable settles which
 * level is selected and calls UpdateLeaderboards. That method fetches data for the current tab's
 * countryFilter, and its callback builds dataList and the rows through CreateItems. UpdateData
 * copies a window of dataList into the rows, starting at currentIndex, and LateUpdate moves that
 * window as itemRoot scrolls. Tab buttons call OnFilter, which changes countryFilter, fetches
 * again and recolours the tabs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardController : BaseMenuController
{
	public RectTransform itemRoot;
	public GameObject itemPrefab;
	public Transform topBar;

	/// <summary>
	/// Chooses ranks mode over time scores. MultiplayerMenuController sets it before opening this
	/// menu, and OnBackButton resets it.
	/// </summary>
	public bool ShowRanks = false;

	public LevelButton levelButton;

	public LayoutElement leaderboardWindow;

	public Sprite trophyIcon;
	public Sprite timeIcon;
	public Sprite defaultPlayerIcon;

	/// <summary>
	/// Spacer created first under itemRoot in CreateItems. Its preferredHeight pushes the rows down
	/// so they stay in view while the content scrolls.
	/// </summary>
	private LayoutElement layoutElement;
	/// <summary>
	/// Index in dataList of the entry drawn in the first row, derived from the scroll position.
	/// previousIndex is the last window actually applied.
	/// </summary>
	private int currentIndex;
	private int previousIndex;

	private List<LeaderboardItem.Data> dataList = new List<LeaderboardItem.Data>();
	private List<LeaderboardItem> itemList = new List<LeaderboardItem>();

	/// <summary>
	/// Either "ALL" for global, the profile's country for local, or "friends". It is sent with each
	/// fetch and checked again in the fetch callbacks.
	/// </summary>
	private string countryFilter = "ALL";

	/// <summary>
	/// Children are gathered into a list first and only then destroyed, so the transform is not
	/// changed while it is being enumerated. The window is reset to the top; dataList is left
	/// untouched.
	/// </summary>
	private void Clear()
	{
		var list = new List<GameObject>();
		foreach (Transform child in itemRoot.transform)
		{
			list.Add(child.gameObject);
		}

		foreach (var item in list)
		{
			Destroy(item);
		}

		itemList.Clear();

		currentIndex = 0;
		previousIndex = 0;
	}

	private void OnEnable()
	{
		//Check if leaderboard was opened from a random level
		if (LevelManager.Instance.IsSelectedLevelRandom && LevelManager.Instance.LastPlayedLevel != null)
		{
			LevelManager.Instance.SetSelectedLevel(LevelManager.Instance.LastPlayedLevel);
		}
		else
		{
			LevelManager.Instance.ClearRandom();
		}

		UpdateLeaderboards();
	}

	/// <summary>
	/// Fetches scores for the selected level's scene: friends' scores, or the board filtered by
	/// countryFilter.
	/// </summary>
	private void GetScores(bool friends, Action<List<Highscore>> callback)
	{
		if (friends)
		{
			HighscoreHelper.FetchFriendScores(LevelManager.Instance.GetSelectedLevel().SceneName, callback);
		}
		else
		{
			HighscoreHelper.FetchHighscores(LevelManager.Instance.GetSelectedLevel().SceneName, countryFilter, 1, 100, 0, callback);
		}
	}

	private void GetRanks(bool friends, Action<SimpleJson.JsonArray> callback)
	{
		if (friends)
		{
			HighscoreHelper.FetchFriendRanks(callback);
		}
		else
		{
			HighscoreHelper.FetchRanks("1-100", countryFilter, callback);
		}
	}

	/// <summary>
	/// Rebuilds the rows. The spacer goes in before any row so it sits above them. For example, 100
	/// scores still give only 12 rows, and UpdateData refills them as the list scrolls.
	/// </summary>
	private void CreateItems(int count, bool isRankItem)
	{
		Clear();

		var fillObject = new GameObject();
		fillObject.transform.SetParent(itemRoot.transform, false);
		layoutElement = fillObject.AddComponent<LayoutElement>();

		for (int i = 0; i < Mathf.Min(count, 12); i++)
		{
			var item = Instantiate(itemPrefab);
			item.transform.SetParent(itemRoot.transform, false);

			var itemController = item.GetComponent<LeaderboardItem>();
			itemController.resultIcon.sprite = isRankItem ? trophyIcon : timeIcon;
			itemList.Add(itemController);
		}
	}

	private void StartGhost(Highscore ghost)
	{
		GameManager.Ghost(ghost);
	}

	private void UpdateLeaderboards()
	{
		// Old rows are cleared at once, so no stale entries show while the fetch is pending.
		Clear();
		// An answer that comes after another tab was picked is dropped.
		var filter = countryFilter;

		if (!ShowRanks)
		{
			var level = LevelManager.Instance.GetSelectedLevel().SceneName;
			// The scores view is 750 wide and keeps the level button; the ranks view is 1040 wide
			// and hides it.
			leaderboardWindow.preferredWidth = 750;
			levelButton.gameObject.SetActive(true);

			GetScores(countryFilter == "friends", (list) =>
			{
				if (filter != countryFilter)
				{
					return;
				}
				CreateItems(list.Count, false);
				dataList.Clear();

				foreach (var highscore in list)
				{
					Sprite sprite = null;
					// filterData is treated as a 1-based car index. For example, 1 gives Cars[0],
					// while 0 or an out-of-range value gives the default icon.
					int index = highscore.filterData - 1;
					if (index >= 0 && index < CarManager.Instance.Cars.Count)
					{
						sprite = CarManager.Instance.Cars[index].icon;
					}
					else
					{
						sprite = CarManager.Instance.DefaultIcon;
					}

					// Captured by the click handler below.
					var _score = highscore;
					var data = new LeaderboardItem.Data
					{
						rank = highscore.rank,
						score = highscore.score.ToString("0.000"),
						player = highscore.player,
						sprite = sprite,
						onClick = () =>
						{
							// A ghost run needs the ghost and upgrades metadata. If any part is
							// missing, it is fetched first and the ghost starts in the fetch
							// callback.
							if (_score.metadata == null || _score.metadata.ghost == null ||
								_score.metadata.upgrades == null)
							{
								_score.FetchMetadata((meta) => { StartGhost(_score); });
							}
							else
							{
								StartGhost(_score);
							}
						}
					};
					dataList.Add(data);
				}

				UpdateData();
			});

		}
		else
		{
			leaderboardWindow.preferredWidth = 1040;
			levelButton.gameObject.SetActive(false);

			var onlyFriends = countryFilter == "friends";
			GetRanks(onlyFriends, (ranks) =>
			{
				if (filter != countryFilter)
				{
					return;
				}
				CreateItems(ranks.Count, true);
				dataList.Clear();

				// Row numbers count from 1 in the array's order, while the score column shows the
				// server's "rank" value.
				int rank = 0;

				foreach (var _item in ranks)
				{
					var json = (SimpleJson.JsonObject)_item;
					// Kept for the click handler, which loads that device's profile.
					var device = json.GetString("device");

					var data = new LeaderboardItem.Data
					{
						rank = ++rank,
						score = json.GetInt("rank").ToString(),
						player = json.GetString("username"),
						sprite = defaultPlayerIcon,
						onClick = () =>
						{
							Backend.Instance.GetPlayerProfile(device, (response) =>
							{
								if (response.success)
								{
									// The profile is stored as ProfileToShow before the menu
									// switches to PROFILE. Nothing happens on a failed response.
									ProfileData.ProfileToShow = new Profile((SimpleJson.JsonObject)response.json["profile"]);

									AnimateOut();
									MenuStateController.Instance.InvokeMenu(MenuState.PROFILE);
								}
							});
						}
					};

					// The picture may arrive later. It replaces the default icon only when a
					// sprite is returned.
					Profile.GetProfilePic(json.GetString("facebook"), json.GetString("social"), (sprite) =>
					{
						if (sprite != null)
						{
							data.sprite = sprite;
						}
					});

					dataList.Add(data);
				}

				UpdateData();
			});
		}
	}

	/// <summary>
	/// Row i shows dataList[currentIndex + i]; for example, currentIndex 3 with 12 rows shows
	/// entries 3 to 14. This needs currentIndex + itemList.Count &lt;= dataList.Count, which
	/// LateUpdate checks before moving the window.
	/// </summary>
	private void UpdateData()
	{
		var topCurrentIndex = currentIndex;

		for (var i = 0; i < itemList.Count; i++)
		{
			itemList[i].SetData(dataList[topCurrentIndex + i]);
		}
	}

	private void LateUpdate()
	{
		var scale = 50;
		// Rows are 50 units tall. For example, y = 175.2 rounds up to 176, and integer division
		// gives 3. y = -30 gives 0, while -60 gives -1, which the check below rejects.
		currentIndex = Mathf.CeilToInt(itemRoot.localPosition.y) / scale;
		if (currentIndex != previousIndex && currentIndex + itemList.Count - 1 < dataList.Count && currentIndex >= 0)
		{
			// The spacer grows by 50 for each row scrolled past, so the recycled rows move down
			// with the scroll.
			layoutElement.preferredHeight = currentIndex * scale;
			UpdateData();
			previousIndex = currentIndex;
		}
	}

	/// <summary>
	/// Returns to the time trial menu from scores, or to the multiplayer menu from ranks. Leaving
	/// ranks mode also resets ShowRanks, so the next open shows scores.
	/// </summary>
	public void OnBackButton()
	{
		AnimateOut();

		if (!ShowRanks)
		{
			MenuStateController.Instance.InvokeMenu(MenuState.TIME_TRIAL);
		}
		else
		{
			ShowRanks = false;
			MenuStateController.Instance.InvokeMenu(MenuState.MULTI);
		}
	}

	public void OnTrackButton()
	{
		AnimateOut();
		MenuStateController.Instance.InvokeMenu(MenuState.TRACK_SELECT);
	}

	/// <summary>
	/// Unrecognised filter strings are ignored. "local" uses the profile's country, or an empty
	/// string if it has none.
	/// </summary>
	public void OnFilter(string filter)
	{
		if (filter == "global")
		{
			countryFilter = "ALL";
			UpdateLeaderboards();
			SelectTab(0);
		}
		else if (filter == "local")
		{
			countryFilter = Profile.GetProfile().root.GetString("country", string.Empty);
			UpdateLeaderboards();
			SelectTab(1);
		}
		else if (filter == "friends")
		{
			countryFilter = "friends";
			UpdateLeaderboards();
			SelectTab(2);
		}
	}

	/// <summary>
	/// Tab index 0, 1 and 2 match global, local and friends in topBar's child order. Each child
	/// needs a ButtonHelper and a TextMeshProUGUI. The selected tab is coloured white and the
	/// others grey.
	/// </summary>
	private void SelectTab(int index)
	{
		for (int i = 0; i < topBar.childCount; i++)
		{
			bool selected = index == i;
			var button = topBar.GetChild(i).GetComponent<ButtonHelper>();

			topBar.GetChild(i).GetComponent<TMPro.TextMeshProUGUI>().color = selected ? new Color(1f, 1f, 1f) : new Color(0.5f, 0.5f, 0.5f);
			button.UpdateColors();
		}
	}
}
