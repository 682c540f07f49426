/*
 * Builds a complete race scene in code for the race tests. Build only registers BuildObjects as
 * the loader for a level name; each load runs it again. BuildObjects creates every top-level
 * object inactive through Node, adds components and fills their inspector fields, links them
 * through SceneReferences, GameManager, Race, the camera and the canvas, then activates all roots
 * together so each component wakes up with its references already set. Point and Heading give the
 * circle geometry used by the checkpoints and splines and by Driver in the race tests.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The race scene as the engine would load it, on a test track: flat ground, a round road of radius 40 from the start
// line at (40,0,0) heading +z, four checkpoints, a grid of four behind the line, the splines and the scene's objects
// with their inspector data. Build registers it under a level name; each load of that level refills the fields.
public class RaceScene {
	public const float Radius = 40f;
	public string Level;
	public int Laps;
	public SceneReferences References;
	public GameManager Manager;
	public Race Race;
	public RankSystem Ranks;
	public CameraController Camera;
	public UI UI;
	public RaceIntro Intro;
	public PauseMenu Pause;
	public Minimap Minimap;
	/// <summary>
	/// The top-level objects made during the current build; reset at the start of each build and
	/// activated at its end.
	/// </summary>
	List<GameObject> roots;

	// laps > 0 is the test track's lap count: it replaces the mode's count when the scene loads.
	public static RaceScene Build(string level, int laps) {
		var scene = new RaceScene { Level = level, Laps = laps };
		// A later Build for the same level name replaces this loader.
		Application.scenes[level] = scene.BuildObjects;
		return scene;
	}

	// The road's centre at an angle (radians) from the start line, and its heading there.
	public static Vector3 Point(float angle, float radius = Radius) { return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius; }
	/// <summary>
	/// The tangent of Point's circle: at angle 0 it is (0,0,1), the +z start heading. Point(0) is
	/// (40,0,0) and Point(π/2) is (0,0,40).
	/// </summary>
	public static Vector3 Heading(float angle) { return new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)); }

	public void BuildObjects() {
		roots = new List<GameObject>();
		// Applied to the global settings before any race object exists.
		if (Laps > 0) GameManager.GlobalSettings.LapCount = Laps;

		var ground = Node("Ground", null, typeof(BoxCollider), typeof(TrackProperties));
		ground.layer = LayerMask.NameToLayer("Ground");
		// A 200 by 1 by 200 box centred 0.5 below the origin, so its top is the plane y = 0.
		Box(ground, new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f), false);
		var track = ground.GetComponent<TrackProperties>();
		track.defaultTrackType = TrackType.ASPHALT;
		track.trackDataContainer = ScriptableObject.CreateInstance<TrackDataContainer>();
		// Grip per track type index 0 to 3; friction, acceleration and speed all get that one
		// value.
		float[] grip = { 0.6f, 1f, 0.8f, 0.5f };
		for (int i = 0; i < grip.Length; i++) {
			// TrackData has only a copy constructor; the serializer makes the entries without one.
			var data = (TrackData)RuntimeHelpers.GetUninitializedObject(typeof(TrackData));
			data.type = (TrackType)i;
			data.friction = data.acceleration = data.speed = grip[i];
			data.driftColor1 = data.driftColor2 = data.normalColor = data.tireMarkColor = Color.white;
			track.trackDataContainer.trackData.Add(data);
		}
		var light = Node("Light", null);
		light.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

		var spawns = Node("SpawnPoints", null);
		// Even slots at x = 37, odd at x = 43; rows at z = −5 and −11, so slot 0 is (37, 0.5, −5),
		// all behind the line at z = 0.
		for (int i = 0; i < 4; i++) Node("Spawn" + i, spawns.transform).transform.position = new Vector3(Radius + (i % 2 == 0 ? -3f : 3f), 0.5f, -5f - 6f * (i / 2));
		var checkpoints = Node("Checkpoints", null);
		for (int i = 0; i < 4; i++) {
			var cp = Node("Checkpoint" + i, checkpoints.transform, typeof(BoxCollider));
			cp.tag = "Checkpoint";
			// Triggers kept out of raycasts.
			cp.layer = LayerMask.NameToLayer("Ignore Raycast");
			// At quarter turns: 0 on the start line (40,0,0), 1 at (0,0,40), 2 at (−40,0,0), 3 at
			// (0,0,−40).
			cp.transform.position = Point(i * Mathf.PI / 2f);
			cp.transform.rotation = Quaternion.LookRotation(Heading(i * Mathf.PI / 2f));
			// A trigger 24 wide across the road, 2 deep along it, centred 3 up.
			Box(cp, new Vector3(0f, 3f, 0f), new Vector3(24f, 10f, 2f), true);
		}
		var road = Node("DefaultSpline", null, typeof(Spline)).GetComponent<Spline>();
		Road(road, Radius, 0f);
		var splines = Node("Splines", null);
		Road(Node("AISpline", splines.transform, typeof(Spline)).GetComponent<Spline>(), Radius, 0f);
		var cameraSplines = Node("CameraSplines", null);
		var intro = Node("Intro", cameraSplines.transform);
		// The intro camera moves on a circle of radius 70, 25 above the ground, while looking at
		// the road's circle.
		Road(Node("Move", intro.transform, typeof(Spline)).GetComponent<Spline>(), Radius + 30f, 25f);
		Road(Node("Look", intro.transform, typeof(Spline)).GetComponent<Spline>(), Radius, 0f);

		var refs = Node("SceneReferences", null, typeof(SceneReferences)).GetComponent<SceneReferences>();
		refs.SpawnPoints = spawns.transform;
		refs.Checkpoints = checkpoints.transform;
		refs.DefaultSpline = road;
		refs.Splines = splines.transform;
		refs.CameraSplines = cameraSplines.transform;
		refs.MeshTransform = ground.transform;
		refs.CarShadowLight = light.transform;
		refs.ghostMaterial = Resources.Load<Material>("Materials/Ghost");
		References = refs;

		Manager = Node("GameManager", null, typeof(PhotonView), typeof(GameManager)).GetComponent<GameManager>();
		// Three laps when the track sets none.
		Manager.Settings.LapCount = Laps > 0 ? Laps : 3;
		Race = Node("Race", null, typeof(PhotonView), typeof(Race)).GetComponent<Race>();
		// The countdown takes 4 and the intro 6; the restart test shortens the delay to measure
		// it.
		Race.StartDelay = 4f;
		Race.IntroTime = 6f;
		Ranks = Node("RankSystem", null, typeof(PhotonView), typeof(RankSystem)).GetComponent<RankSystem>();
		var cam = Node("Main Camera", null, typeof(Camera), typeof(Rigidbody), typeof(CameraController), typeof(CameraPathController));
		// The camera body is driven by script, not by physics.
		cam.GetComponent<Rigidbody>().isKinematic = true;
		cam.GetComponent<Rigidbody>().useGravity = false;
		// Left off here; RaceIntro gets it below and runs the intro path.
		cam.GetComponent<CameraPathController>().enabled = false;
		Camera = cam.GetComponent<CameraController>();
		Node("ShadowCamera", null, typeof(Camera), typeof(CarShadowRender));
		var particles = Node("Particles", null, typeof(ParticleManager)).GetComponent<ParticleManager>();
		particles.collisionParticles = Node("Sparks", particles.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
		particles.smokeParticles = Node("Smoke", particles.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
		particles.turboParticles = Node("Turbo", particles.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>();

		BuildCanvas(cam);
		// Activating last means every Awake and OnEnable sees the finished wiring.
		foreach (var root in roots) root.SetActive(true);
	}

	void BuildCanvas(GameObject cam) {
		// Everything made here hangs under the canvas root, which stays inactive until
		// BuildObjects activates the roots.
		var canvas = Node("Canvas", null, typeof(RectTransform), typeof(Canvas), typeof(UI), typeof(VallaNex.ActionHandler));
		UI = canvas.GetComponent<UI>();
		var hud = Node("HUD", canvas.transform, typeof(RectTransform), typeof(CanvasGroup));
		UI.hud = hud.GetComponent<CanvasGroup>();
		UI.LapNumber = Text("LapNumber", hud);
		UI.LapTime = Text("LapTime", hud);
		UI.Position = Text("Position", hud);
		UI.PhotonMaster = Text("PhotonMaster", hud);
		UI.PingText = Text("Ping", hud);
		UI.PlayerList = Text("PlayerList", Node("PlayerListPanel", hud.transform, typeof(RectTransform)));
		UI.WarningText = Text("Warning", Node("WarningPanel", hud.transform, typeof(RectTransform)));
		var boost = Node("Boost", hud.transform, typeof(RectTransform), typeof(BoostHelper)).GetComponent<BoostHelper>();
		boost.bar1 = Node("Bar1", boost.transform, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
		boost.bar2 = Node("Bar2", boost.transform, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
		boost.bar3 = Node("Bar3", boost.transform, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
		boost.bar1Ready = Node("Bar1Ready", boost.transform, typeof(RectTransform));
		boost.bar2Ready = Node("Bar2Ready", boost.transform, typeof(RectTransform));
		boost.bar3Ready = Node("Bar3Ready", boost.transform, typeof(RectTransform));
		UI.boostHelper = boost;
		var buttons = Node("Buttons", canvas.transform, typeof(RectTransform), typeof(CanvasGroup));
		UI.buttons = buttons.GetComponent<CanvasGroup>();
		// A local helper for the four touch buttons.
		UIColorController Button(string name) { return Node(name, buttons.transform, typeof(RectTransform), typeof(Image), typeof(UIColorController)).GetComponent<UIColorController>(); }
		UI.leftButton = Button("Left");
		UI.rightButton = Button("Right");
		UI.leftBoost = Button("LeftBoost");
		UI.rightBoost = Button("RightBoost");

		var minimap = Node("Minimap", canvas.transform, typeof(RectTransform), typeof(MeshFilter), typeof(MeshRenderer), typeof(CanvasGroup), typeof(Minimap));
		Minimap = minimap.GetComponent<Minimap>();
		Minimap.canvasGroup = minimap.GetComponent<CanvasGroup>();
		Minimap.PlayerIcon = Node("PlayerIcon", canvas.transform, typeof(RectTransform)).transform;

		var ri = Node("RaceIntro", canvas.transform, typeof(RectTransform), typeof(VallaNex.ActionHandler), typeof(RaceIntro)).GetComponent<RaceIntro>();
		Intro = UI.raceIntro = ri;
		ri.cameraController = Camera;
		ri.cameraPathController = cam.GetComponent<CameraPathController>();
		ri.stripe = Node("Stripe", ri.transform, typeof(RectTransform));
		ri.text = Text("Title", ri.stripe).gameObject;
		ri.levelText = Text("Level", ri.stripe);
		ri.startStripe = Node("StartStripe", ri.transform, typeof(RectTransform));
		ri.countDown = Text("Countdown", ri.startStripe).gameObject;
		ri.placementStripe = Node("PlacementStripe", ri.transform, typeof(RectTransform));
		ri.raceText = Text("RaceFinished", ri.placementStripe);
		ri.placementRoot = Node("Placement", ri.placementStripe.transform, typeof(RectTransform));
		ri.titleText = Text("PlacementTitle", ri.placementRoot);
		ri.placementText = Text("PlacementText", ri.placementRoot);
		ri.personalBest = Text("PersonalBest", ri.placementRoot);
		ri.trophyRenderImage = Node("Trophy", ri.placementRoot.transform, typeof(RectTransform), typeof(CanvasGroup));
		ri.confettiParticles = Node("Confetti", ri.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
		var chest = ri.chestController = Node("Chest", ri.placementRoot.transform, typeof(ChestController)).GetComponent<ChestController>();
		chest.chestRoot = Node("ChestRoot", chest.transform).transform;
		chest.ribbonRoot = Node("Ribbon", chest.transform);
		chest.noPrice = Node("NoPrize", chest.transform);
		chest.chestAnimation = Node("ChestAnimation", chest.chestRoot, typeof(Animator));
		// Six chest meshes: the first three go to chests, the other three to boostedChests.
		for (int i = 0; i < 6; i++)
			(i < 3 ? chest.chests : chest.boostedChests).Add(new ChestController.ChestMesh { chestLid = Node("Lid" + i, chest.chestRoot), chestBase = Node("Base" + i, chest.chestRoot) });

		var results = Node("Results", canvas.transform, typeof(RectTransform), typeof(ResultsScreen)).GetComponent<ResultsScreen>();
		results.Names = Text("Names", results.gameObject);
		results.BestLaps = Text("BestLaps", results.gameObject);
		results.TotalTimes = Text("TotalTimes", results.gameObject);
		results.RankText = Text("Ranks", results.gameObject);
		// Results and pause start hidden, so activating the canvas does not show them; the race
		// turns them on.
		results.gameObject.SetActive(false);
		UI.Results = results;
		Pause = Node("PauseMenu", canvas.transform, typeof(RectTransform), typeof(PauseMenu)).GetComponent<PauseMenu>();
		Pause.gameObject.SetActive(false);
	}

	// Real points every 10 units round the loop from the start line, in the spline's local space, lifted by height.
	static void Road(Spline spline, float radius, float height) {
		// If PointInterval is 10, radius 40 gives round(251.3 / 10) = 25 points and radius 70
		// gives 44.
		int count = Mathf.RoundToInt(2f * Mathf.PI * radius / spline.PointInterval);
		for (int i = 0; i < count; i++) {
			// Evenly spaced over one turn, stopping short of 2π, so the start point is not
			// repeated.
			float a = 2f * Mathf.PI * i / count;
			spline.RealPoints.Add(Point(a, radius) + Vector3.up * height);
			spline.Directions.Add(Heading(a));
		}
	}

	TextMeshProUGUI Text(string name, GameObject parent) { return Node(name, parent.transform, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>(); }

	/// <summary>
	/// The object needs a BoxCollider already; callers add one through Node.
	/// </summary>
	static void Box(GameObject go, Vector3 center, Vector3 size, bool trigger) {
		var box = go.GetComponent<BoxCollider>();
		box.center = center;
		box.size = size;
		box.isTrigger = trigger;
	}

	// Roots are made inactive and woken together at the end, children are made under their (inactive) parent.
	GameObject Node(string name, Transform parent, params Type[] components) {
		var go = new GameObject(name);
		// SetParent with false keeps the child's local values, so positions set later are in the
		// parent's space.
		if (parent == null) { go.SetActive(false); roots.Add(go); } else go.transform.SetParent(parent, false);
		foreach (var type in components) go.AddComponent(type);
		return go;
	}
}
