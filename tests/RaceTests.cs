/*
 * Drives races on the RaceScene test track through the game's own managers. Each test gets a fresh
 * server on a free port, a GameSetup pointed at it and a two-lap scene for the first level, with
 * that level selected and two bots for single races. StartRace launches a mode, attaches Driver
 * components that move the cars by hand, and skips the intro. Driver snaps each car onto its
 * circle every fixed step, Contacts counts collisions, and RewardsMenu registers a small
 * "mainmenu" scene for the tests that go back to the menu.
 */
using System;
using System.Linq;
using SimpleJson;
using UnityEngine;
using Xunit;

// Races on the test track (RaceScene, two laps) from the start's managers, with the backend stand-in.
public class RaceTests : GameTest {
	readonly BackendServer server = new BackendServer();
	readonly RaceScene scene;

	public RaceTests() {
		server.Start(BackendServer.FreePort());
		GameSetup.Build("http://127.0.0.1:" + server.Port);
		scene = RaceScene.Build(GameSetup.LevelNames[0], 2);
		// Lets the startup objects run before the level and bot count are set through them.
		Engine.Run(2);
		LevelManager.Instance.SetSelectedLevel(GameSetup.LevelNames[0]);
		SettingsManager.Instance.Find("singleRaceBotCount").SetValue(2);
	}

	public override void Dispose() {
		base.Dispose();
		// Application.scenes outlives the test, so a "mainmenu" loader left by RewardsMenu would
		// serve another test's load.
		Application.scenes.Remove("mainmenu");
		server.Stop();
	}

	// Starts a mode as its menu button does, puts drivers in the cars (bots first, the player last, as on the grid)
	// and skips the intro as a tap does.
	void StartRace(Action mode, params float[] speeds) {
		mode();
		Engine.Run(2);
		Assert.Equal(Race.State.STARTING, scene.Race.RaceState);
		// Speeds go to Cars in order, bots first and the player last; cars beyond the given speeds
		// get no Driver, and with no speeds nothing moves.
		for (int i = 0; i < speeds.Length; i++) scene.Manager.Cars[i].gameObject.AddComponent<Driver>().speed = speeds[i];
		scene.Race.SkipIntro();
	}

