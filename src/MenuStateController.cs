/*
 * Drives menu navigation over a tree of LinkedMenuItem nodes, where the static MenuRoot holds the
 * current node rather than the root. InvokeMenu only moves MenuRoot and starts a timer; Update
 * opens the matching GameObject from menus once invokeTime has passed, which gives the previous
 * menu time to animate out. MenuRoot survives scene loads, so Start either shows race rewards or
 * reopens the menu the player left. The component also animates the top bar, shows popups and
 * returns to the multiplayer menu on a Photon disconnect.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using SimpleJson;

using UnityEngine;
using VallaNex;
using static VallaNex.Easing;

public class MenuStateController : MonoBehaviour
{
	public GameObject mainMenu;
	public GameObject singleMenu;
	public GameObject multiMenu;
	public GameObject garage;
	public GameObject upgrade;
	public GameObject paint;
	public GameObject options;
	public GameObject timeTrial;
	public GameObject singleRace;
	public GameObject singleRaceOptions;
	public GameObject profile;
	public GameObject topPlayers;
	public GameObject leaderboards;
	public GameObject trackSelect;
	public GameObject joinCreate;
	public GameObject createRoom;
	public GameObject shop;
	public GameObject loading;
	public GameObject dailyChallenge;
	public GameObject grandPrix;
	public GameObject cupMenu;
	public GameObject matchmaking;
	public GameObject customRaceLobby;

	public ActionHandler actionHandler;

	private ActionHandler topBarActions;

	/// <summary>
	/// Node with a parent link and children. The same state can sit at several nodes, such as
	/// TRACK_SELECT, so going back follows the path actually taken.
	/// </summary>
	public class LinkedMenuItem
	{
		public LinkedMenuItem prev;
		public MenuState state;

		public List<LinkedMenuItem> nodes = new List<LinkedMenuItem>();

		public LinkedMenuItem(LinkedMenuItem prev, MenuState state)
		{
			this.prev = prev;
			this.state = state;
		}

		public LinkedMenuItem AddNode(MenuState state)
		{
			var item = new LinkedMenuItem(this, state);
			nodes.Add(item);

			return item;
		}
	}

	public GameObject topBar;

	/// <summary>
	/// The current position in the tree, not its root. Being static, it keeps its node across scene
	/// loads and is null only before the first InitMenu.
	/// </summary>
	private static LinkedMenuItem MenuRoot;
	private Dictionary<MenuState, GameObject> menus = new Dictionary<MenuState, GameObject>();
	private LinkedMenuItem multiPlayer;

	/// <summary>
	/// Shown once by the next Start, then cleared.
	/// </summary>
	[HideInInspector]
	public static string NextPopupMessage = string.Empty;

	public SplashMenuController splashController;
	public RaceRewardsController rewardsController;

	/// <summary>
	/// A pending menu change: invoking is set by InvokeMenu and cleared by Update when invokeTimer
	/// reaches invokeTime.
	/// </summary>
	private bool invoking;
	private float invokeTimer;
	private float invokeTime = 0.25f;

	public static MenuStateController Instance;

	void Awake()
	{
		// Instance is set in Awake, so other components can use it from their Start. The top bar
		// gets its own ActionHandler, so its queue can be cleared without touching actionHandler.
		Instance = this;
		topBarActions = gameObject.AddComponent<ActionHandler>();
	}

	/// <summary>
	/// The first Start after launch skips the backend save; later ones save.
	/// </summary>
	private static bool firstLoad = true;

	/// <summary>
	/// Builds the navigation tree and resets MenuRoot to the main menu. Only the multiplayer node
	/// is kept in a field.
	/// </summary>
	void InitMenu()
	{
		//Construct menu pathways.
		MenuRoot = new LinkedMenuItem(null, MenuState.MAINMENU);

		var SinglePlayer = MenuRoot.AddNode(MenuState.SINGLE);
		multiPlayer = MenuRoot.AddNode(MenuState.MULTI);

		var GarageMenu = MenuRoot.AddNode(MenuState.GARAGE);
		GarageMenu.AddNode(MenuState.UPGRADE);
		GarageMenu.AddNode(MenuState.PAINT);

		var OptionsMenu = MenuRoot.AddNode(MenuState.OPTIONS);

		var SingleTimeTrial = SinglePlayer.AddNode(MenuState.TIME_TRIAL);
		SingleTimeTrial.AddNode(MenuState.TRACK_SELECT);
		// This node is the TRACK_SELECT reached from the leaderboards, not the leaderboards node
		// itself.
		var LeaderboardMenu = SingleTimeTrial.AddNode(MenuState.LEADERBOARDS).AddNode(MenuState.TRACK_SELECT);
		SingleTimeTrial.AddNode(MenuState.GARAGE);

		var SingleRaceMenu = SinglePlayer.AddNode(MenuState.SINGLE_RACE);
		SingleRaceMenu.AddNode(MenuState.TRACK_SELECT);
		SingleRaceMenu.AddNode(MenuState.RACE_SETTINGS);
		SingleRaceMenu.AddNode(MenuState.GARAGE);
		SingleRaceMenu.AddNode(MenuState.SINGLE_RACE_OPTIONS);

		var GrandPrixMenu = SinglePlayer.AddNode(MenuState.GRAND_PRIX);

		var CupMenu = GrandPrixMenu.AddNode(MenuState.CUP_MENU);
		var CupGarage = CupMenu.AddNode(MenuState.GARAGE);

		multiPlayer.AddNode(MenuState.PROFILE);
		multiPlayer.AddNode(MenuState.GARAGE);
		var leaderboardMenu2 = multiPlayer.AddNode(MenuState.LEADERBOARDS);

		var CustomJoinMenu = multiPlayer.AddNode(MenuState.JOIN_CREATE);
		var CustomCreateRoomMenu = CustomJoinMenu.AddNode(MenuState.CREATE_ROOM);
		CustomCreateRoomMenu.AddNode(MenuState.TRACK_SELECT);
		CustomCreateRoomMenu.AddNode(MenuState.CUSTOMRACE_LOBBY).AddNode(MenuState.CREATE_ROOM).AddNode(MenuState.TRACK_SELECT);
		CustomJoinMenu.AddNode(MenuState.CUSTOMRACE_LOBBY).AddNode(MenuState.CREATE_ROOM).AddNode(MenuState.TRACK_SELECT);

		multiPlayer.AddNode(MenuState.MATCHMAKING);

		var DailyChallengeMenu = MenuRoot.AddNode(MenuState.DAILY_CHALLENGE);
	}

	// Use this for initialization
	void Start()
	{
		// The tree is built once per run; a later scene keeps whatever node was current.
		if (MenuRoot == null)
		{
			InitMenu();
		}

		//Construct menu pathways.
		menus[MenuState.MAINMENU] = mainMenu;
		menus[MenuState.SINGLE] = singleMenu;
		menus[MenuState.MULTI] = multiMenu;
		menus[MenuState.GARAGE] = garage;
		menus[MenuState.UPGRADE] = upgrade;
		menus[MenuState.PAINT] = paint;
		menus[MenuState.OPTIONS] = options;
		menus[MenuState.TIME_TRIAL] = timeTrial;
		menus[MenuState.SINGLE_RACE] = singleRace;
		menus[MenuState.SINGLE_RACE_OPTIONS] = singleRaceOptions;
		menus[MenuState.PROFILE] = profile;
		menus[MenuState.TOP_PLAYERS] = topPlayers;
		menus[MenuState.LEADERBOARDS] = leaderboards;
		menus[MenuState.TRACK_SELECT] = trackSelect;
		menus[MenuState.JOIN_CREATE] = joinCreate;
		menus[MenuState.CREATE_ROOM] = createRoom;
		menus[(MenuState.SHOP)] = shop;
		menus[(MenuState.DAILY_CHALLENGE)] = dailyChallenge;
		menus[MenuState.GRAND_PRIX] = grandPrix;
		menus[MenuState.CUP_MENU] = cupMenu;
		menus[MenuState.MATCHMAKING] = matchmaking;
		menus[MenuState.CUSTOMRACE_LOBBY] = customRaceLobby;

		// A current node other than the main menu means the menus were entered again with a
		// submenu current. Rewards are shown if experience was just given; otherwise that submenu
		// is reopened.
		if (MenuRoot.state != MenuState.MAINMENU)
		{
			//Check for rewards!
			//There are rewards, start showing the rewards.
			if (ExperienceManager.Instance.GetExperienceLevel().lastExpGiven > 0)
			{
				splashController.HideSplash();
				rewardsController.StartRewards();
			}
			else
			{
				ReturnToPrevious();
			}
		}

		//Save to backend scene changes!
		if (firstLoad)
		{
			firstLoad = false;
		}
		else
		{
			// Runs on every Start except the first, saving the cloud player prefs to the backend.
			CloudPlayerPrefs.Instance.SaveToBackend(ok =>
			{
				Debug.Log("Save to backend: " + ok);
			});
		}

		if (!string.IsNullOrEmpty(NextPopupMessage))
		{
			// A pending message is shown without auto-close and without animation.
			ShowPopup(NextPopupMessage, false, true, false);
			NextPopupMessage = string.Empty;
		}
	}

	/// <summary>
	/// The top bar and the current menu are closed before the popup shows.
	/// </summary>
	public void ShowPopup(string message, bool autoClose = true, bool clickToClose = true, bool animate = true)
	{
		CloseTopBar();
		CloseCurrent();
		PopupController.Instance.Show(message, autoClose, clickToClose, animate);
	}

	/// <summary>
	/// Matchmaking, or a lobby when no custom race is active, is not reopened; those cases go to
	/// the multiplayer menu. Any other node is reopened after the usual delay.
	/// </summary>
	public void ReturnToPrevious()
	{
		splashController.HideSplash();
		OpenTopBar();

		//Fixes a bug: pressing back to leave will return to the currrent 
		//state, to prevent this, return to the multi menu  
		if (MenuRoot.state == MenuState.MATCHMAKING)
		{
			InvokeMenu(MenuState.MULTI);
		}
		else if (MenuRoot.state == MenuState.CUSTOMRACE_LOBBY && !PhotonHelper.IsCustomRace)
		{
			InvokeMenu(MenuState.MULTI);
		}
		else
		{
			InvokeMenu(MenuRoot, 0.25f);
		}
	}

	public void ShowLoading()
	{
		loading.SetActive(true);
	}

	/// <summary>
	/// Rebuilding the tree puts MenuRoot back at the main menu. Every mapped menu is then hidden,
	/// skipping null entries, before the splash animates in.
	/// </summary>
	public void BackToSplash()
	{
		topBar.SetActive(false);
		InitMenu();
		foreach (var item in menus)
		{
			if (item.Value != null)
			{
				item.Value.SetActive(false);
			}
		}

		splashController.gameObject.SetActive(true);
		splashController.GetComponent<BaseMenuController>().AnimateIn();
	}

	void Update()
	{
		// If InvokeMenu is called again before the timer fires, the timer restarts and only the
		// last target opens.
		if (invoking)
		{
			invokeTimer += Time.deltaTime;

			if (invokeTimer >= invokeTime)
			{
				invoking = false;
				invokeTimer = 0f;
				OpenMenu();
			}
		}
	}

	public LinkedMenuItem GetMenu()
	{
		return MenuRoot;
	}

	public bool CanOpen(MenuState state)
	{
		return !invoking && MenuRoot.state != state;
	}

	/// <summary>
	/// Does nothing at the tree's root, where prev is null.
	/// </summary>
	public void PreviousMenu()
	{
		if (MenuRoot.prev != null)
		{
			Debug.Log("Previous: " + MenuRoot.state + " -> " + MenuRoot.prev.state);
			InvokeMenu(MenuRoot.prev, 0.25f);
		}
	}

	/// <summary>
	/// Checks the given node itself, then walks up through prev, returning the nearest node with
	/// the state.
	/// </summary>
	private LinkedMenuItem FindPreviousMenu(LinkedMenuItem item, MenuState state)
	{
		//Goes down the tree and finds the last occurance of the menu item with that state. 
		while (item != null)
		{
			if (item.state == state)
			{
				return item;
			}

			item = item.prev;
		}

		return null;
	}

	/// <summary>
	/// Not recursive: it matches the given node, then only the direct children of MenuRoot. Deeper
	/// nodes are left to FindPreviousMenu or the fallback.
	/// </summary>
	private LinkedMenuItem FindMenu(LinkedMenuItem item, MenuState state)
	{
		if (item == null)
		{
			return null;
		}

		if (item.state == state)
		{
			return item;
		}

		foreach (var node in MenuRoot.nodes)
		{
			if (node.state == state)
			{
				return node;
			}
		}

		return null;
	}

	/// <summary>
	/// Lookup runs in order: the current node and MenuRoot's children, then ancestors, then a new
	/// node under the current one. For example, from TIME_TRIAL, LEADERBOARDS is a child; from
	/// LEADERBOARDS, TIME_TRIAL is an ancestor. SHOP is in no branch, so it gets a new node whose
	/// prev is the current one, and back returns there.
	/// </summary>
	public void InvokeMenu(MenuState state)
	{
		var menu = FindMenu(MenuRoot, state);
		if (menu == null)
		{
			menu = FindPreviousMenu(MenuRoot, state);
		}

		if (menu != null)
		{
			InvokeMenu(menu, 0.25f);
		}
		else
		{
			Debug.Log("menu fallback: " + state + ", from " + MenuRoot.state);
			InvokeMenu(new LinkedMenuItem(MenuRoot, state), 0.25f);
		}
	}

	/// <summary>
	/// Only records the target and starts the timer; nothing opens until Update fires.
	/// </summary>
	public void InvokeMenu(LinkedMenuItem menu, float time = 0.25f)
	{
		MenuRoot = menu;

		invokeTimer = 0f;
		invokeTime = time;
		invoking = true;
	}

	public void OpenMenu()
	{
		Debug.Log("open menu: " + MenuRoot.state);
		// MenuRoot.state must be a key in menus, or the dictionary lookup throws.
		OpenMenu(menus[MenuRoot.state]);
	}

	private void OpenMenu(GameObject menu)
	{
		menu.GetComponent<BaseMenuController>().AnimateIn();
		menu.SetActive(true);
	}

	public void CloseCurrent()
	{
		// Uses the same lookup as OpenMenu, so the current state must be mapped.
		var controller = menus[MenuRoot.state].GetComponent<BaseMenuController>();
		controller.AnimateOut();
	}

	public void OpenTopBar()
	{
		// Runs when the bar is hidden or still has queued actions. The bar is reset to 100 above
		// its place, then slides and fades in after 0.2 seconds. A visible, idle bar is left
		// alone.
		if (!topBar.activeInHierarchy || topBarActions.GetCount() > 0)
		{
			topBar.SetActive(true);
			topBar.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(0, 100, 0);
			topBarActions.ClearActions();
			topBarActions.Delay(0.2f).MoveTo(topBar, Vector3.zero, 0.5f, EasingType.SINE_OUT);
			topBarActions.Delay(0.2f).FadeTo(topBar, 0f, 1f, 0.5f, EasingType.SINE_OUT);
		}
	}

	public void CloseTopBar()
	{
		topBarActions.ClearActions();
		topBarActions.MoveTo(topBar, new Vector3(0, 100, 0), 0.5f, EasingType.SINE_OUT);
		// The bar is deactivated after its fade-out, so the activeInHierarchy check in OpenTopBar
		// sees it as hidden.
		topBarActions.FadeTo(topBar, 1f, 0f, 0.5f, EasingType.SINE_OUT).Disable(topBar);
	}

	/// <summary>
	/// Called by Photon on disconnect. It reacts only while the player is in the multiplayer menus.
	/// </summary>
	private void OnDisconnectedFromPhoton()
	{
		if (MultiplayerMenuController.IsInMultiplayerMenus)
		{
			InvokeMenu(MenuState.MULTI);
			PopupController.Instance.Show("You were disconnected.");
		}
	}
}
