/*
 * Builds a flat shadow mesh for the shadow-casting meshes under this object by projecting their
 * silhouette along the light's forward direction onto the surfaces below. The public entry point
 * is FindSilhouetteEdges, which runs the whole chain in order: Extrude, DetectShapes,
 * CreateOutline, ConvertToPlane, RaycastToWorld, then CreateShadowMesh. Each stage reads lists the
 * stage before it filled, so calling a later stage alone reuses leftover state. Silhouette loops
 * are merged as 2D polygons with Clipper, dropped onto colliders in hitMask by raycasts, and
 * triangulated with Triangle.NET into a new child mesh that uses volumeMaterial.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using ClipperLib;
using Clipper = ClipperLib.Clipper;
using TriangleNet.Geometry;

public class ShadowVolumeGenerator : MonoBehaviour {
	public Transform lightSource;
	public Material volumeMaterial;
	public LayerMask hitMask;

	TriangleNet.Mesh triangleMesh;
	Mesh casterMesh;

	/// <summary>
	/// Unique edges of the merged caster mesh, each tagged with the triangle or triangles that use
	/// it.
	/// </summary>
	List<MeshEdge> edges = new List<MeshEdge>();
	List<MeshEdge> silhouetteEdges = new List<MeshEdge>();
	/// <summary>
	/// Silhouette edges projected onto the plane through this object; DetectShapes removes them as
	/// it chains them into loops.
	/// </summary>
	List<MeshEdge> shadowEdges = new List<MeshEdge>();

	List<Vector3> vertices = new List<Vector3>();
	List<int> indices = new List<int>();

	/// <summary>
	/// Merged outline paths in plane coordinates scaled by 10000 to Clipper integers; holes come
	/// out as separate paths.
	/// </summary>
	List<List<IntPoint>> outline = new List<List<IntPoint>>();

	List<List<Vector3>> pointsOnPlane = new List<List<Vector3>>();
	List<List<Vector3>> raycastedPoints = new List<List<Vector3>>();
	float timer = 0;

	List<List<MeshEdge>> shapes = new List<List<MeshEdge>>();
	List<MeshEdge> debugLines = new List<MeshEdge>();

	void Start () {
	}

	void Update () {
	}

	/// <summary>
	/// Skips an edge already in the list by a linear scan with Compare, so the first triangle to
	/// add an edge keeps it as triA, and building the list costs time quadratic in the edge count.
	/// </summary>
	public void AddEdge (MeshEdge e)
	{
		bool unique = true;
		for (int j = 0; j < edges.Count; j++) {
			if (edges [j].Compare (e.A, e.B)) {
				unique = false;
				break;
			}
		}
		if (unique) {
			edges.Add (e);
		}
	}

	public Mesh GetMesh() {
		// Renderers whose shadowCastingMode is anything other than On are left out of the merged
		// mesh.
		MeshRenderer[] meshr = GetComponentsInChildren<MeshRenderer> ();
		List<Vector3> vertList = new List<Vector3> ();
		List<int> indexList = new List<int> ();
		int lastIndex = 0;
		for (int j = 0; j < meshr.GetLength (0); j++) {
			if (meshr [j].shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.On) {
				Vector3[] meshVert = meshr [j].GetComponent<MeshFilter> ().sharedMesh.vertices;
				int[] meshIndices = meshr [j].GetComponent<MeshFilter> ().sharedMesh.triangles;
				Matrix4x4 localToWorldMatrix = meshr [j].localToWorldMatrix;
				for (int vert = 0; vert < meshVert.GetLength (0); vert++) {
					vertList.Add (localToWorldMatrix.MultiplyPoint (meshVert [vert]));
				}
				for (int i = 0; i < meshIndices.GetLength (0); i++) {
					// Offsets each index by the vertices already added, e.g. a second mesh's index
					// 0 becomes 24 when the first mesh had 24 vertices.
					indexList.Add (meshIndices [i] + lastIndex);
				}
				lastIndex += meshVert.GetLength (0);
			}
		}

		Mesh ret = new Mesh ();
		// 32-bit indices let the merged mesh exceed 65535 vertices.
		ret.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
		ret.SetVertices (vertList);
		ret.SetTriangles (indexList, 0);
		return ret;
	}

	public void FindSilhouetteEdges() {
		if (lightSource == null) {
			lightSource = FindObjectOfType<Light> ().transform;
		}
		Debug.Log ("find silhouette");
		edges.Clear ();
		silhouetteEdges.Clear ();
		casterMesh = GetMesh();

		Vector3[] vertices = casterMesh.vertices;
		int[] indices = casterMesh.triangles;

		// triA stores the offset of the triangle's first index, so triA + 1 and triA + 2 address
		// its other two corners below.
		for (int i = 0; i < indices.GetLength (0); i+=3) {
			MeshEdge edge = new MeshEdge (vertices [indices [i]], vertices[indices[i+1]]);
			edge.triA = i;
			AddEdge (edge);
			edge = new MeshEdge (vertices [indices [i + 1]], vertices [indices [i + 2]]);
			edge.triA = i;
			AddEdge (edge);
			edge = new MeshEdge (vertices [indices [i + 2]], vertices[indices[i]]);
			edge.triA = i;
			AddEdge (edge);
		}
		Debug.Log ("total edges: " + edges.Count);
		for (int i = 0; i < edges.Count; i++) {
			// Takes the first other triangle that shares this edge as triB; an edge shared by more
			// than two triangles gets only that first one.
			for (int j = 0; j < indices.GetLength (0); j+=3) {
				if (edges [i].Compare (vertices [indices [j]], vertices [indices [j + 1]]) && edges[i].triA != j) {
					edges [i].triB = j;
					break;
				} else if (edges [i].Compare (vertices [indices [j + 1]], vertices [indices [j + 2]]) && edges[i].triA != j) {
					edges [i].triB = j;
					break;
				} else if (edges [i].Compare (vertices [indices [j + 2]], vertices [indices [j]]) && edges[i].triA != j) {
					edges [i].triB = j;
					break;
				}
			}
			// Mathf.Sign returns 1 for zero or above and -1 below, so two faces sum to -2, 0 or 2
			// and a lone face gives -1 or 1. For example, dots of 0.5 and -0.3 give 1 + -1 = 0.
			int sign = 0;
			int tria = edges [i].triA;
			Vector3 firstSide = vertices [indices [tria + 1]] - vertices [indices [tria]];
			Vector3 secondSide = vertices [indices [tria + 2]] - vertices [indices [tria]];
			Vector3 normal = Vector3.Cross(firstSide, secondSide).normalized;
			sign += (int)Mathf.Sign(Vector3.Dot(lightSource.forward, normal));
			if (edges [i].triB >= 0) {
				tria = edges [i].triB;
				firstSide = vertices [indices [tria + 1]] - vertices [indices [tria]];
				secondSide = vertices [indices [tria + 2]] - vertices [indices [tria]];
				normal = Vector3.Cross(firstSide, secondSide).normalized;
				sign += (int)Mathf.Sign(Vector3.Dot(lightSource.forward, normal));
			}
			// Keeps edges whose two faces point opposite ways relative to the light, and edges
			// with a single face whose dot is negative.
			if (Mathf.Abs (sign) == 0 || sign == -1) {
				silhouetteEdges.Add (edges [i]);
			}
		}

		Extrude ();
		DetectShapes ();
	}

	public void Extrude() {
		shadowEdges.Clear ();
		Plane plane;
		float dist1 = 0;
		float dist2 = 0;
		for (int s = 0; s < silhouetteEdges.Count; s++) {
			// The plane faces back toward the light and passes through this object, so every
			// projected loop lies in one plane.
			plane = new Plane(-lightSource.forward, transform.position);
			dist1 = 0;
			dist2 = 0;
			// Starting 10 units back toward the light lets points just past the plane still hit
			// it; an edge with either end more than 10 units beyond the plane fails the raycast
			// and is dropped.
			Vector3 normalHitA = silhouetteEdges [s].A - lightSource.forward * 10;
			Vector3 normalHitB = silhouetteEdges [s].B - lightSource.forward * 10;
			if (plane.Raycast (new Ray (normalHitA, lightSource.forward), out dist1)
				&& plane.Raycast (new Ray (normalHitB, lightSource.forward), out dist2)) {
				shadowEdges.Add (new MeshEdge ( normalHitA + lightSource.forward * dist1, normalHitB + lightSource.forward * dist2));
			}
		}
	}

	public void DetectShapes() {
		shapes.Clear ();
		// FindShape always removes at least one edge, so this loop ends; edges in loops of two or
		// fewer edges are consumed but not kept.
		while (shadowEdges.Count > 0) {
			List<MeshEdge> shape = FindShape ();
			if (shape.Count > 2) {
				shapes.Add (shape);
			}
		}
		CreateOutline (shapes);
	}

	public void CreateOutline( List<List<MeshEdge>> shapes ) {
		Matrix4x4 mtx = new Matrix4x4 ();
		// Places the plane's local frame at this object with local z along -lightSource.forward,
		// so the inverse maps projected points to x and y in the plane.
		mtx.SetTRS (transform.position, Quaternion.LookRotation (-lightSource.forward), Vector3.one);
		Vector3 p1, p2;
		// Clipper works on integers: a plane x of 1.23456 becomes 12345 after scaling and
		// truncation.
		float multiplier = 10000;
		List<List<IntPoint>> shapesInt = new List<List<IntPoint>>();
		for ( int j = 0; j < shapes.Count; j++ ) {
			List<List<IntPoint>> shape = new List<List<IntPoint>>();
			shape.Add ( new List<IntPoint>() );
			// Builds the path from the first edge's A and B, then each next edge's B, which relies
			// on FindShape having oriented each edge to start where the previous one ends.
			p1 = mtx.inverse.MultiplyPoint( shapes [j] [0].A );
			p2 = mtx.inverse.MultiplyPoint( shapes [j] [0].B );
			shape[0].Add ( new IntPoint( (long)(p1.x*multiplier), (long)(p1.y*multiplier) ) );
			shape[0].Add ( new IntPoint( (long)(p2.x*multiplier), (long)(p2.y*multiplier) ) );
			for ( int i = 1; i < shapes[j].Count; i++ ) {
				p2 = mtx.inverse.MultiplyPoint( shapes [j] [i].B );
				shape[0].Add ( new IntPoint( (long)(p2.x*multiplier), (long)(p2.y*multiplier) ) );
			}
			List<List<IntPoint>> unionVertices = new List<List<IntPoint>>();
			Clipper clip = new Clipper ();
			clip.AddPaths ( shape, PolyType.ptSubject, true );
			clip.AddPaths ( shape, PolyType.ptClip, true );
			// Intersecting a path with itself under non-zero filling turns a self-crossing loop
			// into simple polygons; only the first resulting path is kept.
			clip.Execute ( ClipType.ctIntersection, unionVertices, PolyFillType.pftNonZero, PolyFillType.pftNonZero );
			shapesInt.Add (unionVertices [0]);
		}

		outline.Clear ();

		List<List<IntPoint>> unionedClip = new List<List<IntPoint>> ();
		outline.Add( shapesInt[0] );
		for (int s = 1; s < shapesInt.Count; s++) {
			List<List<IntPoint>> clipPath = new List<List<IntPoint>> ();
			clipPath.Add (shapesInt [s]);
			List<List<IntPoint>> unionVertices = new List<List<IntPoint>>();
			Clipper clip = new Clipper ();
			clip.AddPaths ( outline, PolyType.ptSubject, true );
			clip.AddPaths ( clipPath, PolyType.ptClip, true );
			clip.Execute ( ClipType.ctUnion, unionVertices, PolyFillType.pftEvenOdd, PolyFillType.pftEvenOdd );
			// Unions each loop into the running outline with even-odd filling, so the result can
			// hold outer paths and separate hole paths.
			outline = unionVertices;
		}
		ConvertToPlane ();
		RaycastToWorld ();
	}

	public void ConvertToPlane() {
		Matrix4x4 mtx = new Matrix4x4 ();
		mtx.SetTRS (transform.position, Quaternion.LookRotation (-lightSource.forward), Vector3.one);
		pointsOnPlane.Clear ();
		Vector3 p;
		float multiplier = 10000;
		for (int i = 0; i < outline.Count; i++) {
			pointsOnPlane.Add(new List<Vector3>());
			for ( int j = 0; j < outline[i].Count; j++ ) {
				// Undoes the scaling, e.g. X 12345 becomes 1.2345, and puts the point back in
				// world space on the plane.
				p = new Vector3 (outline [i] [j].X / multiplier, outline [i] [j].Y / multiplier, 0);
				p = mtx.MultiplyPoint (p);
				pointsOnPlane [i].Add (p);
			}
		}
	}

	public void RaycastToWorld() {
		// Child colliders are turned off so the downward rays pass through the caster itself;
		// SetColliders(true) at the end turns every child collider on, including any that were off
		// before.
		SetColliders (false);
		raycastedPoints.Clear ();
		float colliderAdd = 0.3f;
		Ray ray = new Ray ();
		ray.direction = lightSource.forward;
		RaycastHit hit;
		float lift = 0.5f;
		List<List<Vector3>> hitOrigins = new List<List<Vector3>> ();
		for (int s = 0; s < pointsOnPlane.Count; s++) {
			raycastedPoints.Add (new List<Vector3> ());
			hitOrigins.Add (new List<Vector3> ());
			for (int i = 0; i < pointsOnPlane [s].Count; i++) {
				// Rays start 100 units back toward the light and reach 1000 units, hitting only
				// layers in hitMask.
				ray.origin = pointsOnPlane [s] [i] - lightSource.forward * 100;
				if (Physics.Raycast (ray, out hit, 1000, hitMask)) {
					hitOrigins [s].Add (ray.origin);
					// Hits are lifted 0.5 along the surface normal to keep the shadow mesh off the
					// receiving surface. A point whose ray hits nothing is left out of both lists,
					// so the triangulation points and the mesh vertices stay in step.
					raycastedPoints [s].Add (hit.point + hit.normal * lift);
				}
			}
		}
		Matrix4x4 mtx = new Matrix4x4 ();
		mtx.SetTRS (transform.position, Quaternion.LookRotation (-lightSource.forward), Vector3.one);
		List<List<Vector2>> planePaths = new List<List<Vector2>> ();
		for (int s = 0; s < hitOrigins.Count; s++) {
			planePaths.Add (new List<Vector2> ());
			for (int i = 0; i < hitOrigins [s].Count; i++) {
				// The cast to Vector2 drops local z, leaving the same in-plane x and y as the
				// outline point.
				planePaths [s].Add ((Vector2)mtx.inverse.MultiplyPoint (hitOrigins [s] [i]));
			}
		}

		// A temporary collider of the merged caster lets the hole test ask whether a region faces
		// the caster. It sits on its own object at the origin, as the merged mesh is already in
		// world space, and is destroyed before the object's colliders are turned back on.
		MeshCollider col = new GameObject ().AddComponent<MeshCollider> ();
		col.sharedMesh = casterMesh;

		debugLines.Clear ();
		InputGeometry inputG = new InputGeometry (100);
		int previousVertices = 0;
		// Paths share one index space: with a first path of 5 points, segments close 0-1 through
		// 4-0 and the next path starts at index 5.
		for (int s = 0; s < planePaths.Count; s++) {
			for (int i = 0; i < planePaths [s].Count; i++) {
				inputG.AddPoint (planePaths [s] [i].x, planePaths [s] [i].y);
			}
			for ( int i = 0; i < planePaths[s].Count; i++ ) {
				if (i + 1 < planePaths[s].Count) {
					inputG.AddSegment (previousVertices + i, previousVertices + i + 1);
				} else {
					inputG.AddSegment (previousVertices + i, previousVertices + 0);
				}
			}


			previousVertices += planePaths[s].Count;
			// Paths after the first with at least three points are tested as possible holes; the
			// first path is taken as the outer boundary.
			if (s > 0 && planePaths [s].Count > 2) {
				TriangleNet.Mesh tmpMesh = CreateTriangleMesh (planePaths [s]);
				ICollection<TriangleNet.Data.Triangle> triangles = tmpMesh.Triangles; 
				IEnumerator<TriangleNet.Data.Triangle> triEnum = triangles.GetEnumerator ();
				triEnum.MoveNext ();
				TriangleNet.Data.Triangle firstTri = triEnum.Current;
				// The centroid of the path's first triangle becomes the seed point passed to
				// AddHole.
				Vector2 centroid = planePaths [s] [firstTri.P0] + planePaths[s] [firstTri.P1] + planePaths[s] [firstTri.P2];
				centroid /= 3;
				AABB pathBounds = new AABB ();
				pathBounds.Calculate (planePaths [s]);
				AABB outerBounds = new AABB ();
				outerBounds.Calculate (planePaths [0]);
				if (pathBounds.FitsInside (outerBounds)) {
					foreach (TriangleNet.Data.Triangle tri in triangles) {
						// Indexes raycastedPoints[s] with the triangle's vertex ids, which relies
						// on Triangle.NET numbering vertices in the order they were added.
						Vector3 raycastPoint = (raycastedPoints[s][tri.P0] + raycastedPoints[s][tri.P1] + raycastedPoints[s][tri.P2])/3;
						RaycastHit colHit;
						// Casts from the lifted surface point back toward the light; if any
						// triangle's ray misses the caster, the region is not shadowed and the
						// whole path becomes a hole.
						if ( !col.Raycast ( new Ray( raycastPoint, -lightSource.forward ), out colHit, 10000 ) ) {
							inputG.AddHole (centroid.x, centroid.y);
							break;
						}
					}
				}
			}
		}
		DestroyImmediate (col.gameObject);
		triangleMesh = new TriangleNet.Mesh ();
		// Triangulates all paths together, with their segments as constraints and the marked holes
		// removed.
		triangleMesh.Triangulate (inputG);
		CreateShadowMesh ();
		SetColliders (true);
	}

	public void SetColliders( bool enable ) {
		Collider[] cols = GetComponentsInChildren<Collider> ();
		foreach (Collider childCollider in cols) {
			childCollider.enabled = enable;
		}
	}

	public TriangleNet.Mesh CreateTriangleMesh(List<Vector2> points) {
		InputGeometry ig = new InputGeometry (100);

		for (int i = 0; i < points.Count; i++) {
			ig.AddPoint (points [i].x, points [i].y);
		}
		for ( int i = 0; i < points.Count; i++ ) {
			if (i + 1 < points.Count) {
				ig.AddSegment (i, i + 1);
			} else {
				ig.AddSegment (i, 0);
			}
		}

		TriangleNet.Mesh ret = new TriangleNet.Mesh ();

		ret.Triangulate (ig);

		return ret;
	}


	/// <summary>
	/// Each call adds a new child named ShadowMesh; existing ones stay in place.
	/// </summary>
	public void CreateShadowMesh () {
		GameObject go = new GameObject ();
		go.name = "ShadowMesh";
		go.transform.parent = transform;
		go.transform.localPosition = Vector3.zero;
		MeshFilter meshf = go.AddComponent<MeshFilter> ();
		MeshRenderer meshr = go.AddComponent<MeshRenderer> ();
		meshr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		meshr.receiveShadows = false;
		meshr.sharedMaterial = volumeMaterial;

		Mesh mesh = new Mesh ();
		// Converts the world-space hit points into the new child's local space, so the mesh lines
		// up with the surfaces under this object's transform.
		Matrix4x4 world2local = meshr.worldToLocalMatrix;
		List<Vector3> verts = new List<Vector3> ();
		for (int s = 0; s < raycastedPoints.Count; s++) {
			for (int i = 0; i < raycastedPoints [s].Count; i++) {
				verts.Add (world2local.MultiplyPoint (raycastedPoints[s] [i]));
			}
		}
		mesh.SetVertices (verts);
		ICollection<TriangleNet.Data.Triangle> tris = triangleMesh.Triangles; 
		List<int> vertInds = new List<int> ();
		// Triangle vertex ids index the flattened raycastedPoints, which were added path by path
		// in the same order as the triangulation input.
		foreach (TriangleNet.Data.Triangle tri in tris) {
			vertInds.Add (tri.P0);
			vertInds.Add (tri.P1);
			vertInds.Add (tri.P2);
		}
		mesh.SetTriangles (vertInds, 0);
		meshf.mesh = mesh;
	}

	/// <summary>
	/// Flips the endpoints of a, b or both in place so a.B meets b.A, with a distance tolerance of
	/// 0.01 (squared 0.0001). For example, a = (P,Q) and b = (R,P) match at the second test, giving
	/// a = (Q,P) and b = (P,R).
	/// </summary>
	public void SetEdgeConnection(MeshEdge a, MeshEdge b) {
		if (Vector3.SqrMagnitude (a.A - b.A) < 0.0001f) {
			Vector3 tmp = a.B;
			a.B = a.A;
			a.A = tmp;
		}
		if (Vector3.SqrMagnitude (a.A - b.B) < 0.0001f) {
			Vector3 tmp = a.B;
			a.B = a.A;
			a.A = tmp;
			tmp = b.B;
			b.B = b.A;
			b.A = tmp;
		}
		if (Vector3.SqrMagnitude (a.B - b.B) < 0.0001f) {
			Vector3 tmp = b.B;
			b.B = b.A;
			b.A = tmp;
		}
	}

	public List<MeshEdge> FindShape() {
		List<MeshEdge> newShape = new List<MeshEdge> ();
		// Starts each loop from the first remaining edge and walks forward, orienting each found
		// edge to follow the previous one.
		MeshEdge check = shadowEdges [0];
		newShape.Add (check);
		shadowEdges.RemoveAt (0);
		MeshEdge nx = null;
		do {
			nx = FindNext (check);
			if (nx != null) {
				SetEdgeConnection (check, nx);
					newShape.Add (nx);
					shadowEdges.Remove (nx);
					check = nx;
			}
		} while (shadowEdges.Count > 0 && nx != null);
		// If the forward walk stopped before meeting the start, walks backward from the first
		// edge, prepending edges oriented to end where it starts.
		if (newShape.Count > 2 && !newShape [0].IsConnected (newShape [newShape.Count - 1])) {
			nx = null;
			check = newShape [0];
			do {
				nx = FindNext (check);
				if (nx != null) {
					SetEdgeConnection (nx, check);
					newShape.Insert (0, nx);
					shadowEdges.Remove (nx);
					check = nx;
				}
			} while (shadowEdges.Count > 0 && nx != null);
			// Closes the loop with a new edge from the first start point to the last end point.
			MeshEdge ee = new MeshEdge (newShape [0].A, newShape [newShape.Count - 1].B);
			newShape.Add (ee);
			Debug.Log ("shape was not closed, fixed");
		}
		Debug.Log ("shape detect ended, edge count: " + newShape.Count);
		return newShape;
	}

	public MeshEdge FindNext( MeshEdge check ) {
		// Returns the first connected edge in list order, or null when none is left, so the order
		// of shadowEdges decides which branch a walk follows.
		for (int i = 0; i < shadowEdges.Count; i++) {
			if (check.IsConnected (shadowEdges [i])) {
				return shadowEdges [i];
			}
		}
		return null;
	}

	public void OnDrawGizmos() {
		// Draws debugLines in red in the Scene view; RaycastToWorld clears that list on each run.
		Gizmos.color = Color.red;
		for (int i = 0; i < debugLines.Count; i++) {
			Gizmos.DrawLine (debugLines [i].A, debugLines [i].B);
		}
	}

}