	[Fact]
	public void TimeTrialPostsTheBestTimeAndItsGhostComesBackAsTheLevelsGhost() {
		float finished = 0;
		Action<ArcadeCarController, float> onFinished = (car, time) => finished = time;
		// The event is static, so the handler is removed in finally even when the race fails.
		Race.OnPlayerFinished += onFinished;
		try {
			StartRace(GameManager.TimeTrial, 60);
			Assert.True(Engine.RunUntil(() => finished > 0, 15));
		} finally { Race.OnPlayerFinished -= onFinished; }
		var player = scene.Manager.PlayerCar;
		// The first run records the player's ghost.
		Assert.Equal(GhostRecorder.GhostMode.Record, player.ghost.mode);
		Assert.Equal(Race.State.FINISHED, scene.Race.RaceState);
		Assert.True(Wait(() => scene.Ranks.HighscorePosted));
		Assert.Equal(finished, HighscoreHelper.GetBestTime(GameSetup.LevelNames[0]));
		Assert.True(Wait(() => scene.Intro.personalBest.text == "New world record!"));
		var recorded = player.ghost.positionData.Select(p => p.pos).ToList();
		Assert.True(recorded.Count > 20);

		// Leaving and starting time trial again loads the posted best as the level's ghost.
		scene.UI.Exit();
		Engine.Run(2);
		GameManager.TimeTrial();
		Assert.True(Wait(() => scene.Manager != null && scene.Manager.ghostCar != null));
		var ghost = scene.Manager.ghostCar.ghost;
		Assert.Equal(GhostRecorder.GhostMode.Playback, ghost.mode);
		// The played-back positions match the recorded ones exactly.
		Assert.Equal(recorded, ghost.positionData.Select(p => p.pos).ToList());
		Assert.Equal("Player's ghost", scene.Manager.ghostCar.GetComponent<MultiplayerCar>().PlayerName.text);

		// Driven again on the ghost's line, through it: neither car gets a contact from the other. A ghost that comes in
		// mid-race (a slow answer) takes over where its run is: on the player's line, at the player.
		var playerContacts = scene.Manager.PlayerCar.gameObject.AddComponent<Contacts>();
		Contacts contacts;
		float first = finished;
		finished = 0;
		Race.OnPlayerFinished += onFinished;
		try {
			// The same speed from the same grid slot puts the player on the ghost's line.
			scene.Manager.PlayerCar.gameObject.AddComponent<Driver>().speed = 60;
			scene.Race.SkipIntro();
			// Asked for late in a snapshot's period, so the answer lands inside the blend toward the next snapshot.
			Assert.True(Engine.RunUntil(() => scene.Race.FrameNumber > 200 && scene.Race.FrameNumber % 16 == 13, 15));
			var early = scene.Manager.ghostCar;
			// One frame sends the request, and the real sleep gives the HTTP answer time to arrive
			// before waiting for the ghost to be replaced.
			scene.Manager.GetNewGhost();
			Engine.Frame();
			System.Threading.Thread.Sleep(500);
			Assert.True(Wait(() => scene.Manager.ghostCar != early));
			contacts = scene.Manager.ghostCar.gameObject.AddComponent<Contacts>();
			float gap = float.MaxValue;
			// 48 frames is three 16-frame periods; the closest gap must be under one unit.
			for (int i = 0; i < 48; i++) {
				Engine.Frame();
				gap = Math.Min(gap, Vector3.Distance(scene.Manager.ghostCar.transform.position, scene.Manager.PlayerCar.transform.position));
			}
			Assert.True(gap < 1, "closest " + gap);
			Assert.True(Engine.RunUntil(() => finished > 0, 15));
		} finally { Race.OnPlayerFinished -= onFinished; }
		// Contacts only counts non-trigger collisions, so passing checkpoints adds nothing; any
		// count here is contact between the two cars.
		Assert.Equal(0, contacts.count + playerContacts.count);
		// Equal to one decimal place.
		Assert.Equal(first, finished, 1);
	}

	[Fact]
	public void SingleRaceWithTwoBotsPlacesEveryCarAndFillsTheResults() {
		// Bot #1 is fastest at 70, Bot #2 slowest at 40, and the player in the middle at 60, hence
		// placements 0, 2, 1.
		StartRace(GameManager.SingleRace, 70, 40, 60);
		var cars = scene.Manager.Cars.ToList();
		Assert.Equal(new[] { "Bot #1", "Bot #2", "PlayerCar" }, cars.Select(c => c.name));
		Assert.True(Engine.RunUntil(() => scene.UI.Results.gameObject.activeInHierarchy, 30));
		Assert.All(cars, c => Assert.Equal(2, scene.Race.Scores[c].Count));
		Assert.Equal(new[] { 0, 2, 1 }, cars.Select(scene.Race.GetPlacement));
		// Rows in placement order, with the player shown as "Player".
		Assert.Equal("\n1. Bot #1\n2. Player\n3. Bot #2\n", scene.UI.Results.Names.text);
		foreach (var column in new[] { scene.UI.Results.BestLaps, scene.UI.Results.TotalTimes })
			Assert.All(column.text.Split('\n').Skip(1).Take(3), t => Assert.Matches(@"^\d+\.\d\d$", t));
		Assert.Equal("2nd", scene.Intro.placementText.text);
		Assert.Equal("2/2", scene.UI.LapNumber.text);
	}

