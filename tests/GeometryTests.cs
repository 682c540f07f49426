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

	[Fact]
	public void ShadowBakeOfABoxAboveGroundGivesItsFootprint() {
		new GameObject("sun").AddComponent<Light>().transform.rotation = Quaternion.Euler(90, 0, 0);
		var ground = new GameObject("ground");
		ground.AddComponent<BoxCollider>().size = new Vector3(20, 1, 20);
		ground.transform.position = new Vector3(0, -0.5f, 0);
		var caster = new GameObject("caster");
		var generator = caster.AddComponent<ShadowVolumeGenerator>();
		generator.hitMask = ~0;
		var box = new GameObject("box");
		box.transform.parent = caster.transform;
		box.transform.position = new Vector3(3, 2, 1);
		box.transform.localScale = new Vector3(2, 1, 1);
		box.AddComponent<MeshFilter>().sharedMesh = Cube();
		box.AddComponent<MeshRenderer>();
		var boxCollider = box.AddComponent<BoxCollider>();

		generator.FindSilhouetteEdges();

		Transform shadow = caster.transform.Find("ShadowMesh");
		Mesh mesh = shadow.GetComponent<MeshFilter>().sharedMesh;
		Vector3[] world = mesh.vertices.Select(shadow.TransformPoint).ToArray();
		var corners = new[] { new Vector3(2, 0.5f, 0.5f), new Vector3(4, 0.5f, 0.5f), new Vector3(4, 0.5f, 1.5f), new Vector3(2, 0.5f, 1.5f) };
		Assert.Equal(4, world.Length);
		Assert.All(corners, c => Assert.Contains(world, w => (w - c).sqrMagnitude < 1e-4f));
		int[] tris = mesh.triangles;
		double area = 0;
		for (int i = 0; i < tris.Length; i += 3) area += Vector3.Cross(world[tris[i + 1]] - world[tris[i]], world[tris[i + 2]] - world[tris[i]]).y / 2;
		// The footprint's 2 square units, every triangle facing up toward the light.
		Assert.Equal(2, area, 3);
		Assert.True(boxCollider.enabled);
		Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, shadow.GetComponent<MeshRenderer>().shadowCastingMode);
	}

	[Fact]
	public void ShadowBakeOfAFrameLeavesItsGapOut() {
		new GameObject("sun").AddComponent<Light>().transform.rotation = Quaternion.Euler(90, 0, 0);
		var ground = new GameObject("ground");
		ground.AddComponent<BoxCollider>().size = new Vector3(20, 1, 20);
		ground.transform.position = new Vector3(0, -0.5f, 0);
		var caster = new GameObject("caster");
		caster.transform.position = new Vector3(1, 0, 0);
		var generator = caster.AddComponent<ShadowVolumeGenerator>();
		generator.hitMask = ~0;
		// Four bars around the square x 1..2, z 1..2, their ends overlapping.
		foreach (var (c, s) in new[] { (new Vector3(1.5f, 2, 0.5f), new Vector3(3.4f, 1, 1)), (new Vector3(1.5f, 2, 2.5f), new Vector3(3.4f, 1, 1)), (new Vector3(0.5f, 2, 1.5f), new Vector3(1, 1, 3.4f)), (new Vector3(2.5f, 2, 1.5f), new Vector3(1, 1, 3.4f)) }) {
			var bar = new GameObject("bar");
			bar.transform.parent = caster.transform;
			bar.transform.position = c;
			bar.transform.localScale = s;
			bar.AddComponent<MeshFilter>().sharedMesh = Cube();
			bar.AddComponent<MeshRenderer>();
		}

		generator.FindSilhouetteEdges();

		Transform shadow = caster.transform.Find("ShadowMesh");
		Mesh mesh = shadow.GetComponent<MeshFilter>().sharedMesh;
		Vector3[] world = mesh.vertices.Select(shadow.TransformPoint).ToArray();
		int[] tris = mesh.triangles;
		double area = 0;
		for (int i = 0; i < tris.Length; i += 3) {
			Vector3 centre = (world[tris[i]] + world[tris[i + 1]] + world[tris[i + 2]]) / 3;
			Assert.False(centre.x > 1 && centre.x < 2 && centre.z > 1 && centre.z < 2, "triangle in the gap at " + centre);
			area += Vector3.Cross(world[tris[i + 1]] - world[tris[i]], world[tris[i + 2]] - world[tris[i]]).y / 2;
		}
		Assert.Equal(3 * 3 - 1 + 8 * 0.2, area, 2);
	}
}
