using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VallaNex;
using Xunit;
using Currency = CurrencyManager.CurrencyType;

// Economy: currency, the race chest and its boosts, part unlocks, upgrades, paint and settings on the start's managers.
public class EconomyTests : GameTest
{
	static CurrencyManager Money { get { return CurrencyManager.Instance; } }
	static int Soft { get { return Money.GetCurrencyAmount(Currency.SOFT); } }
	static int Hard { get { return Money.GetCurrencyAmount(Currency.HARD); } }
	static int Experience { get { return ExperienceManager.Instance.GetExperienceLevel().totalExperience; } }

	[Fact]
	public void APurchaseSpendsAndOneThatCannotBeAffordedIsRefused() {
		Start();
		var label = Wire(Root("Coins").AddComponent<CurrencyHelper>());
		label.gameObject.SetActive(true);
		Assert.Equal("2000", label.currencyText.text);

		Assert.True(Money.TryPurchase(Currency.SOFT, 1500));
		Assert.Equal(500, Soft);
		Assert.Equal("500", label.currencyText.text);
		Assert.Equal(1500, Experience);
		Assert.False(Money.TryPurchase(Currency.SOFT, 501));
		Assert.Equal(500, Soft);
		Assert.Equal(1500, Experience);

		// The whole premium balance can be spent; a premium unit is worth ten experience, which reaches level 2.
		Assert.True(Money.TryPurchase(Currency.HARD, 100));
		Assert.Equal(0, Hard);
		Assert.Equal(2, ExperienceManager.Instance.GetExperienceLevel().currentLevel);

		// The start currency is granted once per account, not at every start.
		Restart();
		Assert.Equal(500, Soft);
		Assert.Equal(0, Hard);
	}

	[Fact]
	public void AFirstPlaceFinishRollsAGoldChestWithAPartOrPremiumAndGold() {
		Start();
		// The roll is random; this part chance makes it a part (the boost test below takes the premium branch).
		ChestRandomizationManager.Instance.goldChest.partChance = -1;
		int soft = Soft, hard = Hard;
		Finish(0);
		var chest = CloudPlayerPrefs.Instance.GetJson("raceChest");
		Assert.Equal((int)ChestController.ChestType.GOLD, chest.GetInt("chestType", 3));
		int gold = chest.GetInt("goldGiven", 0);
		Assert.InRange(gold, 400, 800);
		Assert.Equal(soft + gold, Soft);
		Assert.Equal(1, chest.GetInt("part", 0));
		Assert.Contains((CarManager.CarPart)chest.GetInt("partType", -1), CarManager.Instance.GetCarParts(chest.GetString("carName", "")));
		Assert.Equal(hard, Hard);
		// A ranked first place also gives (base + first place) x 1.5 experience, rounded up to tens, once.
		Assert.Equal(380, Experience);

		// A later session, off the podium: no chest, no currency, and the base experience once.
		Restart();
		soft = Soft;
		int experience = Experience;
		Finish(3);
		Assert.Equal((int)ChestController.ChestType.NOTHING, CloudPlayerPrefs.Instance.GetJson("raceChest").GetInt("chestType", -1));
		Assert.Equal(soft, Soft);
		Assert.Equal(experience + 150, Experience);
	}