	[Fact]
	public void RestartPutsTheCarsBackOnTheGridAtLapZero() {
		StartRace(GameManager.SingleRace, 70, 40, 60);
		var player = scene.Manager.PlayerCar;
		Assert.True(Engine.RunUntil(() => player.lapCheck.CurrentLap == 2, 10));
		// Pausing stops time.
		scene.Pause.Show();
		Assert.Equal(0f, Time.timeScale);
		// Set before the restart so the measured countdown shows the restart uses the current
		// delay.
		scene.Race.StartDelay = 3f;
		scene.Pause.Restart();
		Assert.Equal(1f, Time.timeScale);
		Assert.False(scene.Pause.gameObject.activeSelf);
		Assert.Equal(Race.State.STARTING, scene.Race.RaceState);
		Assert.Equal(scene.Race.IntroTime, scene.Race.Timer, 3);
		var grid = scene.References.SpawnPoints;
		for (int i = 0; i < 3; i++) {
			Assert.Equal(grid.GetChild(i).position, scene.Manager.Cars[i].transform.position);
			// Each car is back on lap 1 with no lap scores.
			Assert.Equal(1, scene.Manager.Cars[i].lapCheck.CurrentLap);
			Assert.Empty(scene.Race.Scores[scene.Manager.Cars[i]]);
		}
		// The player keeps the last slot after the restart.
		Assert.Same(player, scene.Manager.Cars[2]);
		// The countdown lasts the start delay.
		float restarted = Time.time;
		Assert.True(Engine.RunUntil(() => scene.Race.RaceState == Race.State.STARTED, 5));
		Assert.InRange(Time.time - restarted, 2.95f, 3.05f);
		Assert.True(Engine.RunUntil(() => player.lapCheck.CurrentLap == 2, 10));
		// Only the lap finished after the restart is scored.
		Assert.Single(scene.Race.Scores[player]);
	}

	[Fact]
	public void BackInTheMenuTheRewardsShowTheExperienceTheRaceAdded() {
		// Registered before the load so the menu scene is built from it.
		var menu = new RewardsMenu();
		Application.LoadLevel("mainmenu");
		Engine.Run(2);
		// Opens the single menu, then the single-race menu.
		MenuStateController.Instance.InvokeMenu(MenuState.SINGLE);
		MenuStateController.Instance.InvokeMenu(MenuState.SINGLE_RACE);
		int before = CloudPlayerPrefs.Instance.GetInt("totalExperience", 0);
		StartRace(GameManager.SingleRace, 70, 40, 60);
		Assert.True(Engine.RunUntil(() => scene.UI.Results.gameObject.activeInHierarchy, 30));
		scene.UI.Results.OnContinue();
		Assert.True(Engine.RunUntil(() => menu.Rewards != null && menu.Rewards.experienceGain.activeSelf, 3));
		// This race (second of three over two laps) adds 200 experience.
		Assert.Equal(before + 200, CloudPlayerPrefs.Instance.GetInt("totalExperience", 0));
		// After the gain is shown, the single-race menu comes back and the gain is hidden again.
		Assert.True(Engine.RunUntil(() => menu.SingleRace.activeSelf, 6));
		Assert.False(menu.Rewards.experienceGain.activeSelf);
	}

	[Fact]
	public void ACupTrackIsWonOnFirstPlace() {
		var track = GameSetup.Cups()[0].tracks[0];
		Assert.False(CupMenuController.IsTrackCompleted(track));
		// Four cars: three bots at 40 and the player at 70, so the player finishes first.
		StartRace(() => GameManager.GrandPrix(track), 40, 40, 40, 70);
		Assert.True(Engine.RunUntil(() => scene.Race.PlayerFinished, 15));
		Assert.Equal(0, scene.Race.GetPlacement(scene.Manager.PlayerCar));
		Assert.True(CupMenuController.IsTrackCompleted(track));
	}

