using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

// Multiplayer through the one-client Photon stand-in: the MULTI menu's connection, ranked matchmaking, the room
// browser and custom-race lobby, and the networked race. Each test runs the start's managers, logged in to its own
// backend stand-in, and the multiplayer menus as the menu scene holds them.
public class MultiplayerTests : GameTest
{
	readonly BackendServer server = new BackendServer();
	MenuStateController menus;
	MultiplayerMenuController multi;
	MatchMakingController matchmaking;
	RoomMenuController browser;
	RoomCreateController settings;
	CustomRaceController lobby;
	Button findMatch;

	public MultiplayerTests() {
		ClearStatics();
		int port = BackendServer.FreePort();
		server.Start(port);
		GameSetup.Build("http://127.0.0.1:" + port);
		foreach (string level in GameSetup.LevelNames) Application.scenes[level] = RaceScene;
		Application.scenes["mainmenu"] = BuildMenus;
		Application.LoadLevel("mainmenu");
		Engine.Frame();
		Assert.True(Wait(() => Backend.HasLoggedIn));
	}

	public override void Dispose() {
		base.Dispose();
		ClearStatics();
		server.Stop();
	}

	// What lives on between tests as it would between runs of the player: the Photon client, the cached profile, the
	// multiplayer modes, the menu position and the mode settings a scene is loaded with.
	static void ClearStatics() {
		PhotonNetwork.Disconnect();
		PhotonNetwork.player.customProperties.Clear();
		Profile.Clear();
		PhotonHelper.IsMatchmaking = PhotonHelper.IsCustomRace = false;
		PhotonHelper.CustomRaceRoom = null;
		Application.scenes.Clear();
		typeof(MenuStateController).GetField("MenuRoot", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		typeof(GameManager).GetField("_GlobalSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
	}

	// A button press that opens another menu, then the frames the menu change takes.
	static void Press(Action button) {
		button();
		Engine.Run(30);
	}

	static T Add<T>(Transform parent, string name = null) where T : Component {
		var go = new GameObject(name ?? typeof(T).Name);
		go.transform.SetParent(parent, false);
		return go.AddComponent<T>();
	}

	// A menu as the menu scene holds it: inactive, with its content window.
	static T Menu<T>() where T : BaseMenuController {
		var go = new GameObject(typeof(T).Name);
		go.SetActive(false);
		T menu = go.AddComponent<T>();
		menu.contentWindow = Add<CanvasGroup>(go.transform).gameObject;
		menu.contentWindow.AddComponent<BaseTransition>();
		return menu;
	}

	// The menu scene's state controller with the multiplayer menus and their inspector wiring.
	void BuildMenus() {
		menus = new GameObject("Menus").AddComponent<MenuStateController>();
		menus.topBar = new GameObject("TopBar");
		menus.splashController = Menu<SplashMenuController>();
		menus.splashController.title = menus.splashController.sceneRoot = menus.splashController.fade = new GameObject("Splash");
		multi = Menu<MultiplayerMenuController>();
		multi.carPreview = Add<CarPreviewController>(multi.transform);
		findMatch = Add<Button>(multi.transform);
		findMatch.gameObject.AddComponent<OnlineMenuItem>().connectingIndicator = new GameObject("Connecting");
		matchmaking = Menu<MatchMakingController>();
		matchmaking.infoText = Add<TextMeshProUGUI>(matchmaking.transform);
		for (int i = 0; i < 4; i++) {
			var item = Add<MatchMakingItem>(matchmaking.transform);
			item.nameText = Add<TextMeshProUGUI>(item.transform);
			item.icon = Add<Image>(item.transform);
			item.readyIndicator = new GameObject("Ready");
			matchmaking.items.Add(item);
		}
		browser = Menu<RoomMenuController>();
		browser.itemRoot = Node("Rooms", browser.transform);
		browser.topBar = Node("Tabs", browser.transform);
		browser.loadingIcon = Node("Loading", browser.transform);
		browser.infoLabel = Add<TextMeshProUGUI>(browser.transform);
		// The row prefab sits, like the start's prefabs, under its inactive prefab root.
		var row = Add<RoomItemHelper>(null, "RoomRow");
		row.friendlyName = Add<TextMeshProUGUI>(row.transform);
		row.players = Add<TextMeshProUGUI>(row.transform);
		row.transform.SetParent(GameSetup.BaseCar.transform.parent, false);
		browser.roomPrefab = row.gameObject;
		settings = Menu<RoomCreateController>();
		settings.buttonText = Add<TextMeshProUGUI>(settings.transform);
		lobby = Menu<CustomRaceController>();
		lobby.infoText = Add<TextMeshProUGUI>(lobby.transform);
		lobby.settingsButton = Add<Button>(lobby.transform);
		lobby.readyButton = Add<Button>(lobby.transform);
		lobby.customSettingsButton = Add<CustomRaceSettingsButton>(lobby.transform);
		lobby.customSettingsButton.settingsText = Add<TextMeshProUGUI>(lobby.customSettingsButton.transform);
		lobby.customSettingsButton.levelImage = Add<Image>(lobby.customSettingsButton.transform);
		for (int i = 0; i < 2; i++) {
			var item = Add<CustomRacePlayerItem>(lobby.transform);
			item.playerName = Add<TextMeshProUGUI>(item.transform);
			item.readyIcon = new GameObject("Ready");
			item.playerIcon = Add<Image>(item.transform);
			item.carIcon = Add<Image>(item.transform);
			lobby.items.Add(item);
		}
		menus.multiMenu = multi.gameObject;
		menus.matchmaking = matchmaking.gameObject;
		menus.joinCreate = browser.gameObject;
		menus.createRoom = settings.gameObject;
		menus.customRaceLobby = lobby.gameObject;
	}

	static Transform Node(string name, Transform parent = null) {
		var t = new GameObject(name).transform;
		t.SetParent(parent, false);
		return t;
	}

	// The objects of a track scene the networked race runs on: spawn grid, two checkpoints, a straight spline, network
	// zone, camera, shadow and particle managers, the HUD's input buttons and results, and the scene's GameManager, Race
	// and RankSystem, each with its PhotonView.
	static void RaceScene() {
		var refs = new GameObject("SceneReferences").AddComponent<SceneReferences>();
		refs.SpawnPoints = Node("SpawnPoints");
		for (int i = 0; i < 4; i++) Node("Spawn" + i, refs.SpawnPoints).position = new Vector3(4 * i, 0, -5 * i);
		refs.Checkpoints = Node("Checkpoints");
		for (int i = 0; i < 2; i++) {
			var gate = Add<BoxCollider>(refs.Checkpoints, "Checkpoint" + i);
			gate.tag = "Checkpoint";
			gate.transform.position = new Vector3(0, 0, 500 * (i + 1));
		}
		refs.Splines = Node("Splines");
		refs.DefaultSpline = Add<Spline>(refs.Splines);
		refs.DefaultSpline.Points = Enumerable.Range(0, 4).Select(i => new Vector3(0, 0, 100 * i)).ToList();
		refs.DefaultSpline.UpdateRealPoints();
		refs.NetworkZone = Node("NetworkZone");
		refs.NetworkZone.localScale = new Vector3(1000, 100, 1000);
		refs.CarShadowLight = Node("Light");
		new GameObject("Camera", typeof(Rigidbody), typeof(CameraController));
		var effects = new GameObject("Effects", typeof(CarShadowRender), typeof(ParticleSystem)).AddComponent<ParticleManager>();
		effects.smokeParticles = effects.collisionParticles = effects.turboParticles = effects.GetComponent<ParticleSystem>();
		var ui = new GameObject("UI", typeof(UIColorController)).AddComponent<UI>();
		ui.enabled = false;
		ui.leftButton = ui.rightButton = ui.leftBoost = ui.rightBoost = ui.GetComponent<UIColorController>();
		ui.Results = Add<ResultsScreen>(ui.transform);
		ui.Results.gameObject.SetActive(false);
		new GameObject("GameManager", typeof(PhotonView), typeof(GameManager));
		new GameObject("Race", typeof(PhotonView), typeof(Race));
		new GameObject("RankSystem", typeof(PhotonView), typeof(RankSystem));
	}

	static Hashtable Props { get { return PhotonNetwork.player.customProperties; } }
	static int Rank { get { return Profile.GetProfile().root.GetInt("rank"); } }

	void OpenMulti() { Press(() => menus.InvokeMenu(MenuState.MULTI)); }

	// From the MULTI menu: the room browser, its "create room" screen, then that screen's create button.
	void EnterNewCustomRoom() {
		OpenMulti();
		Press(multi.OnCustomButton);
		Press(browser.OnCreateRoom);
		Press(settings.OnCreateRoom);
	}

	[Fact]
	public void OpeningTheMultiMenuConnectsWithTheProfileProperties() {
		Assert.False(PhotonNetwork.connected);
		OpenMulti();
		Assert.True(multi.gameObject.activeSelf);
		Assert.True(PhotonNetwork.connected);
		Assert.Equal(Backend.Instance.myDevice, PhotonNetwork.playerName);
		Assert.Equal("Player", Props["username"]);
		Assert.Equal(0, Props["rank"]);
		ProfileHelper.SetObject("rank", 140);
		Assert.Equal(140, Props["rank"]);
		Assert.True(findMatch.interactable);
	}

	[Fact]
	public void ALostConnectionComesBackWhileInTheMultiMenu() {
		OpenMulti();
		PhotonNetwork.Disconnect();
		Engine.Run(2);
		Assert.False(findMatch.interactable);
		Assert.True(findMatch.GetComponent<OnlineMenuItem>().connectingIndicator.activeSelf);
		Assert.True(Engine.RunUntil(() => PhotonNetwork.connected, 6));
		Engine.Frame();
		Assert.True(findMatch.interactable);
	}

	// Probe: counts the failed random joins the game's matchmaking makes, and the failed joins by name.
	class JoinFailures : MonoBehaviour {
		public int count, named;
		void OnPhotonRandomJoinFailed(object[] codeAndMessage) { count++; }
		void OnPhotonJoinRoomFailed(object[] codeAndMessage) { named++; }
	}

	[Fact]
	public void MatchmakingWithNoOpenRoomWidensItsWindowThenCreatesARoomAtOwnRank() {
		ProfileHelper.SetObject("rank", 300);
		OpenMulti();
		var failures = new GameObject("Probe").AddComponent<JoinFailures>();
		Press(multi.OnFindMatchButton);
		Assert.Equal(11, failures.count);
		Room first = PhotonNetwork.room;
		Assert.Equal(300, first.customProperties["C0"]);
		Assert.Equal(4, first.maxPlayers);
		Assert.StartsWith("Searching for players...", matchmaking.infoText.text);
		Assert.Equal("Player", matchmaking.items[0].nameText.text);

		// Back out, then search again from rank 140: the room at 300 comes in reach once the window has grown to 300.
		Press(matchmaking.OnBackButton);
		Assert.Null(PhotonNetwork.room);
		Assert.False(PhotonHelper.IsMatchmaking);
		ProfileHelper.SetObject("rank", 140);
		failures.count = 0;
		Press(multi.OnFindMatchButton);
		Assert.Equal(10, failures.count);
		Assert.Equal(first.name, PhotonNetwork.room.name);
	}

	[Fact]
	public void TheLobbysReadyTogglesThePlayersReadyAndTheRoomCarriesSceneAndLaps() {
		OpenMulti();
		Press(multi.OnCustomButton);
		Assert.Equal("No available rooms!", browser.infoLabel.text);
		Press(browser.OnCreateRoom);
		Assert.Equal("Create room", settings.buttonText.text);
		Press(settings.OnCreateRoom);
		Room room = PhotonNetwork.room;
		Assert.Equal("Player's room", room.customProperties["name"]);
		Assert.Equal(GameSetup.LevelNames[0], room.customProperties["scene"]);
		Assert.Equal(3, room.customProperties["laps"]);
		Assert.Equal(GameSetup.CarNames[0], Props["car"]);
		Assert.Equal("Player's room", lobby.infoText.text);
		Assert.False(lobby.readyButton.interactable);
		lobby.OnReadyButton();
		Assert.Equal(true, Props["ready"]);
		Engine.Frame();
		Assert.True(lobby.items[0].readyIcon.activeSelf);
		lobby.OnReadyButton();
		Assert.Equal(false, Props["ready"]);
	}

	[Fact]
	public void TheRoomSettingsScreenSetsTheRoomsLapsAndSize() {
		EnterNewCustomRoom();
		Press(lobby.OnSettingsButton);
		Assert.Equal("Ok", settings.buttonText.text);
		SettingsManager.Instance.Find("customRaceLapCount").SetValue(5);
		SettingsManager.Instance.Find("customRaceMaxPlayers").SetValue(6);
		Press(settings.OnBackButton);
		Assert.Equal(5, PhotonNetwork.room.customProperties["laps"]);
		Assert.Equal(6, PhotonNetwork.room.maxPlayers);
		Assert.Equal(5, GameManager.GlobalSettings.LapCount);
		Assert.EndsWith("Laps: 5", lobby.customSettingsButton.settingsText.text);
	}

	[Fact]
	public void TheRoomBrowserListsAnOpenRoomAndItsRowJoinsIt() {
		EnterNewCustomRoom();
		string name = PhotonNetwork.room.name;
		Press(lobby.OnBackButton);
		Assert.Null(PhotonNetwork.room);
		Press(multi.OnCustomButton);
		var row = browser.itemRoot.GetComponentInChildren<RoomItemHelper>();
		Assert.Equal("Player's room", row.friendlyName.text);
		Assert.Equal("0/4", row.players.text);
		Press(row.OnJoin);
		Assert.True(lobby.gameObject.activeSelf);
		Assert.Equal(name, PhotonNetwork.room.name);
		Assert.Single(PhotonNetwork.GetRoomList());
	}

	[Fact]
	public void JoiningARoomThatIsGoneFromTheBrowserMakesARoomOfTheirOwn() {
		EnterNewCustomRoom();
		Press(lobby.OnBackButton);
		Press(multi.OnCustomButton);
		var row = browser.itemRoot.GetComponentInChildren<RoomItemHelper>();
		// The listed room has closed since.
		row.roomName = "closed";
		var failures = new GameObject("Probe").AddComponent<JoinFailures>();
		Press(row.OnJoin);
		Assert.Equal(1, failures.named);
		Assert.True(lobby.gameObject.activeSelf);
		Assert.True(PhotonNetwork.isMasterClient);
		Assert.Equal(new[] { PhotonNetwork.player }, PhotonNetwork.playerList);
	}

	[Fact]
	public void InARoomTheCarIsRegisteredAndReadyStartsTheCountdown() {
		EnterNewCustomRoom();
		float countdown = -1;
		Action<float> onCountdown = t => countdown = t;
		Race.OnCountdownStart += onCountdown;
		try {
			PhotonNetwork.LoadLevel(GameSetup.LevelNames[0]);
			Engine.Run(3);
			ArcadeCarController car = GameManager.Instance.PlayerCar;
			Assert.Same(car, GameManager.Instance.MultiplayerCars[PhotonNetwork.player]);
			Assert.True(car.GetPhotonView().isMine);
			Assert.Equal(new[] { PhotonNetwork.player }, Race.Instance.Players);
			Assert.Equal(Race.State.STARTING, Race.Instance.RaceState);
			Assert.True(countdown > 0);
			Assert.True(Engine.RunUntil(() => Race.Instance.RaceState == Race.State.STARTED, 12));
			Assert.True(car.EngineRunning());
		} finally {
			Race.OnCountdownStart -= onCountdown;
		}
	}

	// A ranked room may start with its creator alone (the inspector's minimum), so the ranked race runs on one client.
	void StartRankedRace() {
		GameSetup.Persistent.GetComponent<PhotonHelper>().minimumPlayers = 1;
		ProfileHelper.SetObject("rank", 140);
		OpenMulti();
		float asked = Time.time;
		Press(multi.OnFindMatchButton);
		Assert.True(Engine.RunUntil(() => Race.Instance != null && Race.Instance.RaceState == Race.State.STARTING, 20));
		Assert.InRange(Time.time - asked, 3 * 5, 3 * 5 + 1);
		Assert.False(PhotonNetwork.room.open);
	}

	[Fact]
	public void LeavingARankedRaceCostsRankAndTheNextSearchStartsAgain() {
		StartRankedRace();
		Application.LoadLevel("mainmenu");
		Engine.Run(30);
		Assert.Equal(90, Rank);
		Assert.False(PhotonHelper.IsMatchmaking);
		Assert.True(multi.gameObject.activeSelf);
		Assert.True(PhotonNetwork.connected);
		Press(multi.OnFindMatchButton);
		Assert.True(Engine.RunUntil(() => Race.Instance != null, 20));
	}

	// The laps are driven by the checkpoint triggers the physics would report, two seconds apart.
	static void DriveThreeLaps(ArcadeCarController car) {
		Collider[] gates = SceneReferences.Instance.Checkpoints.GetComponentsInChildren<Collider>();
		for (int i = 0; i < 6; i++) {
			Engine.Run(60);
			car.lapCheck.OnTriggerEnter(gates[1 - i % 2]);
		}
	}

	// Another racer's three laps have come in, faster than the player's: second place is no win. With one client, that
	// racer is a score entry for a car that is never placed on the track.
	[Fact]
	public void FinishingARankedRaceBehindAnotherRacerCountsNoWin() {
		StartRankedRace();
		Assert.True(Engine.RunUntil(() => Race.Instance.RaceState == Race.State.STARTED, 12));
		ArcadeCarController car = GameManager.Instance.PlayerCar;
		var rival = new GameObject("Rival");
		rival.SetActive(false);
		Race.Instance.Scores[rival.AddComponent<ArcadeCarController>()] = new List<float> { 1, 1, 1 };
		DriveThreeLaps(car);
		Assert.Equal(1, Race.Instance.GetPlacement(car));
		Assert.Equal(0, Profile.GetProfile().root.GetInt("wins", 0));
	}

	// Alone in the game, the backend's rank change is 0.
	[Fact]
	public void FinishingARankedRaceSendsTheLapsAndTakesTheRankChangeFromTheBackend() {
		int? delta = null;
		Action<int, int> onRank = (score, placement) => delta = score;
		RankSystem.OnRankUpdate += onRank;
		try {
			StartRankedRace();
			Assert.True(Engine.RunUntil(() => Race.Instance.RaceState == Race.State.STARTED, 12));
			ArcadeCarController car = GameManager.Instance.PlayerCar;
			DriveThreeLaps(car);
			Assert.Equal(3, Race.Instance.Scores[car].Count);
			Assert.InRange(Race.Instance.GetTotalTime(car), 5.9f, 6.1f);
			Assert.True(Wait(() => delta != null));
			Assert.Equal(Race.State.FINISHED, Race.Instance.RaceState);
			Assert.Equal(0, Props["rankDelta"]);
			Assert.Equal(140, Props["rank"]);
		} finally {
			RankSystem.OnRankUpdate -= onRank;
		}
	}
}