	[Fact]
	public void ABoostChargeRerollsOnTheBoostedTableAndComesBackAfterItsPeriod() {
		Start();
		ChestRandomizationManager.Instance.goldChestBoosted.partChance = 100;
		Finish(0);
		var open = ChestScreen();
		bool closed = false;
		open.onClose = () => closed = true;
		open.gameObject.SetActive(true);
		ChestController chest = open.chestController;
		Assert.True(chest.chests[2].chestBase.activeSelf);
		Assert.True(open.upgradeRoot.activeSelf);
		Assert.Equal("3/3", open.chestBonusCount.text);

		int soft = Soft, hard = Hard;
		open.OnUpgradeChest();
		IntervalManager.Interval boosts = IntervalManager.Instance.GetInterval("chestBonus");
		Assert.Equal(2, boosts.value);
		Assert.Equal("2/3", open.chestBonusCount.text);
		Assert.True(chest.boostedChests[2].chestBase.activeSelf);
		Assert.False(chest.chests[2].chestBase.activeSelf);
		Assert.InRange(Soft - soft, 800, 1600);
		Assert.InRange(Hard - hard, 6, 12);

		// Each tap shows the next item (gold first), a tap after the last closes the screen.
		open.ShowItemAnimation();
		Assert.Equal("Gold", open.itemDisplay.currencyName.text);
		Assert.Equal((Soft - soft).ToString(), open.itemDisplay.currencyAdd.text);
		for (int i = int.Parse(open.countText.text); i >= 0; i--) { Engine.Run(60); open.ShowItemAnimation(); }
		Engine.Run(60);
		Assert.True(closed);
		Assert.False(open.gameObject.activeSelf);
		Assert.False(open.CheckChest());
		// The next race's chest on the same screen is revealed from its first item on.
		closed = false;
		Finish(0);
		open.gameObject.SetActive(true);
		open.OnSkipUpgrade();
		open.ShowItemAnimation();
		Engine.Run(60);
		Assert.False(closed);

		// The charges are kept over a restart and one comes back per period.
		Restart();
		boosts = IntervalManager.Instance.GetInterval("chestBonus");
		boosts.period = 2;
		var display = BoostDisplay();
		Engine.Frame();
		Assert.Equal(2, boosts.value);
		Assert.InRange(boosts.GetTimeLeft(), 1f, 2f);
		Assert.Equal(2, Lit(display));
		Assert.StartsWith("Next boost in: ", display.timeLeft.text);
		Thread.Sleep(2100);
		Engine.Frame();
		Assert.Equal(3, boosts.value);
		Assert.Equal(3, Lit(display));
		Engine.Frame();
		Assert.Equal("You have full boosts!", display.timeLeft.text);
	}

	[Fact]
	public void APartBoughtInTheGarageCountsTowardFive() {
		Start();
		var menus = Menus();
		menus.InvokeMenu(MenuState.GARAGE);
		Engine.Run(30);
		var unlock = menus.garage.GetComponentInChildren<CarUnlockMenuController>();
		unlock.UpdateParts("2.Buggy");
		Assert.Equal("0/5 parts gained", unlock.partText.text);

		UnlockButtonHelper engine = unlock.partButtons[0];
		unlock.OnPartButton(engine.gameObject);
		Assert.Equal(1500, Soft);
		Assert.Equal(new[] { CarManager.CarPart.ENGINE }, CarManager.Instance.GetCarParts("2.Buggy"));
		Assert.Equal("1/5 parts gained", unlock.partText.text);
		Assert.False(engine.GetComponent<Button>().interactable);
		Assert.True(engine.checkIcon.activeSelf);
		Assert.False(engine.priceTag.activeSelf);
		Assert.True(unlock.partButtons[1].GetComponent<Button>().interactable);

		// Short of currency: the part stays locked, the balance is kept and the popup says why, then the garage comes back.
		Assert.True(Money.TryPurchase(Currency.SOFT, 1200));
		unlock.OnPartButton(unlock.partButtons[1].gameObject);
		Assert.Equal(300, Soft);
		Assert.Single(CarManager.Instance.GetCarParts("2.Buggy"));
		Assert.Equal("Not enough currency!", PopupController.Instance.text.text);
		Engine.Run(30);
		Assert.False(menus.garage.activeSelf);
		Engine.Run(150);
		Assert.True(menus.garage.activeSelf);
	}