	[Fact]
	public void ALapNeedsEveryCheckpointInOrder() {
		StartRace(GameManager.TimeTrial, 60);
		var player = scene.Manager.PlayerCar;
		// The jump below goes from just past checkpoint 1 at π/2 to π + 0.3, beyond checkpoint 2
		// at π.
		Assert.True(Engine.RunUntil(() => player.lapCheck.CurrentCheckpoint == 2, 8));
		// Cut from after checkpoint 1 to past checkpoint 2, then on over 3 and the line.
		player.transform.position = RaceScene.Point(Mathf.PI + 0.3f, 37.3f);
		// Radius 37.3 matches the circle Driver fixed from slot 0, √(37² + 5²) ≈ 37.34, so it
		// drives on from there over checkpoint 3 and the line.
		Assert.True(Engine.RunUntil(() => player.transform.position.z > 5f && player.transform.position.x > 30f, 5));
		Assert.Equal(1, player.lapCheck.CurrentLap);
		Assert.Equal(2, player.lapCheck.CurrentCheckpoint);
		Assert.Empty(scene.Race.Scores[player]);
	}

	[Fact]
	public void AtTheTimeLimitTheRaceEndsWithEveryoneUnfinished() {
		StartRace(GameManager.SingleRace);
		// No drivers and a 5-per-lap limit, so nobody finishes before the race ends.
		scene.Race.TimeLimitPerLap = 5f;
		Assert.True(Engine.RunUntil(() => scene.UI.WarningText.transform.parent.gameObject.activeSelf, 6));
		Assert.StartsWith("Race ends in ", scene.UI.WarningText.text);
		Assert.True(Engine.RunUntil(() => scene.UI.Results.gameObject.activeInHierarchy, 20));
		// A header, then DNF for each of the three cars.
		Assert.Equal("Time\nDNF\nDNF\nDNF\n", scene.UI.Results.TotalTimes.text);
	}

	[Fact]
	public void AWatchedGhostCanBeRestartedAndGoesBackToTheMenuWhenItEnds() {
		// A hand-built ghost for a Mini with default upgrades, wrapped in a Highscore row from a
		// rival.
		var ghost = new System.Collections.Generic.List<byte> { 15 };
		ghost.AddRange(BitConverter.GetBytes(0));
		ghost.AddRange(BitConverter.GetBytes(2));
		for (int i = 0; i < 2 * 16; i++) ghost.AddRange(BitConverter.GetBytes(i % 16 == 6 ? 1f : i % 16 == 0 ? 37f : 0f));
		var meta = new JsonObject { ["car"] = "1.Mini", ["skin"] = "1.Mini_1", ["ghost"] = Convert.ToBase64String(ghost.ToArray()),
			["upgrades"] = Convert.ToBase64String(CarProperties.Values.Serialize(new CarProperties.Values())) };
		GameManager.Ghost(new Highscore(new JsonObject { ["country"] = "FI", ["highscore"] = 20f, ["username"] = "Rival", ["id"] = 7,
			["filterdata"] = 1, ["playerrank"] = 1, ["metadata"] = meta }));
		Engine.Run(2);
		var car = scene.Manager.ghostCar;
		// Watching a ghost makes no player car; the camera follows the ghost.
		Assert.Null(scene.Manager.PlayerCar);
		Assert.Same(car.transform, scene.Camera.target);
		scene.Race.SkipIntro();
		Assert.True(Engine.RunUntil(() => scene.Race.RaceState == Race.State.STARTED, 5));
		Engine.Run(10);
		scene.Pause.Show();
		scene.Pause.Restart();
		// The restart puts the ghost back on slot 0.
		Assert.Equal(scene.References.SpawnPoints.GetChild(0).position, car.transform.position);
		// The end of the watched ghost loads the menu.
		Assert.True(Engine.RunUntil(() => Application.loadedLevelName == "mainmenu", 10));
	}

	[Fact]
	public void AMinimapTurnedOffStaysHiddenAfterThePause() {
		SettingsManager.Instance.Find("minimap").SetValue("Off");
		StartRace(GameManager.TimeTrial);
		Assert.False(scene.Minimap.gameObject.activeSelf);
		scene.Pause.Show();
		scene.Pause.Hide();
		Assert.False(scene.Minimap.gameObject.activeSelf);
		// Hide restores normal time.
		Assert.Equal(1f, Time.timeScale);
	}

