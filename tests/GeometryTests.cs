using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class GeometryTests : GameTest
{
	// Signed area (counter-clockwise positive) of the closed loops the lines draw on XY.
	static double Area(IEnumerable<(Vector3 from, Vector3 to, Color color)> lines) {
		return lines.Sum(l => (double)l.from.x * l.to.y - (double)l.to.x * l.from.y) / 2;
	}

	[Fact]
	public void ClipperTestDrawsTheNonZeroAreaOfItsSelfCrossingOutline() {
		new GameObject("clipper").AddComponent<ClipperTest>();
		Engine.Frame();
		Engine.DrawGizmos();
		// The outline crosses itself at (600/13, 600/13): non-zero keeps the 100x100 square less the wedge above
		// that point (7307.7; integer points give 7300); even-odd would also drop the small loop (7065.4), a plain sum counts it twice (7550).
		Assert.InRange(Math.Abs(Area(Gizmos.lines)), 7290, 7320);
	}

	[Fact]
	public void TriangleTestFillsTheInnerSquareUnlessItIsSeededAsHole() {
		var view = new GameObject("triangles").AddComponent<TriangleTest>();
		Engine.Frame();
		Engine.DrawGizmos();
		Assert.Equal(30, Gizmos.lines.Count);
		Assert.Equal(9, Area(Gizmos.lines), 4);
		var inner = new[] { new Vector3(1, 1), new Vector3(2, 1), new Vector3(2, 2), new Vector3(1, 2) };
		for (int i = 0; i < 4; i++) {
			Vector3 a = inner[i], b = inner[(i + 1) % 4];
			Assert.Contains(Gizmos.lines, l => l.from == a && l.to == b || l.from == b && l.to == a);
		}

		var geometry = (TriangleNet.Geometry.InputGeometry)typeof(TriangleTest).GetField("geometry", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
		geometry.AddHole(1.5, 1.5);
		((TriangleNet.Mesh)typeof(TriangleTest).GetField("m", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view)).Triangulate(geometry);
		Engine.DrawGizmos();
		Assert.Equal(24, Gizmos.lines.Count);
		Assert.Equal(8, Area(Gizmos.lines), 4);
		Assert.DoesNotContain(Gizmos.lines, l => (l.from + l.to).x > 2 && (l.from + l.to).x < 4 && (l.from + l.to).y > 2 && (l.from + l.to).y < 4);
	}

	[Fact]
	public void SimpleShadowFollowsAMovingCasterOnTheGround() {
		var ground = new GameObject("ground");
		ground.AddComponent<BoxCollider>().size = new Vector3(100, 1, 100);
		ground.transform.position = new Vector3(0, -0.5f, 0);
		var caster = new GameObject("caster");
		caster.transform.position = new Vector3(0, 3, 0);
		caster.AddComponent<MeshRenderer>();
		var body = caster.AddComponent<Rigidbody>();
		body.useGravity = false;
		body.velocity = new Vector3(5, 0, 0);
		var shadow = new GameObject("shadow");
		shadow.transform.parent = caster.transform;
		var simple = shadow.AddComponent<SimpleShadow>();
		simple.caster = caster.transform;
		simple.mask = ~0;
		Engine.Run(60);
		Assert.Null(shadow.transform.parent);
		Assert.InRange(shadow.transform.position.x, caster.transform.position.x - 0.2f, caster.transform.position.x);
		Assert.Equal(0.2f, shadow.transform.position.y, 4);
		Assert.True((shadow.transform.forward - Vector3.down).sqrMagnitude < 1e-6f);
	}

	// A unit cube around the origin, its triangles clockwise seen from outside as the engine's are.
	static Mesh Cube() {
		var v = new List<Vector3>();
		for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f));
		int[] q = { 0, 2, 6, 4, 1, 3, 7, 5, 0, 1, 5, 4, 2, 3, 7, 6, 0, 1, 3, 2, 4, 5, 7, 6 };
		var t = new List<int>();
		for (int f = 0; f < q.Length; f += 4) {
			bool flip = Vector3.Dot(Vector3.Cross(v[q[f + 1]] - v[q[f]], v[q[f + 2]] - v[q[f]]), v[q[f]] + v[q[f + 2]]) < 0;
			t.AddRange(flip ? new[] { q[f], q[f + 2], q[f + 1], q[f], q[f + 3], q[f + 2] } : new[] { q[f], q[f + 1], q[f + 2], q[f], q[f + 2], q[f + 3] });
		}
		var mesh = new Mesh();
		mesh.SetVertices(v);
		mesh.SetTriangles(t, 0);
		return mesh;
	}

	// The light straight down, a ground collider with its top at y 0, and a caster object (off the origin) whose child boxes sit in world space.
	static ShadowVolumeGenerator Caster(params (Vector3 centre, Vector3 size)[] boxes) {
		new GameObject("sun").AddComponent<Light>().transform.rotation = Quaternion.Euler(90, 0, 0);
		var ground = new GameObject("ground");
		ground.AddComponent<BoxCollider>().size = new Vector3(20, 1, 20);
		ground.transform.position = new Vector3(0, -0.5f, 0);
		var caster = new GameObject("caster");
		caster.transform.position = new Vector3(1, 0, 0);
		var generator = caster.AddComponent<ShadowVolumeGenerator>();
		generator.hitMask = ~0;
		foreach (var (centre, size) in boxes) {
			var box = new GameObject("box");
			box.transform.parent = caster.transform;
			box.transform.position = centre;
			box.transform.localScale = size;
			box.AddComponent<MeshFilter>().sharedMesh = Cube();
			box.AddComponent<MeshRenderer>();
			box.AddComponent<BoxCollider>();
		}
		return generator;
	}

	// The "ShadowMesh" child's vertices in world space and its triangles' area on the ground (counted positive when facing up).
	static (Vector3[] world, double area) Baked(ShadowVolumeGenerator generator, Action<Vector3> eachTriangleCentre = null) {
		Transform shadow = generator.transform.Find("ShadowMesh");
		Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, shadow.GetComponent<MeshRenderer>().shadowCastingMode);
		Mesh mesh = shadow.GetComponent<MeshFilter>().sharedMesh;
		Vector3[] world = mesh.vertices.Select(shadow.TransformPoint).ToArray();
		int[] tris = mesh.triangles;
		double area = 0;
		for (int i = 0; i < tris.Length; i += 3) {
			Vector3 a = world[tris[i]], b = world[tris[i + 1]], c = world[tris[i + 2]];
			eachTriangleCentre?.Invoke((a + b + c) / 3);
			area += Vector3.Cross(b - a, c - a).y / 2;
		}
		return (world, area);
	}

	[Fact]
	public void ShadowBakeOfABoxAboveGroundGivesItsFootprint() {
		ShadowVolumeGenerator generator = Caster((new Vector3(3, 2, 1), new Vector3(2, 1, 1)));
		generator.FindSilhouetteEdges();
		var (world, area) = Baked(generator);
		// The footprint x 2..4, z 0.5..1.5, lifted 0.5 off the ground; its 2 square units all facing the light.
		var corners = new[] { new Vector3(2, 0.5f, 0.5f), new Vector3(4, 0.5f, 0.5f), new Vector3(4, 0.5f, 1.5f), new Vector3(2, 0.5f, 1.5f) };
		Assert.Equal(4, world.Length);
		Assert.All(corners, c => Assert.Contains(world, w => (w - c).sqrMagnitude < 1e-4f));
		Assert.Equal(2, area, 3);
		Assert.True(generator.GetComponentInChildren<BoxCollider>().enabled);
	}

	[Fact]
	public void ShadowBakeOverTheGroundsEdgeKeepsThePointsThatLandOnIt() {
		// An L whose foot reaches past the ground's edge at x 10: the two outline points out there hit nothing.
		ShadowVolumeGenerator generator = Caster((new Vector3(8, 2, 1), new Vector3(2, 1, 1)), (new Vector3(9.5f, 2, 1.7f), new Vector3(3, 1, 1)));
		generator.FindSilhouetteEdges();
		var (world, area) = Baked(generator);
		Assert.Equal(6, world.Length);
		Assert.All(world, w => Assert.True(w.x < 10 && Math.Abs(w.y - 0.5f) < 1e-4f, "vertex at " + w));
		// The rest of the L, cut straight from (9, 1.2) to (8, 2.2).
		Assert.Equal(2.2, area, 3);
	}

	[Fact]
	public void ShadowBakeOfAFrameLeavesItsGapOut() {
		// Four bars around the square x 1..2, z 1..2, their ends overlapping.
		ShadowVolumeGenerator generator = Caster((new Vector3(1.5f, 2, 0.5f), new Vector3(3.4f, 1, 1)), (new Vector3(1.5f, 2, 2.5f), new Vector3(3.4f, 1, 1)),
			(new Vector3(0.5f, 2, 1.5f), new Vector3(1, 1, 3.4f)), (new Vector3(2.5f, 2, 1.5f), new Vector3(1, 1, 3.4f)));
		generator.FindSilhouetteEdges();
		var (_, area) = Baked(generator, c => Assert.False(c.x > 1 && c.x < 2 && c.z > 1 && c.z < 2, "triangle in the gap at " + c));
		Assert.Equal(3 * 3 - 1 + 8 * 0.2, area, 2);
	}

	// The start's managers, "shadows" set as the settings menu sets it, a race scene's shadow parts, then cars spawned as the race spawns them.
	static ArcadeCarController[] SpawnWithShadows(string shadows, params string[] cars) {
		GameSetup.Build("http://127.0.0.1:" + BackendServer.FreePort());
		SettingsManager.Instance.Find("shadows").SetValue(shadows);
		GameSetup.AddCarShadows(new GameObject("Level").AddComponent<SceneReferences>());
		var spawned = cars.Select(c => CarManager.Instance.SpawnCar(c, 0, Vector3.zero, Quaternion.identity, ArcadeCarController.CarType.PLAYER, 0)).ToArray();
		Engine.Run(2);
		return spawned;
	}

	[Fact]
	public void CarShadowIsLeftOutWhenOffAndRenderedByTheShadowCameraWhenNormal() {
		ArcadeCarController car = SpawnWithShadows("Off", GameSetup.CarNames[0])[0];
		Assert.Null(car.GetComponentInChildren<CarShadow>());
		Assert.Null(car.shadow);
		Assert.Null(CarShadowRender.Instance.GetCamera().targetTexture);

		Engine.Reset();
		car = SpawnWithShadows("Normal", GameSetup.CarNames[0])[0];
		CarShadow shadow = car.shadow;
		Assert.NotNull(shadow);
		Assert.Equal(CarShadowRender.Instance.transform, shadow.shadowModel.transform.parent);
		RenderTexture texture = CarShadowRender.Instance.GetCamera().targetTexture;
		Assert.Equal(64, texture.width);
		Assert.Same(texture, shadow.GetComponent<Renderer>().material.mainTexture);
		var receiver = shadow.GetComponent<FastShadowReceiver.MeshShadowReceiver>();
		Assert.Equal((0, 1, 1), (receiver.uvID, receiver.uvWidthCount, receiver.uvHeightCount));
	}

	[Fact]
	public void LowShadowSamplesTheCarsCellOfTheShadowAtlas() {
		ArcadeCarController[] cars = SpawnWithShadows("Low", GameSetup.CarNames[0], GameSetup.CarNames[2]);
		CarShadow shadow = cars[1].shadow;
		var receiver = shadow.GetComponent<FastShadowReceiver.MeshShadowReceiver>();
		Sprite sprite = GameSetup.Cars[2].shadowSprite;
		// The third car's sprite is the third 64-px cell of a 4x1 atlas, the one texture on the receivers' shared material.
		Assert.Equal((2, 4, 1), (receiver.uvID, receiver.uvWidthCount, receiver.uvHeightCount));
		Assert.Same(sprite.texture, shadow.GetComponent<Renderer>().sharedMaterial.mainTexture);
		Assert.Same(GameSetup.Cars[0].shadowSprite.texture, cars[0].shadow.GetComponent<Renderer>().sharedMaterial.mainTexture);
		Assert.Null(CarShadowRender.Instance.GetCamera().targetTexture);
	}

	[Fact]
	public void ShadowGridDropsADestroyedCarAndGivesTheNewOneACell() {
		ArcadeCarController[] cars = SpawnWithShadows("Normal", GameSetup.CarNames[0], GameSetup.CarNames[1]);
		Assert.Equal(128, CarShadowRender.Instance.GetCamera().targetTexture.width);
		// As a time trial swaps its ghost: the old car is destroyed and another spawned.
		UnityEngine.Object.Destroy(cars[1].gameObject);
		ArcadeCarController ghost = CarManager.Instance.SpawnCar(GameSetup.CarNames[2], 0, Vector3.zero, Quaternion.identity, ArcadeCarController.CarType.GHOST, 0);
		Engine.Run(3);
		Assert.Equal(2, CarShadowRender.Instance.transform.childCount);
		var a = cars[0].shadow.GetComponent<FastShadowReceiver.MeshShadowReceiver>();
		var b = ghost.shadow.GetComponent<FastShadowReceiver.MeshShadowReceiver>();
		Assert.Equal(new[] { 0, 1 }, new[] { a.uvID, b.uvID }.OrderBy(i => i));
		Assert.Equal((2, 2), (b.uvWidthCount, b.uvHeightCount));
		Assert.Same(CarShadowRender.Instance.GetCamera().targetTexture, b.GetComponent<Renderer>().material.mainTexture);
	}
}
