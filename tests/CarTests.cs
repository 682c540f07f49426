using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

public class CarTests : GameTest
{
	// The road's centre line: 120 m north from the origin, then a bend east ending at (80, 0, 200).
	static readonly Vector3[] Road = { Vector3.zero, new Vector3(0, 0, 40), new Vector3(0, 0, 80), new Vector3(0, 0, 120), new Vector3(0, 0, 164), new Vector3(36, 0, 200), new Vector3(80, 0, 200) };
	Spline road;

	// The plain objects of a race scene that the car scripts look up; the game's own start (GameManager.Start) spawns the cars at the spawn points, bots first.
	void BuildScene(List<AIDef> bots, params Vector3[] spawns) {
		if (CarManager.Instance == null) Boot();
		Input.ResetInputAxes();
		var settings = GameManager.GlobalSettings;
		settings.CarName = GameSetup.CarNames[0];
		settings.BotCars = bots;
		settings.LapCount = 3;
		settings.IsMultiplayer = settings.GhostViewMode = settings.ShowGhost = false;
		settings.Ghost = null;
		settings.CarUpgrades = null;

		// Asphalt ground (the track's default surface) and an off-road field west of it.
		Box("Ground", new Vector3(200, -1, 100), new Vector3(600, 2, 800));
		Box("Field", new Vector3(-300, -1, 0), new Vector3(400, 2, 400)).AddComponent<TrackProperty>().type = TrackType.DEFAULT;
		var surfaces = ScriptableObject.CreateInstance<TrackDataContainer>();
		float[][] values = { new[] { 0.6f, 0.5f, 0.5f }, new[] { 1f, 1f, 1f }, new[] { 0.8f, 0.8f, 0.85f }, new[] { 0.7f, 0.6f, 0.7f } };
		for (int i = 0; i < values.Length; i++) {
			var data = (TrackData)RuntimeHelpers.GetUninitializedObject(typeof(TrackData));
			data.type = (TrackType)i;
			data.friction = values[i][0]; data.acceleration = values[i][1]; data.speed = values[i][2];
			data.driftColor1 = data.driftColor2 = data.normalColor = data.tireMarkColor = Color.gray;
			surfaces.trackData.Add(data);
		}
		var track = new GameObject("Track");
		track.SetActive(false);
		var properties = track.AddComponent<TrackProperties>();
		properties.defaultTrackType = TrackType.ASPHALT;
		properties.trackDataContainer = surfaces;
		track.SetActive(true);

		var scene = new GameObject("SceneReferences");
		scene.SetActive(false);
		var refs = scene.AddComponent<SceneReferences>();
		refs.DefaultSpline = road = MakeSpline(scene.transform, Road);
		refs.Splines = Child(scene.transform, "Splines");
		MakeSpline(refs.Splines, Road);
		MakeSpline(refs.Splines, Shift(Road, new Vector3(20, 0, -20)));
		refs.Checkpoints = Child(scene.transform, "Checkpoints");
		refs.SpawnPoints = Child(scene.transform, "SpawnPoints");
		foreach (var p in spawns) Child(refs.SpawnPoints, "Spawn").position = p;
		scene.SetActive(true);

		refs.CarShadowLight = Child(scene.transform, "Light");
		new GameObject("ShadowCamera", typeof(CarShadowRender));
		var particles = new GameObject("Particles").AddComponent<ParticleManager>();
		particles.collisionParticles = particles.gameObject.AddComponent<ParticleSystem>();
		particles.smokeParticles = particles.gameObject.AddComponent<ParticleSystem>();
		particles.turboParticles = particles.gameObject.AddComponent<ParticleSystem>();
		new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem));
		var cam = new GameObject("Camera");
		cam.SetActive(false);
		var body = cam.AddComponent<Rigidbody>();
		body.isKinematic = true;
		body.useGravity = false;
		cam.AddComponent<CameraController>();
		cam.SetActive(true);
		// The HUD holds only the steering buttons here: its own Start and Update need the whole HUD.
		var hud = new GameObject("UI");
		hud.SetActive(false);
		var ui = hud.AddComponent<UI>();
		ui.enabled = false;
		ui.leftButton = hud.AddComponent<UIColorController>();
		ui.rightButton = hud.AddComponent<UIColorController>();
		ui.leftBoost = hud.AddComponent<UIColorController>();
		ui.rightBoost = hud.AddComponent<UIColorController>();
		hud.SetActive(true);
		new GameObject("Race", typeof(Race));
		new GameObject("GameManager", typeof(GameManager));
		// After the GameManager, so the cars it spawns are there at the CollisionManager's Start.
		new GameObject("Collisions", typeof(CollisionManager));
	}

	// The start's persistent objects, logging in to nothing (no backend is needed here).
	static void Boot() { GameSetup.Build("http://127.0.0.1:" + BackendServer.FreePort()); }

	static GameObject Box(string name, Vector3 center, Vector3 size) {
		var go = new GameObject(name);
		go.layer = LayerMask.NameToLayer("Ground");
		go.SetActive(false);
		var box = go.AddComponent<BoxCollider>();
		box.center = center;
		box.size = size;
		go.SetActive(true);
		return go;
	}

	static Transform Child(Transform parent, string name) {
		var t = new GameObject(name).transform;
		t.SetParent(parent, false);
		return t;
	}

	static Spline MakeSpline(Transform parent, Vector3[] points) {
		var spline = Child(parent, "Spline").gameObject.AddComponent<Spline>();
		spline.Points = new List<Vector3>(points);
		spline.UpdateRealPoints();
		return spline;
	}

	// Builds the scene and runs the first frame, in which GameManager.Start spawns the cars; returns the player's car.
	ArcadeCarController Spawn(List<AIDef> bots, params Vector3[] spawns) {
		BuildScene(bots, spawns);
		Engine.Run(1);
		return GameManager.Instance.PlayerCar;
	}

	static ArcadeCarController Bot() { return GameManager.Instance.Cars.Find(c => c.IsBot()); }
	static float Yaw(ArcadeCarController car) { float y = car.transform.eulerAngles.y; return y > 180f ? y - 360f : y; }
	// The distance from p to the spline's polyline.
	static float Off(Spline s, Vector3 p) {
		float d = float.MaxValue;
		for (int i = 1; i < s.RealPoints.Count; i++) d = Mathf.Min(d, Vector3.Distance(p, Spline.GetPointInLine(p, s.RealPoints[i - 1], s.RealPoints[i])));
		return d;
	}
	static Vector3[] Shift(Vector3[] points, Vector3 by) { return System.Array.ConvertAll(points, p => p + by); }

	[Fact]
	public void CarRestsOnItsSuspensionThenDrivesForwardAndSteers() {
		var car = Spawn(null, new Vector3(0, 1, 5));
		Engine.Run(90);
		// All four tires bear it and its body (a box from 0.45 above its origin) stays clear of the ground.
		Assert.Equal(4, car.GetGroundedTires());
		Assert.InRange(car.transform.position.y, 0f, 0.4f);
		Assert.True(car.carRigidBody.velocity.magnitude < 0.1f);
		Assert.False(car.engineRunning);

		Race.Instance.StartRace();
		Engine.Run(120);
		Assert.True(car.transform.position.z > 40f, "drove " + car.transform.position);
		Assert.InRange(car.transform.position.x, -0.5f, 0.5f);
		Assert.Equal(4, car.GetGroundedTires());

		Input.SetKey(KeyCode.RightArrow, true);
		Engine.Run(20);
		Assert.InRange(Yaw(car), 10f, 90f);
		Input.SetKey(KeyCode.RightArrow, false);
		// The first gamepad button hands the car to the gamepad's axis.
		Input.SetKey(KeyCode.Joystick1Button0, true);
		Input.SetAxis("Horizontal", -1f);
		Engine.Run(40);
		Assert.Equal(ControlType.Gamepad, car.input.controlType);
		Assert.True(Yaw(car) < 0f, "yaw " + Yaw(car));
	}

	[Theory]
	[InlineData("Off", 100f, 400f)]
	[InlineData("On", 400f, 100f)]
	public void TouchesSteerOnTheTurnRowThatSwapButtonsMoves(string swap, float turnY, float boostY) {
		Boot();
		SettingsManager.Instance.Find("swapButtons").SetValue(swap);
		var car = Spawn(null, new Vector3(0, 1, 5));
		car.input.controlType = ControlType.Touch;
		UI.Instance.buttonBorder = 250f;
		Input.SetTouches(new Touch { position = new Vector2(1000f, turnY), phase = TouchPhase.Began });
		Engine.Run(2);
		Assert.Equal(1f, car.steeringInput);
		Input.SetTouches(new Touch { position = new Vector2(200f, turnY) });
		Engine.Run(2);
		Assert.Equal(-1f, car.steeringInput);
		Input.SetTouches(new Touch { position = new Vector2(1000f, boostY), phase = TouchPhase.Began });
		Engine.Run(2);
		Assert.Equal(0f, car.steeringInput);
	}

	[Fact]
	public void BotFollowsTheSplineOfItsDifficultyRoundTheBend() {
		var bots = new List<AIDef> { new AIDef { car = GameSetup.CarNames[0], skin = GameSetup.CarNames[0] + "_1", difficulty = 1f } };
		// The bot starts between the centre line and its own line 20 m right of it; the player drives off far away.
		Spawn(bots, new Vector3(10, 1, 5), new Vector3(300, 1, -250));
		var bot = Bot();
		var inside = SceneReferences.Instance.Splines.GetChild(1).GetComponent<Spline>();
		Assert.Equal(1, bot.input.currentSpline);
		Race.Instance.StartRace();
		float worst = 0f;
		bool reached = Engine.RunUntil(() => {
			Vector3 p = bot.transform.position;
			if (p.z > 80f) worst = Mathf.Max(worst, Off(inside, p));
			return Vector3.Distance(p, new Vector3(100, 0, 180)) < 10f;
		}, 20f);
		Assert.True(reached, "bot at " + bot.transform.position);
		Assert.True(worst < 10f, "strayed " + worst);
	}

	[Fact]
	public void DriftingFillsTheBoostAndBoostingRaisesTheTopSpeed() {
		var car = Spawn(null, new Vector3(0, 0, 5));
		Race.Instance.StartRace();
		Engine.Run(180);
		float top = car.carRigidBody.velocity.magnitude;
		Input.SetKey(KeyCode.RightArrow, true);
		Assert.True(Engine.RunUntil(() => car.IsDrifting(), 2f), "no drift");
		Assert.True(Engine.RunUntil(() => car.boostAmount >= car.boostBar, 6f), "boost " + car.boostAmount);
		Assert.True(car.carSounds.driftSource.volume > 0f);
		Assert.True(ParticleManager.Instance.smokeParticles.particleCount > 0);
		Assert.Contains(Object.FindObjectsOfType<DynamicMesh>(), m => m.indices.Count > 0);
		// Every pair of a strip but the ends, which follow the tire until the next sample, stays centred on its own sample.
		var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
		foreach (var marks in Object.FindObjectsOfType<TireMarkGenerator>()) {
			var samples = (List<Vector3>)typeof(TireMarkGenerator).GetField("vertexPositions", flags).GetValue(marks);
			var strip = (DynamicMesh)typeof(TireMarkGenerator).GetField("mesh", flags).GetValue(marks);
			int pairs = strip.vertices.Count / 2;
			for (int k = 1; k + 1 < pairs; k++)
				Assert.True(Vector3.Distance((strip.vertices[2 * k] + strip.vertices[2 * k + 1]) / 2, samples[samples.Count - pairs + k]) < 0.2f, "pair " + k);
		}
		Input.SetKey(KeyCode.RightArrow, false);
		Engine.Run(30);
		UI.Instance.OnBoostButton();
		Engine.Run(2);
		Assert.True(car.IsBoosting());
		float fastest = 0f;
		Engine.RunUntil(() => { fastest = Mathf.Max(fastest, car.carRigidBody.velocity.magnitude); return !car.IsBoosting(); }, 3f);
		Assert.True(fastest > top * 1.25f, fastest + " against " + top);
	}

	[Fact]
	public void CarStuckOffTheRoadIsPutBackOnIt() {
		// On the off-road field, 200 m from the road, while a bot of the same model drives on it (each car has its own tire contacts).
		var bots = new List<AIDef> { new AIDef { car = GameSetup.CarNames[0], skin = GameSetup.CarNames[0] + "_1", difficulty = 0.5f } };
		var car = Spawn(bots, new Vector3(0, 0, 5), new Vector3(-200, 0, 0));
		Race.Instance.StartRace();
		Assert.True(Engine.RunUntil(() => car.isSleeping, 4f), "never reset from " + car.transform.position);
		Assert.True(Vector3.Distance(car.transform.position, new Vector3(0, 3, 0)) < 0.1f, "reset to " + car.transform.position);
		Assert.False(car.tires[0].gameObject.activeSelf);
		Assert.True(Engine.RunUntil(() => !car.isSleeping, 4f), "never woke up");
		Engine.Run(60);
		Assert.Equal(4, car.GetTireTrackCount());
		Assert.True(car.transform.position.z > 5f && car.EngineRunning());
	}

	[Fact]
	public void RaceProgressRanksTheCarFurtherAlongTheRoadFirst() {
		var bots = new List<AIDef> { new AIDef { car = GameSetup.CarNames[0], skin = GameSetup.CarNames[0] + "_0", difficulty = 0f } };
		var player = Spawn(bots, new Vector3(0, 0, 60), new Vector3(0, 0, 20));
		var bot = Bot();
		Engine.Run(5);
		Assert.Equal(6, bot.lastSplineIndex);
		Assert.Equal(2, player.lastSplineIndex);
		Assert.Equal(2f / (road.RealPoints.Count - 1), player.GetRoadT());
		Assert.True(bot.GetRaceProgress() > player.GetRaceProgress());
		Race.Instance.StartRace();
		Engine.Run(2);
		Assert.Same(bot, GameManager.Instance.Cars[0]);
		Assert.Equal(2, GameManager.Instance.GetPosition(player));
	}

	[Fact]
	public void TimeTrialMetadataNamesTheCarSkinAndUpgradesAndItsGhostFadesNearThePlayer() {
		// No bots and three laps: a time trial, so the player's drive is recorded.
		var car = Spawn(null, new Vector3(0, 0, 5));
		Race.Instance.StartRace();
		Engine.Run(120);
		Assert.Equal(GhostRecorder.GhostMode.Record, car.ghost.mode);
		var meta = new Highscore.Metadata(car.GetMetadata());
		Assert.Equal(GameSetup.CarNames[0], meta.car);
		Assert.Equal(CarManager.Instance.GetSelectedCar().GetSelectedSkinIndex(), meta.skin);
		Assert.Equal(car.upgradeLevels.ToString(), CarProperties.Values.DeSerialize(meta.upgrades).ToString());

		// The recorded drive comes back as a ghost on a restart; both drive the same line, so the ghost fades out on top of the player.
		var ghost = CarManager.Instance.SpawnCar(meta.car, meta.skin, Vector3.zero, Quaternion.identity, ArcadeCarController.CarType.GHOST, 0);
		ghost.ghost.LoadData(meta.ghost, meta.upgrades);
		Assert.Equal(GhostRecorder.GhostMode.Playback, ghost.ghost.mode);
		Race.Instance.ResetGame();
		Race.Instance.StartRace();
		var paint = ghost.model.GetComponentInChildren<MeshRenderer>().material;
		Engine.Run(90);
		Assert.True(paint.GetColor("_Color").a < 0.5f, "alpha " + paint.GetColor("_Color").a);
		car.StopCar(true);
		Engine.Run(60);
		Assert.Equal(1f, paint.GetColor("_Color").a);
	}

	[Fact]
	public void OverlappingCarsArePushedApart() {
		// Side by side 1.2 m apart, and two more cars far off on one spot.
		var def = new AIDef { car = GameSetup.CarNames[0], skin = GameSetup.CarNames[0] + "_0", difficulty = 0f };
		var player = Spawn(new List<AIDef> { def, def, def }, new Vector3(1.2f, 0, 5), new Vector3(30, 0, 5), new Vector3(30, 0, 5), new Vector3(0, 0, 5));
		Engine.Run(60);
		var bots = GameManager.Instance.Cars.FindAll(c => c.IsBot());
		// Until their push circles (1.2 m each) no longer overlap.
		Assert.True(bots[0].transform.position.x - player.transform.position.x > 2.3f, "apart " + (bots[0].transform.position.x - player.transform.position.x));
		Assert.All(bots.GetRange(1, 2), c => Assert.False(float.IsNaN(c.transform.position.x)));
	}
}