	// The part of the menu scene that runs the rewards: the menu controller, its splash and top bar, the single-race
	// menu and the rewards screen. Registered as "mainmenu"; each load refills the fields.
	class RewardsMenu {
		public RaceRewardsController Rewards;
		public GameObject SingleRace;

		/// <summary>
		/// Each load of "mainmenu" runs this and replaces both fields.
		/// </summary>
		public RewardsMenu() {
			Application.scenes["mainmenu"] = () => {
				var root = new GameObject("Menu");
				// Kept inactive until every field is set, then activated at the end.
				root.SetActive(false);
				GameObject Node(string name, GameObject parent, params Type[] types) {
					var go = new GameObject(name, typeof(RectTransform));
					go.transform.SetParent(parent.transform, false);
					foreach (var t in types) go.AddComponent(t);
					return go;
				}
				var menu = root.AddComponent<MenuStateController>();
				menu.topBar = Node("TopBar", root);
				var splash = menu.splashController = Node("Splash", root, typeof(SplashMenuController)).GetComponent<SplashMenuController>();
				splash.title = Node("Title", root);
				splash.sceneRoot = Node("SceneRoot", root);
				splash.fade = Node("Fade", root);
				SingleRace = menu.singleRace = Node("SingleRace", root, typeof(BaseMenuController));
				SingleRace.GetComponent<BaseMenuController>().contentWindow = Node("Content", SingleRace, typeof(CanvasGroup), typeof(BaseTransition));
				// Starts hidden; the rewards test waits for it to come on.
				SingleRace.SetActive(false);
				Rewards = menu.rewardsController = Node("Rewards", root, typeof(VallaNex.ActionHandler), typeof(RaceRewardsController)).GetComponent<RaceRewardsController>();
				Rewards.stripe = Node("Stripe", Rewards.gameObject).transform;
				Rewards.experienceGain = Node("ExperienceGain", Rewards.gameObject);
				Rewards.nextReward = Node("NextReward", Rewards.gameObject);
				Rewards.chestRoot = Node("Chest", Rewards.gameObject, typeof(VallaNex.ActionHandler), typeof(ChestOpenController));
				Rewards.chestRoot.SetActive(false);
				root.SetActive(true);
			};
		}
	}
}

// Drives a car round the test track by hand once the race is on: each fixed step it is put back on the circle of its
// grid slot, facing along the road, with the road's heading as its velocity.
public class Driver : MonoBehaviour {
	public float speed;
	/// <summary>
	/// Zero means not yet set; fixed on the first step of the started race.
	/// </summary>
	float radius;
	void FixedUpdate() {
		if (Race.Instance.RaceState != Race.State.STARTED) return;
		Vector3 p = transform.position;
		// The horizontal distance from the centre: slot 0 at (37, −5) gives about 37.34.
		if (radius == 0) radius = new Vector2(p.x, p.z).magnitude;
		float a = MathF.Atan2(p.z, p.x);
		// The angle comes from the current position, so the car is put back onto its own circle
		// 0.5 above the ground each step.
		transform.position = RaceScene.Point(a, radius) + Vector3.up * 0.5f;
		transform.rotation = Quaternion.LookRotation(RaceScene.Heading(a));
		// The velocity lets physics carry the car forward between steps; zero angular velocity
		// stops any spin.
		GetComponent<Rigidbody>().velocity = RaceScene.Heading(a) * speed;
		GetComponent<Rigidbody>().angularVelocity = Vector3.zero;
	}
}

/// <summary>
/// Counts collisions entering this object's colliders; triggers do not call OnCollisionEnter.
/// </summary>
public class Contacts : MonoBehaviour {
	public int count;
	void OnCollisionEnter(Collision c) { count++; }
}
