// Stand-in for the Unity engine's physics: Rigidbody, colliders, raycasts, layers and contact callbacks (plain .NET replacement; not the engine).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
	/// <summary>
	/// On each fixed step, Physics.Step moves the rigidbodies on active objects. It then checks
	/// pairs of live colliders, in which the first collider has a rigidbody, and skips layer pairs
	/// that are set to be ignored. It compares the overlapping pairs with those of the last step
	/// and sends Enter, Stay or Exit messages to the scripts. Raycasts test the live colliders
	/// whose layers are in the mask and keep the nearest hit.
	/// </summary>
	public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

	// A plain integrator (semi-implicit Euler) run on each fixed step; bodies do not push each other.
	public class Rigidbody : Component {
		public float mass = 1f, drag, angularDrag = 0.05f;
		public bool useGravity = true, isKinematic;
		/// <summary>
		/// centerOfMass stays at zero until it is set or ResetCenterOfMass runs, unlike Unity,
		/// which works it out from the attached colliders.
		/// </summary>
		public Vector3 velocity, angularVelocity, centerOfMass;
		Vector3? tensor, movePos;
		Quaternion? moveRot;
		Vector3 acc, dv, wacc, dw;
		const float maxAngularVelocity = 7f;

		public Rigidbody() { Physics.bodies.Add(this); }
		public Vector3 position { get { return transform.position; } set { transform.position = value; } }
		public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
		public Vector3 worldCenterOfMass { get { return position + rotation * centerOfMass; } }
		// Diagonal, in local space; without a set value it grows with the mass.
		public Vector3 inertiaTensor { get { return tensor ?? Vector3.one * mass; } set { tensor = value; } }

		// The volume-weighted centre of the body's solid colliders.
		public void ResetCenterOfMass() {
			Vector3 sum = Vector3.zero;
			float total = 0f;
			foreach (var c in GetComponentsInChildren<Collider>())
				if (!c.isTrigger && c.attachedRigidbody == this) { Bounds b = c.bounds; float v = b.size.x * b.size.y * b.size.z + 1e-6f; sum += b.center * v; total += v; }
			centerOfMass = total > 0f ? Quaternion.Inverse(rotation) * (sum / total - position) : Vector3.zero;
		}

		public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) {
			if (mode == ForceMode.Force || mode == ForceMode.Impulse) force /= mass;
			if (mode == ForceMode.Force || mode == ForceMode.Acceleration) acc += force; else dv += force;
		}
		public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) { AddForce(rotation * force, mode); }
		public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) {
			if (mode == ForceMode.Force || mode == ForceMode.Impulse) {
				Vector3 l = Quaternion.Inverse(rotation) * torque, i = inertiaTensor;
				torque = rotation * new Vector3(Div(l.x, i.x), Div(l.y, i.y), Div(l.z, i.z));
			}
			if (mode == ForceMode.Force || mode == ForceMode.Acceleration) wacc += torque; else dw += torque;
		}
		static float Div(float a, float b) { return b > 0f ? a / b : 0f; }
		public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { AddTorque(rotation * torque, mode); }
		public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) {
			AddForce(force, mode);
			AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
		}
		public Vector3 GetPointVelocity(Vector3 point) { return velocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass); }
		public void MovePosition(Vector3 p) { movePos = p; }
		public void MoveRotation(Quaternion q) { moveRot = q; }
		public bool IsSleeping() { return velocity.sqrMagnitude + angularVelocity.sqrMagnitude < 0.01f; }

		internal void Step(float dt) {
			if (movePos.HasValue) position = movePos.Value;
			if (moveRot.HasValue) rotation = moveRot.Value;
			movePos = null; moveRot = null;
			if (!isKinematic) {
				Vector3 com = worldCenterOfMass;
				velocity = (velocity + (acc + (useGravity ? Physics.gravity : Vector3.zero)) * dt + dv) * Mathf.Clamp01(1f - drag * dt);
				angularVelocity = (angularVelocity + wacc * dt + dw) * Mathf.Clamp01(1f - angularDrag * dt);
				if (angularVelocity.magnitude > maxAngularVelocity) angularVelocity = angularVelocity.normalized * maxAngularVelocity;
				Quaternion q = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * rotation;
				float n = MathF.Sqrt(Quaternion.Dot(q, q));
				rotation = new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
				position = com + velocity * dt - rotation * centerOfMass;
			}
			acc = dv = wacc = dw = Vector3.zero;
		}
	}

	public abstract class Collider : Component {
		public bool enabled = true, isTrigger;
		protected Collider() { Physics.colliders.Add(this); }
		public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
		public abstract Bounds bounds { get; }
		public abstract Vector3 ClosestPoint(Vector3 position);
		// Sets distance, normal and triangleIndex of the nearest entry of the ray into the shape (a ray starting inside misses).
		internal abstract bool Cast(Ray ray, ref RaycastHit hit);

		public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) {
			hitInfo = new RaycastHit { triangleIndex = -1 };
			if (!Cast(ray, ref hitInfo) || hitInfo.distance > maxDistance) return false;
			hitInfo.point = ray.GetPoint(hitInfo.distance);
			hitInfo.collider = this;
			return true;
		}
		internal Bounds WorldBounds(Vector3 lo, Vector3 hi) {
			Matrix4x4 m = transform.localToWorldMatrix;
			var b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
			for (int i = 1; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
			return b;
		}
	}

	public class BoxCollider : Collider {
		public Vector3 center, size = Vector3.one;
		Vector3 lo { get { return center - size * 0.5f; } }
		Vector3 hi { get { return center + size * 0.5f; } }
		public override Bounds bounds { get { return WorldBounds(lo, hi); } }
		public override Vector3 ClosestPoint(Vector3 position) {
			Vector3 l = transform.InverseTransformPoint(position), a = lo, b = hi;
			return transform.TransformPoint(new Vector3(Mathf.Clamp(l.x, a.x, b.x), Mathf.Clamp(l.y, a.y, b.y), Mathf.Clamp(l.z, a.z, b.z)));
		}
		internal override bool Cast(Ray ray, ref RaycastHit hit) {
			Matrix4x4 m = transform.worldToLocalMatrix;
			Vector3 o = m.MultiplyPoint3x4(ray.origin), d = m.MultiplyVector(ray.direction), a = lo, b = hi;
			float[] O = { o.x, o.y, o.z }, D = { d.x, d.y, d.z }, L = { a.x, a.y, a.z }, H = { b.x, b.y, b.z };
			float tin = 0f, tout = float.PositiveInfinity, sign = 0f;
			int axis = -1;
			for (int i = 0; i < 3; i++) {
				if (MathF.Abs(D[i]) < 1e-9f) { if (O[i] < L[i] || O[i] > H[i]) return false; continue; }
				float t1 = (L[i] - O[i]) / D[i], t2 = (H[i] - O[i]) / D[i], s = -1f;
				if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
				if (t1 > tin) { tin = t1; axis = i; sign = s; }
				if (t2 < tout) tout = t2;
				if (tin > tout) return false;
			}
			if (axis < 0) return false;
			hit.distance = tin;
			hit.normal = (transform.rotation * new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f)).normalized;
			return true;
		}
	}

	public class SphereCollider : Collider {
		public Vector3 center;
		public float radius = 0.5f;
		Vector3 C { get { return transform.TransformPoint(center); } }
		float R { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
		public override Bounds bounds { get { return new Bounds(C, Vector3.one * 2f * R); } }
		public override Vector3 ClosestPoint(Vector3 position) {
			Vector3 d = position - C;
			return d.magnitude <= R ? position : C + d.normalized * R;
		}
		internal override bool Cast(Ray ray, ref RaycastHit hit) {
			Vector3 oc = ray.origin - C;
			float b = Vector3.Dot(oc, ray.direction), c = oc.sqrMagnitude - R * R, disc = b * b - c;
			if (c <= 0f || disc < 0f || -b - MathF.Sqrt(disc) < 0f) return false;
			hit.distance = -b - MathF.Sqrt(disc);
			hit.normal = (ray.GetPoint(hit.distance) - C).normalized;
			return true;
		}
	}

	// Works on the mesh's triangles in the collider's local space; like the engine, rays do not hit back faces.
	public class MeshCollider : Collider {
		public Mesh sharedMesh;
		/// <summary>
		/// convex is never read: rays and closest points always use the single triangles, unlike
		/// Unity, which uses the mesh's convex hull when convex is set.
		/// </summary>
		public bool convex;
		public override Bounds bounds {
			get {
				Vector3[] v = sharedMesh == null ? new Vector3[0] : sharedMesh.vertices;
				if (v.Length == 0) return new Bounds(transform.position, Vector3.zero);
				var b = new Bounds(v[0], Vector3.zero);
				foreach (var p in v) b.Encapsulate(p);
				return WorldBounds(b.min, b.max);
			}
		}
		public override Vector3 ClosestPoint(Vector3 position) {
			if (sharedMesh == null) return position;
			Vector3[] v = sharedMesh.vertices;
			int[] t = sharedMesh.triangles;
			Vector3 p = transform.InverseTransformPoint(position), best = p;
			float bestD = float.PositiveInfinity;
			for (int i = 0; i + 2 < t.Length; i += 3) {
				Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
				if ((p - a).magnitude - Mathf.Max((b - a).magnitude, (c - a).magnitude) > MathF.Sqrt(bestD)) continue;
				Vector3 q = OnTriangle(p, a, b, c);
				if ((q - p).sqrMagnitude < bestD) { bestD = (q - p).sqrMagnitude; best = q; }
			}
			return transform.TransformPoint(best);
		}
		static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c) {
			Vector3 n = Vector3.Cross(b - a, c - a), q = p - Vector3.Project(p - a, n);
			if (Vector3.Dot(Vector3.Cross(b - a, q - a), n) >= 0f && Vector3.Dot(Vector3.Cross(c - b, q - b), n) >= 0f && Vector3.Dot(Vector3.Cross(a - c, q - c), n) >= 0f) return q;
			Vector3 best = OnSegment(p, a, b), s2 = OnSegment(p, b, c), s3 = OnSegment(p, c, a);
			if ((s2 - p).sqrMagnitude < (best - p).sqrMagnitude) best = s2;
			return (s3 - p).sqrMagnitude < (best - p).sqrMagnitude ? s3 : best;
		}
		static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b) {
			Vector3 ab = b - a;
			return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-12f));
		}
		internal override bool Cast(Ray ray, ref RaycastHit hit) {
			if (sharedMesh == null) return false;
			Vector3[] v = sharedMesh.vertices;
			int[] t = sharedMesh.triangles;
			Matrix4x4 m = transform.worldToLocalMatrix;
			Vector3 o = m.MultiplyPoint3x4(ray.origin), d = m.MultiplyVector(ray.direction);
			float best = float.PositiveInfinity;
			int found = -1;
			for (int i = 0; i + 2 < t.Length; i += 3) {
				Vector3 a = v[t[i]], e1 = v[t[i + 1]] - a, e2 = v[t[i + 2]] - a;
				if (Vector3.Dot(d, Vector3.Cross(e1, e2)) >= 0f) continue;
				Vector3 pv = Vector3.Cross(d, e2), tv = o - a, qv = Vector3.Cross(tv, e1);
				float inv = 1f / Vector3.Dot(e1, pv), u = Vector3.Dot(tv, pv) * inv, w = Vector3.Dot(d, qv) * inv, dist = Vector3.Dot(e2, qv) * inv;
				if (u < 0f || w < 0f || u + w > 1f || dist <= 0f || dist >= best) continue;
				best = dist; found = i;
			}
			if (found < 0) return false;
			Vector3 w0 = transform.TransformPoint(v[t[found]]), w1 = transform.TransformPoint(v[t[found + 1]]), w2 = transform.TransformPoint(v[t[found + 2]]);
			hit.distance = best;
			hit.normal = Vector3.Cross(w1 - w0, w2 - w0).normalized;
			hit.triangleIndex = found / 3;
			return true;
		}
	}

	public struct RaycastHit {
		public Vector3 point, normal;
		public float distance;
		public int triangleIndex;
		public Collider collider { get; internal set; }
		public Transform transform { get { return collider == null ? null : collider.transform; } }
		public Rigidbody rigidbody { get { return collider == null ? null : collider.attachedRigidbody; } }
	}

	public struct LayerMask {
		/// <summary>
		/// Layer names come from this fixed table, not from the project's settings as in Unity; an
		/// empty name gives -1 without a lookup, and any name not in the table gives -1 from the
		/// lookup.
		/// </summary>
		static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Players", "Ground", "DynamicObjects", "CarCollider", "Ghost" };
		public int value;
		public static implicit operator int(LayerMask mask) { return mask.value; }
		public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }
		public static int NameToLayer(string name) { return string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(names, name); }
	}

	public struct ContactPoint {
		public Vector3 point, normal;
		public Collider thisCollider, otherCollider;
	}

	public class Collision {
		public Collider collider { get; internal set; }
		public ContactPoint[] contacts { get; internal set; }
		public Vector3 relativeVelocity { get; internal set; }
		public Rigidbody rigidbody { get { return collider.attachedRigidbody; } }
		public GameObject gameObject { get { Rigidbody r = rigidbody; return r != null ? r.gameObject : collider.gameObject; } }
	}

	public static class Physics {
		public const int DefaultRaycastLayers = ~4;
		public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
		public static bool queriesHitTriggers = true;
		internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
		internal static readonly List<Collider> colliders = new List<Collider>();
		// Overlapping pairs of the last step (the first holds a rigidbody), true for a trigger pair.
		static Dictionary<(Collider, Collider), bool> touching = new Dictionary<(Collider, Collider), bool>();

		// The layer collision matrix: bit b of ignored[a] set when layers a and b never touch (contacts and triggers; raycasts take a mask).
		static readonly int[] ignored = new int[32];

		static Physics() { Engine.fixedStep += Step; }

		public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) {
			if (ignore) { ignored[layer1] |= 1 << layer2; ignored[layer2] |= 1 << layer1; }
			else { ignored[layer1] &= ~(1 << layer2); ignored[layer2] &= ~(1 << layer1); }
		}
		public static bool GetIgnoreLayerCollision(int layer1, int layer2) { return (ignored[layer1] & (1 << layer2)) != 0; }

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) {
			RaycastHit[] hits = RaycastAll(ray, maxDistance, layerMask);
			hitInfo = hits.Length == 0 ? default(RaycastHit) : hits.OrderBy(h => h.distance).First();
			return hits.Length > 0;
		}
		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) {
			var hits = new List<RaycastHit>();
			foreach (var c in colliders.ToList())
				if (Live(c) && (layerMask & (1 << c.gameObject.layer)) != 0 && (queriesHitTriggers || !c.isTrigger) && c.Raycast(ray, out RaycastHit h, maxDistance)) hits.Add(h);
			return hits.ToArray();
		}

		static bool Live(Collider c) { return !c.destroyed && c.enabled && c.gameObject.activeInHierarchy; }

		static void Step() {
			bodies.RemoveAll(b => b.destroyed);
			colliders.RemoveAll(c => c.destroyed);
			foreach (var b in bodies.ToList()) if (b.gameObject.activeInHierarchy) b.Step(Time.fixedDeltaTime);
			var live = colliders.Where(Live).ToList();
			var now = new Dictionary<(Collider, Collider), bool>();
			foreach (var a in live) {
				Rigidbody ra = a.attachedRigidbody;
				if (ra == null) continue;
				foreach (var b in live) {
					Rigidbody rb = b.attachedRigidbody;
					if (b == a || rb == ra || (rb != null && b.GetInstanceID() < a.GetInstanceID()) || GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer)) continue;
					bool trigger = a.isTrigger || b.isTrigger;
					if ((trigger || !ra.isKinematic || (rb != null && !rb.isKinematic)) && Overlap(a, b)) now[(a, b)] = trigger;
				}
			}
			foreach (var p in now) Send(p.Key.Item1, p.Key.Item2, p.Value, touching.ContainsKey(p.Key) ? "Stay" : "Enter");
			foreach (var p in touching) if (!now.ContainsKey(p.Key) && Live(p.Key.Item1) && Live(p.Key.Item2)) Send(p.Key.Item1, p.Key.Item2, p.Value, "Exit");
			touching = now;
		}

		// World boxes first, then whether the point of b nearest a's centre lies in a.
		static bool Overlap(Collider a, Collider b) {
			Bounds x = a.bounds, y = b.bounds;
			Vector3 d = x.center - y.center, e = x.extents + y.extents;
			if (Mathf.Abs(d.x) > e.x || Mathf.Abs(d.y) > e.y || Mathf.Abs(d.z) > e.z) return false;
			Vector3 q = b.ClosestPoint(x.center);
			return (a.ClosestPoint(q) - q).sqrMagnitude < 1e-6f;
		}

		static void Send(Collider a, Collider b, bool trigger, string phase) {
			if (trigger) { Tell(a, "OnTrigger" + phase, b); Tell(b, "OnTrigger" + phase, a); return; }
			// The contact is a single point, the spot on b nearest the centre of a's bounds,
			// whereas Unity reports the contact points found by its solver.
			Vector3 ca = a.bounds.center, q = b.ClosestPoint(ca), n = (ca - q).normalized;
			if (n == Vector3.zero) n = Vector3.up;
			Vector3 rel = PointVelocity(b, q) - PointVelocity(a, q);
			Tell(a, "OnCollision" + phase, new Collision { collider = b, relativeVelocity = rel, contacts = new[] { new ContactPoint { point = q, normal = n, thisCollider = a, otherCollider = b } } });
			Tell(b, "OnCollision" + phase, new Collision { collider = a, relativeVelocity = -rel, contacts = new[] { new ContactPoint { point = q, normal = -n, thisCollider = b, otherCollider = a } } });
		}
		static Vector3 PointVelocity(Collider c, Vector3 p) { Rigidbody r = c.attachedRigidbody; return r == null ? Vector3.zero : r.GetPointVelocity(p); }

		// To the collider's object and, when elsewhere, its rigidbody's object.
		static void Tell(Collider c, string message, object arg) {
			Tell(c.gameObject, message, arg);
			Rigidbody r = c.attachedRigidbody;
			if (r != null && r.gameObject != c.gameObject) Tell(r.gameObject, message, arg);
		}
		static void Tell(GameObject go, string message, object arg) {
			if (go.activeInHierarchy) foreach (var m in go.GetComponents<MonoBehaviour>()) if (!m.destroyed) m.CallMethod(message, arg);
		}
	}
}