	[Fact]
	public void AnUpgradeRaisesTheCountAndTheNextPrice() {
		Start();
		CarUpgradeManager upgrades = CarUpgradeManager.Instance;
		StoredCar car = CarManager.Instance.Cars[0];
		var speed = CarUpgradeManager.UpgradeType.SPEED;
		Assert.Equal(900, upgrades.GetUpgradePrice(car, speed));
		upgrades.AddUpgrade(car, speed);
		Assert.Equal(1, upgrades.GetUpgradeData(car, speed).count);
		Assert.Equal(1100, upgrades.GetUpgradePrice(car, speed));
		Assert.Equal(900, upgrades.GetUpgradePrice(car, CarUpgradeManager.UpgradeType.ACCELERATION));
		// The race's car stats read the same count: a quarter of the way to the maximum.
		Assert.Equal(Mathf.Lerp(car.defaultValues.normalMaxSpeed, car.maxValues.normalMaxSpeed, 0.25f), CarManager.Instance.GetUpgrades(car, car.prefabName).normalMaxSpeed);

		var item = Wire(Root("Upgrade").AddComponent<UpgradeItemController>());
		item.statsItem = Wire(Node("Stats", item.transform, typeof(StatsItem)).GetComponent<StatsItem>());
		item.statsItem.evenColor = Color.white;
		for (int i = 0; i < 4; i++) item.statsItem.upgradePieces.Add(Node("Piece", item.statsItem.transform, typeof(Image)));
		item.SetInfo(car, upgrades.GetUpgradePrice(car, speed), true);
		Assert.Equal("1100", item.priceLabel.text);
		Color none = default(Color);
		Assert.Equal(new[] { Color.white, none, none, none }, item.statsItem.upgradePieces.Select(p => p.GetComponent<Image>().color));

		// The count stops at the car's number of upgrades.
		for (int i = 0; i < 5; i++) upgrades.AddUpgrade(car, speed);
		Assert.Equal(car.speedCount, upgrades.GetUpgradeData(car, speed).count);
	}

	[Fact]
	public void AnUnboughtSkinCostsItsPriceAndARefusedPurchaseKeepsTheOldSkin() {
		Start();
		// 200 left; the second skin of the first car costs 500.
		Assert.True(Money.TryPurchase(Currency.SOFT, 1800));
		var paint = PaintMenu();
		StoredCar car = CarManager.Instance.GetSelectedCar();
		PaintItemController old = paint.paintRoot.GetChild(0).GetComponent<PaintItemController>();
		PaintItemController skin = paint.paintRoot.GetChild(1).GetComponent<PaintItemController>();
		Assert.True(old.purchased && old.selectedMark.activeSelf);
		Assert.False(skin.purchased);
		Assert.True(skin.priceTag.activeSelf);
		Assert.Equal("500", skin.priceText.text);

		Click(skin.previewButton);
		Assert.Equal(car.Textures[1].textureName, paint.skinName.text);
		Click(skin.useButton);
		Assert.Equal(200, Soft);
		Assert.Equal(0, car.GetSelectedSkinIndex());
		Assert.False(skin.purchased);
		Assert.True(old.selectedMark.activeSelf);

		Money.UpdateCurrency(Currency.SOFT, 300);
		Click(skin.useButton);
		Assert.Equal(0, Soft);
		Assert.Equal(1, car.GetSelectedSkinIndex());
		Assert.True(skin.selectedMark.activeSelf);
		Assert.False(skin.priceTag.activeSelf || old.selectedMark.activeSelf);

		// A bought skin stays bought.
		Click(old.useButton);
		Click(skin.useButton);
		Assert.Equal(1, car.GetSelectedSkinIndex());
		Assert.Equal(0, Soft);
	}

	[Fact]
	public void ASettingChosenOnTheOptionsScreenSurvivesASaveAndLoad() {
		Start();
		var menus = Menus();
		menus.mainMenu.GetComponent<BaseMenuController>().AnimateOut();
		menus.InvokeMenu(MenuState.OPTIONS);
		Engine.Run(30);
		var options = menus.options.GetComponent<OptionsController>();
		Assert.False(menus.mainMenu.activeSelf);
		Assert.True(options.gameplayRoot.activeSelf);
		options.OnAudioButton();
		options.OnGraphicsButton();
		Assert.True(options.graphicsRoot.activeSelf && !options.audioRoot.activeSelf);
		Assert.Equal(new[] { "360p", "480p", "Native" }, SettingsManager.Instance.Find("resolution").values);
		Transform choices = options.graphicsRoot.GetComponentInChildren<SelectionButtonController>().buttonRoot;
		Click(choices.GetChild(1).gameObject);
		options.OnBackButton();
		Engine.Run(30);
		Assert.False(menus.options.activeSelf);
		Assert.True(menus.mainMenu.activeSelf);
		Assert.Equal(480, Screen.height);

		Restart();
		Assert.Equal("480p", SettingsManager.GetString("resolution"));
		Assert.Equal(new[] { "360p", "480p", "Native" }, SettingsManager.Instance.Find("resolution").values);
		Assert.Equal(new[] { 853, 480 }, new[] { Screen.width, Screen.height });
		// A value the setting does not list is refused.
		SettingsManager.Instance.Find("minimap").SetValue("Maybe");
		Assert.Equal("On", SettingsManager.GetString("minimap"));
	}

