/*
 * Drives the game's menus end to end against a local backend server. Each instance captures
 * console output, clears the menu and profile statics, starts the server, registers a "mainmenu"
 * factory that builds the menu canvas in code, builds the game's managers, waits for login and
 * leaves the splash. BuildMenus assembles the scene with Node, then fills unset inspector fields
 * with Wire and gives buttons their looks with Helper. Go and Shown press a handler and wait until
 * exactly one menu is visible and fully faded in, while Call sends requests as another device.
 * Dispose restores the console and fails if any logged text contains "Exception".
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The menus as a player meets them: the start's managers with the backend stand-in, the menu scene, and each screen's handlers.
public class MenuTests : GameTest
{
	/// <summary>
	/// Static, so every instance shares one client; Call sends through it synchronously.
	/// </summary>
	static readonly HttpClient http = new HttpClient();
	/// <summary>
	/// A new server per instance: the constructor starts it on a free port and Dispose stops it.
	/// </summary>
	readonly BackendServer server = new BackendServer();
	/// <summary>
	/// Collects everything written to the console; tests search it for lines such as "open menu:
	/// SINGLE", and Dispose searches it for exceptions.
	/// </summary>
	readonly StringWriter log = new StringWriter();
	/// <summary>
	/// Saved when the instance is created so Dispose can put the process-wide writers back.
	/// </summary>
	readonly TextWriter stdout = Console.Out, stderr = Console.Error;
	/// <summary>
	/// Parent of the row, item and button templates the menus copy; it is inactive and survives
	/// level loads, and each BuildMenus run adds another set of templates under it.
	/// </summary>
	readonly Transform prefabs;
	/// <summary>
	/// Reassigned by the scene factory on every load of "mainmenu", so after a reload it points at
	/// the newly built canvas.
	/// </summary>
	MenuStateController menus;

	// A fresh start: the menu position and the cached profile live in statics, the managers log in, the player leaves the splash.
	public MenuTests() {
		// The thread-safe wrapper lets writes arriving from more than one thread land in the one
		// StringWriter without interleaving inside a write.
		var sync = TextWriter.Synchronized(log);
		Console.SetOut(sync);
		Console.SetError(sync);
		// Cleared by reflection because the fields are private statics. Left set, a load would
		// reopen the menu an earlier instance left open instead of starting at the splash.
		typeof(MenuStateController).GetField("MenuRoot", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
		typeof(MenuStateController).GetField("firstLoad", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, true);
		ProfileData.ProfileToShow = null;
		Profile.Clear();
		// Must start before GameSetup.Build, which is handed this port as the backend address.
		server.Start(BackendServer.FreePort());
		var root = new GameObject("MenuPrefabs");
		root.SetActive(false);
		UnityEngine.Object.DontDestroyOnLoad(root);
		prefabs = root.transform;
		// LoadLevel runs the registered factory, so every later load of "mainmenu" builds a fresh
		// canvas and rebinds menus.
		Application.scenes["mainmenu"] = () => menus = BuildMenus();
		Application.LoadLevel("mainmenu");
		GameSetup.Build("http://127.0.0.1:" + server.Port);
		// One frame starts the components; the login then goes over HTTP, so Wait gives it
		// wall-clock time instead of a fixed frame count.
		Engine.Frame();
		Assert.True(Wait(() => Backend.HasLoggedIn));
		// Ends with the main menu shown, the starting point every test assumes.
		Go(menus.splashController.OnPlayButton, menus.mainMenu);
	}

	// No handler on the way threw (the engine logs what a message method throws and carries on).
	public override void Dispose() {
		// The scene table outlives this instance, and its factory writes to this instance's menus,
		// so it is removed first.
		Application.scenes.Remove("mainmenu");
		Console.SetOut(stdout);
		Console.SetError(stderr);
		base.Dispose();
		server.Stop();
		// Checked only after the console, engine and server are cleaned up, so a failure here
		// still leaves the next test a clean start.
		Assert.DoesNotContain("Exception", log.ToString());
	}

	// The menu scene as the editor holds it: one canvas with the top bar, splash, popup, rewards and every menu screen (inactive until opened).
	MenuStateController BuildMenus() {
		// Kept inactive while it is put together, so no component runs its activation code before
		// its fields are wired; it is switched on at the end.
		var canvas = new GameObject("Canvas");
		canvas.SetActive(false);
		var ctl = canvas.AddComponent<MenuStateController>();
		ctl.topBar = Node("TopBar", canvas.transform, typeof(CanvasGroup), typeof(MenuHeaderController));
		ctl.topBar.SetActive(false);
		ctl.loading = Node("Loading", canvas.transform);
		ctl.loading.SetActive(false);
		// Wire gives the splash its missing parts, then contentWindow is replaced with one
		// carrying CanvasGroup and ContentAnimation, which the transitions and Shown read.
		ctl.splashController = Wire(Node("Splash", canvas.transform, typeof(SplashMenuController)).GetComponent<SplashMenuController>());
		ctl.splashController.contentWindow = Node("Content", ctl.splashController.transform, typeof(CanvasGroup), typeof(ContentAnimation));
		// The chest root that Wire creates is bare, so the chest opener is added afterwards and
		// the root starts hidden.
		ctl.rewardsController = Wire(Node("Rewards", canvas.transform, typeof(VallaNex.ActionHandler), typeof(RaceRewardsController)).GetComponent<RaceRewardsController>());
		ctl.rewardsController.chestRoot.AddComponent<ChestOpenController>();
		ctl.rewardsController.chestRoot.SetActive(false);
		Wire(Node("Popup", canvas.transform, typeof(VallaNex.ActionHandler), typeof(PopupController)).GetComponent<PopupController>()).stripe.SetActive(false);
		// The screens of these tests and the multiplayer hub; the others (shop, paint, lobbies...) are plain menus here.
		Type[] types = { typeof(MainMenuController), typeof(SingleplayerMenuController), typeof(MultiplayerMenuController), typeof(GarageController), typeof(TimeTrialMenuController),
			typeof(SingleRaceMenuController), typeof(SingleRaceOptionsController), typeof(ProfileMenuController), typeof(LeaderboardController), typeof(TrackSelectController),
			typeof(DailyChallengeMenuController), typeof(GrandPrixMenuController), typeof(CupMenuController), typeof(CarUpgradeController) };
		// Parallel to types: a menu field whose name is at index i gets types[i]. The two arrays
		// must keep the same order, and the names must match MenuStateController's field names.
		string[] names = { "mainMenu", "singleMenu", "multiMenu", "garage", "timeTrial", "singleRace", "singleRaceOptions", "profile", "leaderboards", "trackSelect", "dailyChallenge", "grandPrix", "cupMenu", "upgrade" };
		// Visits each public GameObject field of the controller that is still null; topBar and
		// loading are already set, so each remaining field becomes a menu screen.
		foreach (FieldInfo f in typeof(MenuStateController).GetFields())
			if (f.FieldType == typeof(GameObject) && f.GetValue(ctl) == null) {
				var menu = Node(f.Name, canvas.transform);
				menu.SetActive(false);
				// For example "garage" is at index 3 and gets GarageController; a field such as
				// "shop" is absent, gives -1, and gets a plain BaseMenuController.
				int i = Array.IndexOf(names, f.Name);
				((BaseMenuController)menu.AddComponent(i < 0 ? typeof(BaseMenuController) : types[i])).contentWindow = Node("Content", menu.transform, typeof(CanvasGroup), typeof(ContentAnimation));
				f.SetValue(ctl, menu);
			}
		var cups = ctl.cupMenu.GetComponent<CupMenuController>();
		cups.cups = GameSetup.Cups();
		// The cup rows need a Button, since the cup test reads each row's interactable flag.
		cups.levelItemPrefab = Wire(Node("CupLevelItem", prefabs, typeof(CupLevelItem), typeof(Button)).GetComponent<CupLevelItem>()).gameObject;
		var row = Wire(Node("LevelButton", prefabs, typeof(LevelButton), typeof(Button)).GetComponent<LevelButton>());
		// The template's own Button is wired to its Click; the track-pick test clicks rows through
		// onClick.
		row.GetComponent<Button>().onClick.AddListener(row.Click);
		ctl.trackSelect.GetComponent<TrackSelectController>().TrackSelectorPrefab = row.gameObject;
		var board = ctl.leaderboards.GetComponent<LeaderboardController>();
		board.itemPrefab = Wire(Node("LeaderboardItem", prefabs, typeof(LeaderboardItem), typeof(Image)).GetComponent<LeaderboardItem>()).gameObject;
		// Default icon for rows whose player has no icon of their own.
		board.defaultPlayerIcon = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
		board.topBar = Node("Tabs", board.transform).transform;
		// The tabs become children 0, 1 and 2 of the tab bar in this order; the friends check
		// reads child 2's text colour.
		foreach (string tab in new[] { "Global", "Local", "Friends" }) Helper(Node(tab, board.topBar, typeof(Button), typeof(TextMeshProUGUI), typeof(ButtonHelper)));
		// The multiplayer hub reuses the same leaderboard screen, which the rank test opens from
		// there.
		ctl.multiMenu.GetComponent<MultiplayerMenuController>().leaderboard = board;
		// The race options: a button row for the bot count and a slider for the difficulty, its change event wired to the label update.
		var options = ctl.singleRaceOptions.GetComponent<BaseMenuController>().contentWindow.transform;
		// The bot count is stored under "singleRaceBotCount"; the title is prefixed to the count,
		// as in "Bots: 3".
		var bots = Node("Bots", options, typeof(SelectionButtonController)).GetComponent<SelectionButtonController>();
		bots.settingsKey = "singleRaceBotCount";
		bots.title = "Bots: ";
		// Wire runs before buttonPrefab is read; every option button the selector creates is a
		// copy of this template, with a Label child for its text.
		Wire(bots).buttonPrefab = Helper(Node("OptionButton", prefabs, typeof(Button), typeof(ButtonHelper)));
		Node("Label", bots.buttonPrefab.transform, typeof(TextMeshProUGUI));
		// Wire creates the slider and its title label; the value is stored under
		// "singleRaceDifficulty" and shown as a percent with the given title and suffix.
		var slider = Wire(Node("Difficulty", options, typeof(SliderSelectionController)).GetComponent<SliderSelectionController>());
		slider.playerPrefsKey = "singleRaceDifficulty";
		slider.type = SliderSelectionController.SliderValueType.PERCENT;
		slider.title = "Difficulty: ";
		slider.suffix = "%";
		// Without this listener, setting slider.value would leave the label unchanged; the race
		// options test expects "Difficulty: 80%" straight after setting 0.8.
		slider.slider.onValueChanged.AddListener(v => slider.OnValueUpdate());
		// The true argument includes the inactive screens. This runs after the fields set above,
		// which Wire skips, so those stay as set.
		foreach (var menu in canvas.GetComponentsInChildren<BaseMenuController>(true)) Wire(menu);
		var upgrade = ctl.upgrade.GetComponent<CarUpgradeController>();
		// One item per enum value, in declaration order; the upgrade test takes item 0 as the
		// speed upgrade and checks it against speedCount.
		foreach (CarUpgradeManager.UpgradeType type in Enum.GetValues(typeof(CarUpgradeManager.UpgradeType))) {
			var item = Wire(Node(type.ToString(), upgrade.contentWindow.transform, typeof(UpgradeItemController)).GetComponent<UpgradeItemController>());
			item.upgradeType = type;
			upgrade.upgradeItems.Add(item);
		}
		ctl.dailyChallenge.GetComponent<DailyChallengeMenuController>().levelButton.ShowSelectedLevel = false;
		var garage = ctl.garage.GetComponent<GarageController>();
		// Wire made the selector and its unlock panel separate objects; these links tie the panel
		// back to this garage.
		garage.carSelector.carUnlock.garage = garage;
		garage.unlockRoot = garage.carSelector.carUnlock.gameObject;
		// Gives the speed bar a 200-unit width, so the garage test can check a 35% stat as a
		// 70-unit bar.
		garage.carSelector.speedBar.GetComponent<RectTransform>().sizeDelta = new Vector2(200, 20);
		// The header's profile button then fills the profile screen's own ProfileData.
		ctl.topBar.GetComponent<MenuHeaderController>().profileMenu = ctl.profile.GetComponent<ProfileMenuController>().profileData;
		// Switching the canvas on starts every screen at once, with all fields already in place.
		canvas.SetActive(true);
		return ctl;
	}

	/// <summary>
	/// Each node gets a RectTransform before its other components, as UI objects carry one;
	/// SetParent with false keeps its local layout under the new parent.
	/// </summary>
	static GameObject Node(string name, Transform parent, params Type[] components) {
		var go = new GameObject(name);
		go.transform.SetParent(parent, false);
		go.AddComponent<RectTransform>();
		foreach (var type in components) go.AddComponent(type);
		return go;
	}

	// Gives each unset inspector field of c that holds a UI piece or one of the game's parts (not another menu) an object of its own under c;
	// a text sits in a box of its own, since code toggles a text's parent.
	static T Wire<T>(T c) where T : Component {
		// Public instance fields, including inherited ones such as contentWindow.
		foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) {
			Type t = f.FieldType;
			// Game parts are MonoBehaviours from the game's own assembly; menu controllers are
			// excluded so a screen never gets a private copy of another screen.
			bool game = t.Assembly == typeof(MenuState).Assembly && t.IsSubclassOf(typeof(MonoBehaviour)) && !t.IsSubclassOf(typeof(BaseMenuController));
			// UI pieces are plain GameObjects, Transforms, and components from UnityEngine.UI or
			// TMPro; fields of other types, like strings or sprites, are left alone.
			bool ui = t == typeof(GameObject) || typeof(Transform).IsAssignableFrom(t) || t.IsSubclassOf(typeof(Component)) && (t.Namespace == "UnityEngine.UI" || t.Namespace == "TMPro");
			// Fields that already hold an object are kept, which is why callers set fields before
			// calling Wire.
			if (f.GetValue(c) as UnityEngine.Object != null || !game && !ui) continue;
			// For example a TMP_Text field "carName" ends up as node "carName" inside node
			// "carNameBox" under c.
			Transform parent = t.IsSubclassOf(typeof(TMP_Text)) ? Node(f.Name + "Box", c.transform).transform : c.transform;
			// GameObject and Transform fields get a bare node; a Transform field then receives the
			// node's RectTransform. Other fields get a node carrying a component of the field's
			// own type.
			GameObject go = Node(f.Name, parent, t == typeof(GameObject) || typeof(Transform).IsAssignableFrom(t) ? new Type[0] : new[] { t });
			f.SetValue(c, t == typeof(GameObject) ? go : (object)go.GetComponent(t));
			// Recurses so a game part's own fields are filled the same way under its new object.
			if (game) Wire((Component)f.GetValue(c));
		}
		return c;
	}

	// A button's look: normal, pressed (smaller) and inactive (greyed) states over its own rectangle.
	static GameObject Helper(GameObject button) {
		var helper = button.GetComponent<ButtonHelper>();
		helper.normalState = State(1f, 1f);
		helper.pressedState = State(0.9f, 0.8f);
		helper.inactiveState = State(1f, 0.5f);
		helper.rootTransform = button.GetComponent<RectTransform>();
		return button;
	}

	/// <summary>
	/// Scale and grey level of one button state; for example the pressed state is 0.9 scale on 0.8
	/// grey, the values the visual helpers test reads back.
	/// </summary>
	static ButtonState State(float scale, float shade) {
		var state = ScriptableObject.CreateInstance<ButtonState>();
		state.scale = scale;
		state.bgColor = new Color(shade, shade, shade, 1f);
		return state;
	}

	// Presses a button's handler and waits until the menu it opens is the only one shown, its transition done.
	void Go(Action press, GameObject menu) {
		press();
		// RunUntil advances frames until Shown holds, with a limit of 2; the failure message names
		// the menu that never showed.
		Assert.True(Engine.RunUntil(() => Shown(menu), 2), menu.name + " not shown");
	}

	bool Shown(GameObject menu) {
		var content = menu.GetComponent<BaseMenuController>().contentWindow;
		// Every GameObject menu field except topBar and loading must be active exactly when it is
		// the target. The target's content must also be fully faded in, interactable and at full
		// scale, which is the end of its opening transition.
		return typeof(MenuStateController).GetFields().All(f => f.FieldType != typeof(GameObject) || f.Name == "topBar" || f.Name == "loading" || ((GameObject)f.GetValue(menus)).activeSelf == ((GameObject)f.GetValue(menus) == menu))
			&& content.GetComponent<CanvasGroup>().alpha > 0.999f && content.GetComponent<CanvasGroup>().interactable && content.transform.localScale == Vector3.one;
	}

	// Another player's request to the backend stand-in, as their game would send it.
	JsonNode Call(string device, string path, string body = null) {
		// GET when there is no body, POST otherwise. The server tells players apart by the device
		// in the "login" header, so one string acts as one player.
		var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, "http://127.0.0.1:" + server.Port + path);
		req.Headers.Add("login", "{\"device\":\"" + device + "\"}");
		if (body != null) req.Content = new StringContent(body);
		// Blocks until the reply arrives and parses it as JSON; the caller gets null where a key
		// is missing.
		return JsonNode.Parse(http.Send(req).Content.ReadAsStringAsync().Result);
	}

	T Get<T>(GameObject menu) where T : Component { return menu.GetComponent<T>(); }

	/// <summary>
	/// Main menu to the singleplayer screen.
	/// </summary>
	void Single() { Go(Get<MainMenuController>(menus.mainMenu).OnSingleplayerButton, menus.singleMenu); }

	/// <summary>
	/// Main menu to singleplayer, then on to the time trial screen.
	/// </summary>
	void TimeTrial() {
		Single();
		Go(Get<SingleplayerMenuController>(menus.singleMenu).OnTimeTrialButton, menus.timeTrial);
	}

	[Fact]
	public void InvokeMenuOpensAChildAfterItsTransitionAndBackReturns() {
		var main = Get<MainMenuController>(menus.mainMenu);
		// Pressed directly rather than through Go, so the state in between can be checked: the
		// main menu stops taking input at once.
		main.OnSingleplayerButton();
		Assert.False(main.contentWindow.GetComponent<CanvasGroup>().interactable);
		Engine.Run(12);
		// Twelve frames in, the child is still inactive, since it opens only after the outgoing
		// transition ends.
		Assert.False(menus.singleMenu.activeSelf);
		Assert.True(Engine.RunUntil(() => Shown(menus.singleMenu), 1));
		Assert.Contains("open menu: SINGLE", log.ToString());
		Go(Get<SingleplayerMenuController>(menus.singleMenu).OnTimeTrialButton, menus.timeTrial);
		Go(Get<TimeTrialMenuController>(menus.timeTrial).OnGarageButton, menus.garage);
		Go(Get<GarageController>(menus.garage).OnBackButton, menus.timeTrial);
		// Going back logs the menu that was left and the menu it returns to.
		Assert.Contains("Previous: GARAGE -> TIME_TRIAL", log.ToString());
		// The header's currency button opens the shop over whatever menu is open; back returns to that menu.
		Go(menus.topBar.GetComponent<MenuHeaderController>().OnHardCurrency, menus.shop);
		// The shop is a plain menu here with no back handler, so the test fades it out and asks
		// the controller for the previous menu itself.
		Go(() => { Get<BaseMenuController>(menus.shop).AnimateOut(); menus.PreviousMenu(); }, menus.timeTrial);
		Go(Get<TimeTrialMenuController>(menus.timeTrial).OnBackButton, menus.singleMenu);
		Go(Get<SingleplayerMenuController>(menus.singleMenu).OnBackButton, menus.mainMenu);
	}

	[Fact]
	public void SceneReloadReopensThePreviousMenuOrFirstShowsTheRewards() {
		TimeTrial();
		// The first load is over, so the reload reopens the remembered time trial screen with its
		// header instead of the splash.
		Application.LoadLevel("mainmenu");
		Engine.Frame();
		Assert.False(menus.splashController.gameObject.activeSelf);
		Assert.True(Engine.RunUntil(() => Shown(menus.timeTrial) && menus.topBar.activeSelf, 1));
		// Waits for the save to reach the backend before granting experience.
		Assert.True(Wait(() => log.ToString().Contains("Save to backend: True")));
		// The experience just gained makes the next load show the rewards before the remembered
		// menu.
		ExperienceManager.Instance.GiveRaceExperience(1, false);
		Application.LoadLevel("mainmenu");
		Engine.Run(30);
		Assert.True(menus.rewardsController.stripe.gameObject.activeSelf);
		Assert.False(menus.timeTrial.activeSelf);
		// The next-reward panel follows the experience panel in.
		Assert.True(Engine.RunUntil(() => menus.rewardsController.nextReward.activeSelf, 2));
		Assert.True(Engine.RunUntil(() => Shown(menus.timeTrial), 6));
	}

	[Fact]
	public void PopupHidesTheMenuUntilItClosesAndADisconnectReturnsToMulti() {
		var popup = PopupController.Instance;
		menus.ShowPopup("Not enough currency!");
		Assert.True(popup.stripe.activeSelf && popup.FadeBackground.activeSelf);
		// While the popup is up, the menu and the header are hidden; once it closes by itself,
		// both come back and the fade background goes away.
		Engine.Run(45);
		Assert.False(menus.mainMenu.activeSelf);
		Assert.False(menus.topBar.activeSelf);
		Assert.True(Engine.RunUntil(() => Shown(menus.mainMenu) && menus.topBar.activeSelf, 3));
		Assert.False(popup.FadeBackground.activeSelf);
		Go(Get<MainMenuController>(menus.mainMenu).OnMultiplayerButton, menus.multiMenu);
		// A disconnect while in the multiplayer hub shows a popup and then opens the hub again;
		// two "open menu: MULTI" lines split the log into three parts.
		PhotonNetwork.Disconnect();
		Assert.True(Engine.RunUntil(() => popup.stripe.activeSelf, 1));
		Assert.Equal("You were disconnected.", popup.text.text);
		Assert.True(Engine.RunUntil(() => log.ToString().Split("open menu: MULTI").Length == 3 && Shown(menus.multiMenu), 1));
	}

	// Play pressed on the splash while the login is under way (here asked again) waits for it, then goes on to the main menu.
	[Fact]
	public void PlayPressedBeforeLoginWaitsForIt() {
		menus.BackToSplash();
		// Starting the login again keeps it under way when Play is pressed.
		Backend.Instance.Login(null);
		menus.splashController.OnPlayButton();
		Assert.True(menus.splashController.gameObject.activeSelf);
		// Until the login finishes, the Play button stays disabled and the popup says the game is
		// connecting.
		Assert.False(menus.splashController.playButton.interactable);
		Assert.Equal("Connecting...", PopupController.Instance.text.text);
		Assert.True(Wait(() => Shown(menus.mainMenu)));
		Assert.True(menus.splashController.playButton.interactable);
	}

	[Fact]
	public void GarageSelectsACarOnlyAtItsLevelWithAllFiveParts() {
		Go(Get<MainMenuController>(menus.mainMenu).OnGarageButton, menus.garage);
		var garage = Get<GarageController>(menus.garage);
		var swap = garage.carSelector;
		// The Buggy is only shown, not selected, because it unlocks at level 2.
		Assert.Equal("Mini", swap.carName.text);
		swap.OnNextButton();
		Assert.Equal("Buggy", swap.carName.text);
		// A speed stat of 0.35 on the 200-unit bar gives 70.
		Assert.Equal(200 * 0.35f, swap.speedBar.baseImage.sizeDelta.x, 3);
		Assert.Equal("1.Mini", PlayerPrefs.GetString("selected_car"));
		Assert.Equal("This car will be available at LEVEL 2", swap.carUnlock.availableText.text);
		// At level 2 with four of the five parts the car stays locked, its parts listed for sale.
		CloudPlayerPrefs.Instance.SetInt("totalExperience", ExperienceManager.Instance.ExperienceForLevel(2));
		foreach (var part in new[] { CarManager.CarPart.ENGINE, CarManager.CarPart.TRANSMISSION, CarManager.CarPart.EXHAUST, CarManager.CarPart.NITROUS })
			CarManager.Instance.UnlockCarPart("2.Buggy", part);
		// Stepping away and back refreshes the selector for the new level and the parts.
		swap.OnPreviousButton();
		swap.OnNextButton();
		Assert.Equal("1.Mini", PlayerPrefs.GetString("selected_car"));
		Assert.True(swap.carUnlock.partRoot.activeSelf);
		Assert.Equal("4/5 parts gained", swap.carUnlock.partText.text);
		// Built here to play the part button for the missing body part; taking it completes the
		// set, so the Buggy is selected and the normal garage view returns.
		var body = Node("Body", prefabs, typeof(Button), typeof(UnlockButtonHelper)).GetComponent<UnlockButtonHelper>();
		body.partType = CarManager.CarPart.BODY;
		body.cost = 500;
		swap.carUnlock.OnPartButton(body.gameObject);
		Assert.Equal("2.Buggy", PlayerPrefs.GetString("selected_car"));
		Assert.True(garage.normalRoot.activeSelf);
	}

	[Fact]
	public void UpgradeMenuSellsTheSelectedCarsUpgradesUntilMaxedOut() {
		Go(Get<MainMenuController>(menus.mainMenu).OnGarageButton, menus.garage);
		Go(Get<GarageController>(menus.garage).OpenUpgrade, menus.upgrade);
		var menu = Get<CarUpgradeController>(menus.upgrade);
		var upgrades = CarUpgradeManager.Instance;
		StoredCar car = CarManager.Instance.GetSelectedCar();
		// Each item's label shows the manager's price for that upgrade on the selected car.
		Assert.Equal(menu.upgradeItems.Select(i => upgrades.GetUpgradePrice(car, i.upgradeType).ToString()), menu.upgradeItems.Select(i => i.priceLabel.text));
		var speed = menu.upgradeItems[0];
		int Soft() { return CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.SOFT); }
		// Subtracts the current balance to bring the soft currency to zero.
		CurrencyManager.Instance.UpdateCurrency(CurrencyManager.CurrencyType.SOFT, -Soft());
		menu.OnUpgradeButton(speed.priceButton);
		Assert.Equal("Not enough currency!", PopupController.Instance.text.text);
		Assert.Equal((0, 0), (Soft(), upgrades.GetUpgradeData(car, speed.upgradeType).count));
		// The failed purchase's popup must close and the upgrade screen show again before the next
		// step.
		Assert.True(Engine.RunUntil(() => Shown(menus.upgrade), 3));

		CurrencyManager.Instance.UpdateCurrency(CurrencyManager.CurrencyType.SOFT, 10000);
		// Read before buying: a purchase raises the price and refreshes the label.
		int price = speed.price;
		menu.OnUpgradeButton(speed.priceButton);
		Assert.Equal((10000 - price, 1), (Soft(), upgrades.GetUpgradeData(car, speed.upgradeType).count));
		Assert.True(speed.price > price);
		Assert.Equal(speed.price.ToString(), speed.priceLabel.text);
		// Starts at 1 because one level is already bought, so the loop brings the total to
		// speedCount, where the item shows as maxed out.
		for (int i = 1; i < car.speedCount; i++) menu.OnUpgradeButton(speed.priceButton);
		Assert.Equal(car.speedCount, upgrades.GetUpgradeData(car, speed.upgradeType).count);
		Assert.True(speed.maxedOut.activeSelf && !speed.priceButton.activeSelf);
		Go(menu.OnBackButton, menus.garage);
	}

	[Fact]
	public void TrackPickStoresTheLevelAndTheTimeTrialStartsOnIt() {
		// A best of 61.25 seconds on the first level shows as "1:01.25"; a level without a best
		// shows "-:--.--".
		CloudPlayerPrefs.Instance.SetFloat("bestScoreLevel1", 61.25f);
		TimeTrial();
		var trial = Get<TimeTrialMenuController>(menus.timeTrial);
		Go(trial.OnTrackButton, menus.trackSelect);
		var buttons = Get<TrackSelectController>(menus.trackSelect).Selectors.GetComponentsInChildren<LevelButton>();
		Assert.Equal(new[] { "Harbour", "Canyon", "Downtown", "Random track" }, buttons.Select(b => b.FriendlyName.text));
		Assert.Equal(new[] { "1:01.25", "-:--.--" }, buttons.Take(2).Select(b => b.personalBest.text));
		// Row 3 is the random track and sets the random flag.
		Go(buttons[3].Click, menus.timeTrial);
		Assert.Equal(1, PlayerPrefs.GetInt("selected_level_is_random"));
		Go(trial.OnTrackButton, menus.trackSelect);
		// A row's Button calls its own row's Click.
		Go(buttons[1].GetComponent<Button>().onClick.Invoke, menus.timeTrial);
		// Row 1 is stored as level 1 and loads "Level2"; a time trial shows the ghost and has no
		// bots.
		Assert.Equal((1, 0), (PlayerPrefs.GetInt("selected_level"), PlayerPrefs.GetInt("selected_level_is_random")));
		trial.OnStartRaceButton();
		Engine.Run(20);
		Assert.Equal("Level2", Application.loadedLevelName);
		Assert.True(GameManager.GlobalSettings.ShowGhost);
		Assert.Null(GameManager.GlobalSettings.BotCars);
	}

	[Fact]
	public void RaceOptionsStoreTheirSettingsAndTheSingleRaceStartsWithThem() {
		Single();
		Go(Get<SingleplayerMenuController>(menus.singleMenu).OnSingleRaceButton, menus.singleRace);
		var race = Get<SingleRaceMenuController>(menus.singleRace);
		Go(race.OnSettingsButton, menus.singleRaceOptions);
		var bots = menus.singleRaceOptions.GetComponentInChildren<SelectionButtonController>();
		var buttons = bots.buttonRoot.GetComponentsInChildren<Button>();
		Assert.Equal("Bots: 3", bots.titleLabel.text);
		// The default count is 3; the button for the current count is the one disabled. Pressing
		// the second sets 1 and moves the disabled state to it.
		Assert.Equal(new[] { true, true, true, false }, buttons.Select(b => b.interactable));
		buttons[1].onClick.Invoke();
		Assert.Equal("Bots: 1", bots.titleLabel.text);
		Assert.Equal(new[] { true, false, true, true }, buttons.Select(b => b.interactable));
		var difficulty = menus.singleRaceOptions.GetComponentInChildren<SliderSelectionController>();
		// The stored difficulty of 0.5 shows as 50% in the percent display.
		Assert.Equal("Difficulty: 50%", difficulty.optionsTitle.text);
		difficulty.slider.value = 0.8f;
		Assert.Equal("Difficulty: 80%", difficulty.optionsTitle.text);
		Go(Get<SingleRaceOptionsController>(menus.singleRaceOptions).OnBackButton, menus.singleRace);
		race.OnStartRaceButton();
		Engine.Run(20);
		Assert.Equal("Level1", Application.loadedLevelName);
		// The one bot chosen above becomes one bot car.
		Assert.Single(GameManager.GlobalSettings.BotCars);
		Assert.Equal(0.8f, SettingsManager.GetFloat("singleRaceDifficulty"));
	}

	[Fact]
	public void CupTracksUnlockInOrderAndARowStartsTheGrandPrix() {
		Single();
		Go(Get<SingleplayerMenuController>(menus.singleMenu).OnGradPrixButton, menus.grandPrix);
		var prix = Get<GrandPrixMenuController>(menus.grandPrix);
		var cup = Get<CupMenuController>(menus.cupMenu);
		Go(prix.OnProfessionalButton, menus.cupMenu);
		var rows = cup.levelItemRoot.GetComponentsInChildren<CupLevelItem>();
		Assert.Equal("Professional Cup", cup.titleText.text);
		Assert.Equal(new[] { "Canyon", "Downtown", "Harbour" }, rows.Select(r => r.LevelName.text));
		// Only the first track of a cup starts open; the Professional cup is cups[1].
		Assert.Equal(new[] { true, false, false }, rows.Select(r => r.GetComponent<Button>().interactable));
		// Completing the first track opens the second; reopening the cup rebuilds the rows with
		// the new state.
		CupMenuController.CompleteTrack(cup.cups[1].tracks[0]);
		Go(cup.OnBackButton, menus.grandPrix);
		Go(prix.OnProfessionalButton, menus.cupMenu);
		rows = cup.levelItemRoot.GetComponentsInChildren<CupLevelItem>();
		Assert.Equal(new[] { true, true, false }, rows.Select(r => r.GetComponent<Button>().interactable));
		Assert.True(rows[0].PriceClaimedText.transform.parent.gameObject.activeSelf);
		// A row loads its track straight away, with the track's lap count and chest requirements
		// set.
		rows[1].OnClick();
		Engine.Frame();
		TrackDef track = cup.cups[1].tracks[1];
		Assert.Equal(track.trackName, Application.loadedLevelName);
		Assert.Equal(track.lapCount, GameManager.GlobalSettings.LapCount);
		Assert.NotNull(GameManager.GlobalSettings.ChestRequirements);
	}

	[Fact]
	public void ProfileNameEditReachesTheBackendProfile() {
		Go(menus.topBar.GetComponent<MenuHeaderController>().OnProfile, menus.profile);
		var screen = Get<ProfileMenuController>(menus.profile);
		// "Player" is the name a new profile starts with.
		Assert.Equal("Player", screen.profileData.nameText.text);
		Assert.True(screen.nameEditButton.activeSelf);
		screen.OnEditButton();
		screen.nameInput.text = "Ace";
		screen.OnNameChange();
		Assert.Equal("Ace", screen.name.text);
		Assert.Equal("Ace", (string)PhotonNetwork.player.customProperties["username"]);
		// Reads this player's profile as another device until the new name has been uploaded; the
		// null-conditional covers replies without a profile.
		Assert.True(Wait(() => (string)Call("someone", "/profile/" + Backend.Instance.myDevice)["profile"]?["username"] == "Ace"));
	}

	[Fact]
	public void LeaderboardListsTheScoresTheBackendHoldsForTheLevel() {
		// Seeds the server: two other players with times on Level1, one of them also on Level2,
		// and this player's own time of 70.
		Call("alice", "/profile/update", "{\"username\":\"Alice\",\"country\":\"FI\"}");
		Call("alice", "/highscores/post/Level1", "{\"score\":61.25,\"filter\":2,\"metadata\":{\"car\":\"2.Buggy\",\"skin\":\"2.Buggy_1\",\"ghost\":\"AAAA\",\"upgrades\":\"AAAA\"}}");
		Call("bob", "/profile/update", "{\"username\":\"Bob\"}");
		Call("bob", "/highscores/post/Level1", "{\"score\":58.5,\"filter\":0}");
		Call("bob", "/highscores/post/Level2", "{\"score\":30,\"filter\":0}");
		Call(Backend.Instance.myDevice, "/highscores/post/Level1", "{\"score\":70,\"filter\":1}");
		TimeTrial();
		Go(Get<TimeTrialMenuController>(menus.timeTrial).OnLeaderboardButton, menus.leaderboards);
		var board = Get<LeaderboardController>(menus.leaderboards);
		Func<string[]> names = () => board.itemRoot.GetComponentsInChildren<LeaderboardItem>().Select(r => r.nameText.text).ToArray();
		// Only the Level1 times show, fastest first, numbered from 1.
		Assert.True(Wait(() => names().Length == 3));
		Assert.Equal(new[] { "1. Bob", "2. Alice", "3. Player" }, names());
		Assert.Equal(new[] { "58.500", "61.250", "70.000" }, board.itemRoot.GetComponentsInChildren<LeaderboardItem>().Select(r => r.timeText.text));
		// The second row's icon comes from the car named in that score's metadata.
		Assert.Same(CarManager.Instance.Cars[1].icon, board.itemRoot.GetComponentsInChildren<LeaderboardItem>()[1].icon.sprite);
		Assert.Equal("Harbour", board.levelButton.FriendlyName.text);
		// The friends tab: only the player and their friends.
		board.OnFilter("friends");
		// Without friends, the friends tab lists only the player.
		Assert.True(Wait(() => names().SequenceEqual(new[] { "1. Player" })));
		Assert.Equal(Color.white, board.topBar.GetChild(2).GetComponent<TextMeshProUGUI>().color);
		// A leaderboard needs a real track, so its track choice offers no random one.
		Go(board.OnTrackButton, menus.trackSelect);
		Assert.False(Get<TrackSelectController>(menus.trackSelect).Selectors.GetChild(3).gameObject.activeSelf);
		// A time row fetches that run's ghost and starts the level to watch it.
		Go(Get<TrackSelectController>(menus.trackSelect).OnBackButton, menus.leaderboards);
		board.OnFilter("global");
		Assert.True(Wait(() => names().Length == 3));
		// Clicking a row whose score carries a ghost loads its level to watch that ghost.
		board.itemRoot.GetComponentsInChildren<LeaderboardItem>()[1].Click();
		Assert.True(Wait(() => Application.loadedLevelName == "Level1"));
		Assert.Equal("2.Buggy", GameManager.GlobalSettings.Ghost.metadata.car);
		Assert.True(GameManager.GlobalSettings.GhostViewMode);
	}

	[Fact]
	public void VisualHelpersFollowTheirInputsFrameByFrame() {
		// Built inactive and switched on only after every field is set, like the menu canvas.
		var root = new GameObject("Helpers");
		root.SetActive(false);
		var helper = Helper(Node("Button", root.transform, typeof(Button), typeof(ButtonHelper))).GetComponent<ButtonHelper>();
		var face = Node("Face", helper.transform, typeof(Image)).GetComponent<Image>();
		var touch = Node("Touch", root.transform, typeof(UIColorController));
		var arrow = Node("Arrow", touch.transform, typeof(Image)).GetComponent<Image>();
		arrow.color = Color.red;
		Node("Gradient", root.transform, typeof(VertexImage)).GetComponent<RectTransform>().sizeDelta = new Vector2(40, 10);
		var preview = Node("Preview", root.transform, typeof(RenderImage)).GetComponent<RenderImage>();
		preview.size = 0.01f;
		preview.rectTransform.sizeDelta = new Vector2(200, 100);
		var raw = Node("RawPreview", root.transform, typeof(RawImage), typeof(RenderImageRaw));
		raw.GetComponent<RectTransform>().sizeDelta = new Vector2(64, 32);
		var cam = Node("MenuCamera", root.transform, typeof(Camera), typeof(MenuCameraController)).GetComponent<MenuCameraController>();
		cam.target = Node("Stand", root.transform).transform;
		cam.target.localPosition = new Vector3(0, 0, 10);
		var fade = Node("Fade", root.transform, typeof(FadeController)).GetComponent<FadeController>();
		fade.propMaterial = Resources.Load<Material>("Materials/Props");
		fade.bgMaterial = Resources.Load<Material>("Materials/Background");
		var button3d = Node("Button3D", root.transform, typeof(UIGenerator)).GetComponent<UIGenerator>();
		button3d.text = Node("Text", button3d.transform, typeof(TextMeshPro)).GetComponent<TextMeshPro>();
		button3d.CreateButton();
		Node("Stress", root.transform, typeof(MenuStressTestHelper));
		root.SetActive(true);
		// Starts each helper's animation, then runs 60 frames for them to settle.
		helper.OnPointerDown(new PointerEventData());
		touch.GetComponent<UIColorController>().AnimateIn();
		button3d.Press();
		fade.SetFade();
		Engine.Run(60);
		// The pressed state's 0.9 scale and 0.8 grey.
		Assert.Equal(0.9f, helper.rootTransform.localScale.x, 3);
		Assert.Equal(0.8f, face.color.g, 3);
		Assert.Equal(0.23f, arrow.color.r, 3);
		Assert.Equal(new Vector3(-0.74f, 0.19f, 0f), button3d.GetComponent<MeshFilter>().mesh.vertices[4]);
		Assert.Equal((200, 100), (preview.mainTexture.width, preview.mainTexture.height));
		Assert.Equal(64, raw.GetComponent<RawImage>().texture.width);
		Assert.True(Vector3.Angle(cam.transform.forward, cam.target.position - cam.transform.position) < 0.1f);
		Assert.Equal(Color.white, fade.bgMaterial.GetColor("_Fade"));
		// Released and disabled, the button settles in the inactive state: full scale, 0.5 grey.
		helper.OnPointerUp(new PointerEventData());
		helper.GetComponent<Button>().interactable = false;
		Engine.Run(120);
		Assert.Equal(1f, helper.rootTransform.localScale.x, 3);
		Assert.Equal(0.5f, face.color.g, 3);
		Assert.Contains("pressed: ", log.ToString());
		// After the root is destroyed and a frame passes, the prop material's fade color is
		// transparent black.
		UnityEngine.Object.Destroy(root);
		Engine.Frame();
		Assert.Equal(new Color(0, 0, 0, 0), fade.propMaterial.GetColor("_Fade"));
	}

	[Fact]
	public void OlderCarSelectorsShowAndPickCars() {
		var garage = Get<GarageController>(menus.garage);
		// A drag-driven car selector added to the garage beside the one the menus use, with Wire
		// filling its fields.
		var carousel = Wire(Node("Carousel", garage.transform, typeof(Camera), typeof(CarSelector)).GetComponent<CarSelector>());
		carousel.carUnlock.garage = garage;
		carousel.GetComponent<Camera>().orthographic = true;
		Go(Get<MainMenuController>(menus.mainMenu).OnGarageButton, menus.garage);
		Engine.Run(30);
		Assert.Equal("Mini", carousel.carName.text);
		carousel.OnBeginDrag(new PointerEventData());
		// A leftward drag of 800 moves the selector to the next car; the Buggy is still locked, so
		// selecting it fails.
		carousel.OnDrag(new PointerEventData { position = new Vector2(640, 360), delta = new Vector2(-800, 0) });
		carousel.OnEndDrag(new PointerEventData());
		Engine.Run(120);
		Assert.Equal("Buggy", carousel.carName.text);
		Assert.False(carousel.TrySelectCar());
		var root = new GameObject("Showroom");
		root.SetActive(false);
		var sprites = Wire(Node("Sprites", root.transform, typeof(CarSpriteTemp)).GetComponent<CarSpriteTemp>());
		var stand = Wire(Node("Stand", root.transform, typeof(CarStandController)).GetComponent<CarStandController>());
		// The stand holds a copy of each car, named after the car's prefab name.
		foreach (var car in CarManager.Instance.Cars) {
			var copy = UnityEngine.Object.Instantiate(car.gameObject, stand.transform);
			copy.name = car.prefabName;
			stand.cars.Add(copy);
		}
		root.SetActive(true);
		Engine.Frame();
		Assert.Equal(3, sprites.carRoot.childCount);
		// Stepping the stand selects the Buggy and shows its speed of 0.35; only the shown car's
		// copy stays active.
		stand.NextCar();
		Assert.Equal("2.Buggy", PlayerPrefs.GetString("selected_car"));
		Assert.Equal(0.35f, stand.speed.fillAmount, 3);
		Assert.True(stand.cars[1].activeSelf && !stand.cars[0].activeSelf);
	}

	[Fact]
	public void RankRowOpensThatPlayersProfileAndTheHeaderShowsMineAgain() {
		// In the multiplayer board the rank appears in the time column, as "40".
		Call("alice", "/profile/update", "{\"username\":\"Alice\",\"rank\":40,\"wins\":3}");
		Go(Get<MainMenuController>(menus.mainMenu).OnMultiplayerButton, menus.multiMenu);
		Go(Get<MultiplayerMenuController>(menus.multiMenu).OnLeaderboardsButton, menus.leaderboards);
		var board = Get<LeaderboardController>(menus.leaderboards);
		var screen = Get<ProfileMenuController>(menus.profile);
		var header = menus.topBar.GetComponent<MenuHeaderController>();
		Func<LeaderboardItem[]> rows = () => board.itemRoot.GetComponentsInChildren<LeaderboardItem>();
		Assert.True(Wait(() => rows().Length == 2));
		Assert.Equal(new[] { "1. Alice", "2. Player" }, rows().Select(r => r.nameText.text));
		Assert.Equal("40", rows()[0].timeText.text);
		rows()[0].Click();
		Assert.True(Wait(() => Shown(menus.profile)));
		Assert.Equal("Alice", screen.profileData.nameText.text);
		Assert.Equal("Wins: 3", screen.profileData.winsText.text);
		Assert.False(screen.nameEditButton.activeSelf);
		// The header's profile button on another player's profile switches to mine.
		header.OnProfile();
		Assert.Equal("Player", screen.profileData.nameText.text);
		Engine.Frame();
		Assert.True(screen.nameEditButton.activeSelf);
		// Leaving another player's profile: the header's button then opens mine.
		Go(screen.OnBackButton, menus.leaderboards);
		Assert.True(Wait(() => rows().Length == 2));
		// Opening another player's profile again, then leaving it with back, must still leave the
		// header's button opening the player's own profile.
		rows()[0].Click();
		Assert.True(Wait(() => Shown(menus.profile)));
		Go(screen.OnBackButton, menus.leaderboards);
		Go(header.OnProfile, menus.profile);
		Assert.Equal("Player", screen.profileData.nameText.text);
	}

	[Fact]
	public void DailyChallengeWidgetFollowsTheFetchAndItsMenuStartsTheChallenge() {
		var main = Get<MainMenuController>(menus.mainMenu);
		var daily = DailyChallengeHelper.Instance;
		// The challenge button becomes usable once the challenge has been fetched from the
		// backend, so this waits in wall-clock time.
		Assert.True(Wait(() => main.ChallengeMenuButton.interactable));
		Engine.Frame();
		Assert.StartsWith("Next challenge in:\n", main.NextChallengeText.text);
		Assert.False(main.PriceClaimedText.transform.parent.gameObject.activeSelf);
		// Marking this challenge finished under its ID and fetching again shows the claimed badge
		// and greys the prize image.
		CloudPlayerPrefs.Instance.SetInt("dailychallenge_finished" + daily.ID, 1);
		daily.Fetch();
		Assert.True(Wait(() => main.PriceClaimedText.transform.parent.gameObject.activeSelf));
		Assert.Equal(Color.gray, main.PriceImage.color);
		Go(main.OnDailyChallengeButton, menus.dailyChallenge);
		var menu = Get<DailyChallengeMenuController>(menus.dailyChallenge);
		Engine.Frame();
		// The menu shows the challenge's target time and level, and builds a preview of its car.
		Assert.Equal(Utils.HumanTime(daily.TargetTime), menu.targetTime.text);
		Assert.Equal(LevelManager.Instance.GetLevel(daily.LevelName).FriendlyName, menu.levelButton.FriendlyName.text);
		Assert.Contains("create car preview car " + daily.CarName, log.ToString());
		// Starting loads the challenge level with daily challenge mode on.
		menu.StartRaceButton();
		Engine.Frame();
		Assert.Equal(daily.LevelName, Application.loadedLevelName);
		Assert.True(daily.IsDailyChallenge);
	}
}
