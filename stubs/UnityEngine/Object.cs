// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour, Transform, MonoBehaviour (plain .NET replacement; not the engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
	/// <summary>
	/// Each live GameObject sits in Engine.objects with its component list, which starts with its
	/// Transform. Instantiate rebuilds a whole tree, records each original against its copy, then
	/// copies fields so that references inside the tree point at the copies. Activation changes go
	/// through RefreshActive, which sets the new state over the whole subtree before any script is
	/// told. Destruction marks objects as destroyed, so that == and the bool conversion treat them
	/// as null.
	/// </summary>
	public class Object {
		internal bool destroyed;
		internal bool dontDestroy;
		static int nextId;
		readonly int id = ++nextId;
		string objName = "";

		public virtual string name { get { return objName; } set { objName = value; } }
		public int GetInstanceID() { return id; }
		public override string ToString() { return name + " (" + GetType().Name + ")"; }
		public override bool Equals(object o) { return o is Object other ? this == other : o == null && destroyed; }
		public override int GetHashCode() { return id; }

		public static bool operator ==(Object a, Object b) {
			bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
			if (aNull || bNull) return aNull && bNull;
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return o != null; }

		public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, false, null, null); }
		public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Clone(original, parent, worldPositionStays, null, null); }
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Clone(original, null, false, position, rotation); }
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Clone(original, parent, true, position, rotation); }
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Clone(original, null, false, position, rotation); }

		static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot) {
			if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject source = original is GameObject g ? g : (original as Component)?.gameObject;
			if (source == null) {
				var copy = (Object)original.MemberwiseCloneObject();
				copy.name = original.name + "(Clone)";
				return copy;
			}
			var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			GameObject clone = CloneTree(source, map);
			clone.name = source.name + "(Clone)";
			foreach (var pair in map.ToList())
				if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
			clone.transform.SetParent(parent, worldStays);
			if (pos.HasValue) { clone.transform.position = pos.Value; clone.transform.rotation = rot.Value; }
			clone.activeSelfFlag = source.activeSelfFlag;
			GameObject.RefreshActive(clone.transform);
			return original is GameObject ? clone : (Object)map[original];
		}

		object MemberwiseCloneObject() { return MemberwiseClone(); }

		static GameObject CloneTree(GameObject source, Dictionary<object, object> map) {
			var go = new GameObject(source.name, false);
			go.activeSelfFlag = false;
			go.tag = source.tag;
			go.layer = source.layer;
			map[source] = go;
			Transform st = source.transform;
			if (st.GetType() != typeof(Transform)) go.ReplaceTransform((Transform)Activator.CreateInstance(st.GetType(), true));
			Transform t = go.transform;
			map[st] = t;
			CopyFields(st, t, map, typeof(Transform));
			t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
			foreach (var c in source.components) {
				if (c is Transform) continue;
				var nc = (Component)Activator.CreateInstance(c.GetType(), true);
				if (c is Behaviour b) ((Behaviour)nc).enabledFlag = b.enabledFlag;
				go.Attach(nc);
				map[c] = nc;
			}
			foreach (Transform child in st.children) {
				GameObject cc = CloneTree(child.gameObject, map);
				cc.activeSelfFlag = child.gameObject.activeSelfFlag;
				cc.transform.parentT = t;
				t.children.Add(cc.transform);
			}
			return go;
		}

		// The engine's own types keep all their state; a script's copy gets only the fields the engine serializes, the rest as its constructor leaves them.
		static void CopyFields(object from, object to, Dictionary<object, object> map, Type stopAt = null) {
			for (Type type = from.GetType(); type != null && type != stopAt && type != typeof(Component) && type != typeof(object); type = type.BaseType)
				foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!f.IsInitOnly && (type.Assembly == typeof(Object).Assembly || Serialized(f))) f.SetValue(to, CopyValue(f.GetValue(from), map));
		}

		static bool Serialized(FieldInfo f) {
			return (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsNotSerialized && Serializable(f.FieldType);
		}
		static bool Serializable(Type t) {
			if (t.IsArray) return Serializable(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
			return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.Assembly == typeof(Object).Assembly
				|| t.IsDefined(typeof(SerializableAttribute), false);
		}

		static object CopyValue(object value, Dictionary<object, object> map) {
			if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
			if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
			// A listener on an object of the copied tree calls the copy's object.
			if (value is Delegate d) return Delegate.Combine(d.GetInvocationList().Select(c =>
				c.Target is Object t && map.TryGetValue(t, out var target) ? Delegate.CreateDelegate(c.GetType(), target, c.Method) : c).ToArray());
			Type type = value.GetType();
			if (value is Array arr) {
				var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
				for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map), i);
				return copy;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
				var list = (IList)Activator.CreateInstance(type);
				foreach (var item in (IList)value) list.Add(CopyValue(item, map));
				return list;
			}
			if (type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false)) {
				object copy = type.IsValueType ? value : Activator.CreateInstance(type, true);
				CopyFields(value, copy, map);
				return copy;
			}
			return value;
		}

		public static void Destroy(Object o) { Destroy(o, 0); }
		public static void Destroy(Object o, float delay) {
			if ((object)o == null) return;
			Engine.destroyQueue.Add((o, Time.time + delay));
		}
		public static void DestroyImmediate(Object o) { DestroyNow(o); }
		internal static void DestroyNow(Object o) {
			if ((object)o == null || o.destroyed) return;
			if (o is GameObject go) go.DestroyTree();
			else if (o is Component c) c.gameObject.RemoveComponent(c);
			else o.destroyed = true;
		}
		public static void DontDestroyOnLoad(Object o) {
			GameObject go = o is Component c ? c.gameObject : o as GameObject;
			if (go != null) go.transform.root.gameObject.dontDestroy = true;
		}

		public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
		public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
		public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }
		public static Object[] FindObjectsOfType(Type type) {
			var found = new List<Object>();
			foreach (var go in Engine.objects.ToList())
				if (go.activeInHierarchy) {
					if (type.IsInstanceOfType(go)) found.Add(go);
					found.AddRange(go.components.Where(type.IsInstanceOfType));
				}
			return found.ToArray();
		}
	}

	public class GameObject : Object {
		internal readonly List<Component> components = new List<Component>();
		internal bool activeSelfFlag = true;
		internal bool activeFlag, notified;
		public Transform transform { get; private set; }
		/// <summary>
		/// Any string is accepted as a tag here, unlike Unity, which throws when the tag is not
		/// defined in the project's tag list.
		/// </summary>
		public string tag = "Untagged";
		public int layer;
		public GameObject gameObject { get { return this; } }

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, true) { }
		public GameObject(string name, params Type[] components) : this(name, true) {
			foreach (var t in components) AddComponent(t);
		}
		internal GameObject(string name, bool live) {
			this.name = name;
			transform = new Transform();
			Attach(transform);
			Engine.objects.Add(this);
			if (live) activeFlag = notified = true;
		}

		internal void Attach(Component c) { c.gameObject = this; components.Add(c); }
		internal void ReplaceTransform(Transform t) {
			Transform old = transform;
			components[components.IndexOf(old)] = t;
			t.gameObject = this;
			t.parentT = old.parentT; t.children.AddRange(old.children);
			foreach (var ch in old.children) ch.parentT = t;
			if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = t;
			t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
			transform = t;
		}

		public bool activeSelf { get { return activeSelfFlag; } }
		public bool activeInHierarchy { get { return activeFlag && !destroyed; } }
		public void SetActive(bool value) {
			if (activeSelfFlag == value) return;
			activeSelfFlag = value;
			RefreshActive(transform);
		}

		// The whole subtree takes its new state first, then its scripts hear of it (a parent's Awake sees its children active), unless a script changed it back meanwhile.
		internal static void RefreshActive(Transform t) {
			var changed = new List<GameObject>();
			Mark(t, changed);
			foreach (var go in changed) {
				if (go.activeFlag == go.notified) continue;
				bool active = go.notified = go.activeFlag;
				foreach (var c in go.components.ToList())
					if (c is MonoBehaviour mb) { if (active) mb.Activate(); else mb.Deactivate(); }
					else if (c is Behaviour b && b.enabledFlag) b.OnEnabledChanged(active);
			}
		}
		static void Mark(Transform t, List<GameObject> changed) {
			Transform p = t.parentT;
			GameObject go = t.gameObject;
			bool active = go.activeSelfFlag && (p == null || p.gameObject.activeFlag);
			if (go.activeFlag != active) { go.activeFlag = active; changed.Add(go); }
			foreach (var child in t.children.ToList()) Mark(child, changed);
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component AddComponent(Type type) {
			foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (var r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
					if (r != null && GetComponent(r) == null) AddComponent(r);
			var c = (Component)Activator.CreateInstance(type, true);
			if (c is Transform t) { ReplaceTransform(t); return t; }
			Attach(c);
			if (activeInHierarchy && c is MonoBehaviour mb) mb.Activate();
			else if (activeInHierarchy && c is Behaviour b) b.OnEnabledChanged(true);
			return c;
		}
		internal void RemoveComponent(Component c) {
			if (c is MonoBehaviour mb) mb.Shutdown();
			components.Remove(c);
			c.destroyed = true;
		}
		internal void DestroyTree() {
			if (destroyed) return;
			foreach (var child in transform.children.ToList()) child.gameObject.DestroyTree();
			foreach (var c in components.ToList()) if (c is MonoBehaviour mb) mb.Shutdown();
			foreach (var c in components) c.destroyed = true;
			transform.parentT?.children.Remove(transform);
			destroyed = true;
			Engine.objects.Remove(this);
		}

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
		public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
		public Component GetComponent(string type) { return components.FirstOrDefault(c => c.GetType().Name == type); }
		public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
		public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
			var list = new List<T>();
			GetComponentsInChildren(includeInactive, list);
			return list.ToArray();
		}
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) {
			if (!includeInactive && !activeInHierarchy) return;
			result.AddRange(components.OfType<T>());
			foreach (var child in transform.children) child.gameObject.GetComponentsInChildren(includeInactive, result);
		}
		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) {
			return GetComponentsInChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();
		}
		public T GetComponentInParent<T>() {
			for (Transform t = transform; t != null; t = t.parentT) {
				T c = t.gameObject.GetComponent<T>();
				if (c != null && !c.Equals(null)) return c;
			}
			return default(T);
		}
		/// <summary>
		/// The includeInactive argument is ignored, so components on inactive ancestors are always
		/// included, unlike Unity, which leaves them out unless includeInactive is true.
		/// </summary>
		public T[] GetComponentsInParent<T>(bool includeInactive = false) {
			var list = new List<T>();
			for (Transform t = transform; t != null; t = t.parentT) list.AddRange(t.gameObject.GetComponents<T>());
			return list.ToArray();
		}

		public bool CompareTag(string t) { return tag == t; }
		public static GameObject Find(string name) {
			foreach (var go in Engine.objects.ToList())
				if (go.activeInHierarchy && go.transform.parentT == null) {
					if (name.Contains('/')) {
						string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
						if (go.name == parts[0]) { Transform t = go.transform.Find(parts[1]); if (t != null) return t.gameObject; }
					} else {
						Transform t = Search(go.transform, name);
						if (t != null) return t.gameObject;
					}
				}
			return null;
		}
		static Transform Search(Transform t, string name) {
			if (!t.gameObject.activeInHierarchy) return null;
			if (t.name == name) return t;
			foreach (var c in t.children) { Transform r = Search(c, name); if (r != null) return r; }
			return null;
		}
		public static GameObject FindWithTag(string tag) { return FindGameObjectsWithTag(tag).FirstOrDefault(); }
		public static GameObject FindGameObjectWithTag(string tag) { return FindWithTag(tag); }
		/// <summary>
		/// A tag that no object carries just gives an empty array here, unlike Unity, which throws
		/// when the tag is not defined in the project.
		/// </summary>
		public static GameObject[] FindGameObjectsWithTag(string tag) { return Engine.objects.Where(g => g.activeInHierarchy && g.tag == tag).ToArray(); }

		/// <summary>
		/// The options argument is ignored, so nothing is reported when no script receives the
		/// message, unlike Unity, which logs an error under RequireReceiver.
		/// </summary>
		public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) {
			foreach (var c in components.OfType<MonoBehaviour>().ToList()) c.CallMethod(method, value);
		}
		public void SendMessage(string method, SendMessageOptions options) { SendMessage(method, null, options); }
		public void BroadcastMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) {
			if (!activeInHierarchy) return;
			SendMessage(method, value, options);
			foreach (var child in transform.children.ToList()) child.gameObject.BroadcastMessage(method, value, options);
		}
	}

	public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
		public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
		public bool CompareTag(string t) { return gameObject.tag == t; }
		public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
		public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
		public Component GetComponent(string type) { return gameObject.GetComponent(type); }
		public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
		public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { gameObject.GetComponentsInChildren(includeInactive, result); }
		public void GetComponentsInChildren<T>(List<T> result) { gameObject.GetComponentsInChildren(false, result); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return gameObject.GetComponentsInChildren(type, includeInactive); }
		public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
		public T[] GetComponentsInParent<T>(bool includeInactive = false) { return gameObject.GetComponentsInParent<T>(includeInactive); }
		public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { gameObject.SendMessage(method, value, options); }
		public void BroadcastMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { gameObject.BroadcastMessage(method, value, options); }
	}

	public class Behaviour : Component {
		internal bool enabledFlag = true;
		public bool enabled {
			get { return enabledFlag; }
			set {
				if (enabledFlag == value) return;
				enabledFlag = value;
				if (gameObject != null && gameObject.activeInHierarchy) OnEnabledChanged(value);
			}
		}
		public bool isActiveAndEnabled { get { return enabledFlag && gameObject.activeInHierarchy; } }
		internal virtual void OnEnabledChanged(bool on) { }
	}
}