	// A phone set to a decimal comma reads the settings' fractional values, stored or chosen there, as they are.
	[Fact]
	public void FractionalSettingsReadTheSameOnADecimalCommaLocale() {
		CultureInfo culture = CultureInfo.CurrentCulture;
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		try {
			Start();
			Assert.Equal(0.6f, SettingsManager.GetFloat("buttonAlpha"));
			SettingsManager.Instance.Find("singleRaceDifficulty").SetValue(0.75f);
			Assert.Equal(0.75f, SettingsManager.GetFloat("singleRaceDifficulty"));
		} finally {
			CultureInfo.CurrentCulture = culture;
		}
	}

	// The game window back to the display's size for the tests that follow.
	public override void Dispose() {
		Screen.SetResolution(1280, 720, true);
		base.Dispose();
	}

	// The start, with no server behind the backend address; one frame runs the managers' Start.
	static void Start() {
		GameSetup.Build("http://127.0.0.1:" + BackendServer.FreePort());
		Engine.Frame();
	}

	static void Restart() {
		Engine.Reset();
		Start();
	}

	// A ranked race's placement (0 = first) as the server's answer confirms it.
	static void Finish(int placement) {
		new GameObject("Rank").AddComponent<RankSystem>().ReceiveScore(0, placement);
	}

	static void Click(GameObject button) {
		button.GetComponent<Button>().onClick.Invoke();
	}

	static GameObject Root(string name) {
		var go = new GameObject(name, typeof(RectTransform));
		go.SetActive(false);
		return go;
	}

	static GameObject Node(string name, Transform parent, params Type[] types) {
		var go = new GameObject(name, typeof(RectTransform));
		go.transform.SetParent(parent, false);
		foreach (var t in types) go.AddComponent(t);
		return go;
	}

	static GameObject Button(string name, Transform parent, Type helper) {
		GameObject go = Node(name, parent, typeof(Button));
		Wire(go.AddComponent(helper));
		return go;
	}

	// Fills each unset reference of the game's component to a plain piece (object, transform, engine component or button state) in a child, as the scene's inspector data would.
	static T Wire<T>(T c) where T : Component {
		Assembly game = typeof(CurrencyManager).Assembly;
		for (Type type = c.GetType(); type.Assembly == game; type = type.BaseType)
			foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)) {
				Type ft = f.FieldType;
				if (f.GetValue(c) is UnityEngine.Object set && set != null) continue;
				if (ft == typeof(ButtonState)) f.SetValue(c, State());
				else if (ft == typeof(GameObject)) f.SetValue(c, Node(f.Name, c.transform));
				else if (typeof(Transform).IsAssignableFrom(ft)) f.SetValue(c, Node(f.Name, c.transform).transform);
				else if (typeof(Component).IsAssignableFrom(ft) && ft.Assembly != game) f.SetValue(c, Node(f.Name, c.transform, ft).GetComponent(ft));
			}
		return c;
	}

	static ButtonState State() {
		var state = ScriptableObject.CreateInstance<ButtonState>();
		state.bgColor = Color.white;
		state.scale = 1f;
		return state;
	}

	static T Menu<T>(string name, Transform parent) where T : BaseMenuController {
		T menu = Node(name, parent, typeof(T)).GetComponent<T>();
		menu.contentWindow = Node("Content", menu.transform, typeof(BaseTransition), typeof(CanvasGroup));
		menu.gameObject.SetActive(false);
		return Wire(menu);
	}

	// The menu scene's state machine, top bar, splash and popup, with the main menu, the garage (its part unlock view) and the options screen.
	static MenuStateController Menus() {
		typeof(MenuStateController).GetField("MenuRoot", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		var menus = Root("Menus").AddComponent<MenuStateController>();
		menus.topBar = Node("TopBar", menus.transform, typeof(CanvasGroup));
		menus.splashController = Wire(Node("Splash", menus.transform, typeof(SplashMenuController)).GetComponent<SplashMenuController>());
		Wire(Node("Popup", menus.transform, typeof(ActionHandler), typeof(PopupController)).GetComponent<PopupController>());
		menus.mainMenu = Menu<BaseMenuController>("Main", menus.transform).gameObject;
		menus.mainMenu.SetActive(true);

		var garage = Menu<GarageController>("Garage", menus.transform);
		var unlock = Wire(Node("Unlock", garage.unlockRoot.transform, typeof(CarUnlockMenuController)).GetComponent<CarUnlockMenuController>());
		unlock.garage = garage;
		foreach (CarManager.CarPart part in Enum.GetValues(typeof(CarManager.CarPart))) {
			var button = Button(part.ToString(), unlock.partRoot.transform, typeof(UnlockButtonHelper)).GetComponent<UnlockButtonHelper>();
			button.partType = part;
			button.cost = 500;
			Node("Price", button.priceTag.transform, typeof(TextMeshProUGUI));
			unlock.partButtons.Add(button);
		}
		menus.garage = garage.gameObject;

		var options = Menu<OptionsController>("Options", menus.transform);
		for (int i = 0; i < 3; i++) Button("Tab", options.topBar, typeof(ButtonHelper)).AddComponent<TextMeshProUGUI>();
		var resolution = Node("Resolution", options.graphicsRoot.transform, typeof(SelectionButtonController)).GetComponent<SelectionButtonController>();
		resolution.settingsKey = "resolution";
		resolution.buttonPrefab = Button("Choice", Root("Prefabs").transform, typeof(ButtonHelper));
		Node("Label", resolution.buttonPrefab.transform, typeof(TextMeshProUGUI));
		Wire(resolution);
		menus.options = options.gameObject;

		menus.gameObject.SetActive(true);
		Engine.Frame();
		return menus;
	}

	// The chest screen as the menu scene holds it: inactive until the rewards open it, with the chest models, the item card and the boost offer.
	static ChestOpenController ChestScreen() {
		GameObject root = Root("ChestScreen");
		root.AddComponent<ActionHandler>();
		var open = root.AddComponent<ChestOpenController>();
		var chest = open.chestController = Wire(Node("Chest", root.transform, typeof(ChestController)).GetComponent<ChestController>());
		chest.chestAnimation = Node("Animation", chest.transform, typeof(Animator));
		for (int i = 0; i < 6; i++)
			(i < 3 ? chest.chests : chest.boostedChests).Add(new ChestController.ChestMesh { chestLid = Node("Lid", chest.chestRoot), chestBase = Node("Base", chest.chestRoot) });
		open.trophyRender = Node("Trophy", root.transform, typeof(CanvasGroup), typeof(Button));
		open.itemDisplay = Wire(Node("Card", root.transform, typeof(ChestItemDisplayController)).GetComponent<ChestItemDisplayController>());
		return Wire(open);
	}

	// The boost charges shown as three lights and the time to the next one.
	static ChestBonusController BoostDisplay() {
		var display = Root("Boosts").AddComponent<ChestBonusController>();
		display.imageContainer = Node("Lights", display.transform, typeof(VertexImage)).transform;
		for (int i = 0; i < 3; i++) Node("Light", display.imageContainer, typeof(VertexImage));
		display.activeColor = new Color(0f, 1f, 0f);
		display.inactiveColor = Color.black;
		Wire(display).gameObject.SetActive(true);
		return display;
	}

	static int Lit(ChestBonusController display) {
		return display.imageContainer.GetComponentsInChildren<VertexImage>().Count(i => i.color.Equals(display.activeColor));
	}

	// The paint menu for the selected car, opened: one item per skin from the item prefab.
	static CarPaintController PaintMenu() {
		var item = Node("PaintItem", Root("Prefabs").transform, typeof(PaintItemController)).GetComponent<PaintItemController>();
		item.previewButton = Button("Preview", item.transform, typeof(ButtonHelper));
		item.useButton = Node("Use", item.transform, typeof(Button));
		Wire(item);
		var paint = Root("Paint").AddComponent<CarPaintController>();
		paint.PaintItemPrefab = item.gameObject;
		paint.carPreview = Wire(Node("Preview", paint.transform, typeof(CarPreviewController)).GetComponent<CarPreviewController>());
		Wire(paint);
		paint.gameObject.SetActive(true);
		return paint;
	}
}
