// Stand-in for the Unity engine's MonoBehaviour, its reflected lifecycle messages, Invoke and coroutines, and the frame loop (plain .NET replacement; not the engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
	public class YieldInstruction { }
	public class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
	public class WaitForEndOfFrame : YieldInstruction { }
	public class WaitForFixedUpdate : YieldInstruction { }
	public abstract class CustomYieldInstruction : IEnumerator {
		public abstract bool keepWaiting { get; }
		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public void Reset() { }
	}
	public class WaitForSecondsRealtime : CustomYieldInstruction {
		readonly float until;
		public WaitForSecondsRealtime(float seconds) { until = Time.realtimeSinceStartup + seconds; }
		public override bool keepWaiting { get { return Time.realtimeSinceStartup < until; } }
	}
	public class WaitUntil : CustomYieldInstruction {
		readonly Func<bool> done;
		public WaitUntil(Func<bool> done) { this.done = done; }
		public override bool keepWaiting { get { return !done(); } }
	}

	public sealed class Coroutine : YieldInstruction {
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal readonly MonoBehaviour owner;
		internal object waiting;
		internal float waitUntil;
		internal bool done;
		internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

		// Runs the routine until it yields something that is not yet done; returns false when finished.
		internal void Step(object phase) {
			if (done) return;
			if (waiting is WaitForEndOfFrame || waiting is WaitForFixedUpdate) { if (waiting.GetType() != phase?.GetType()) return; }
			else if (phase != null) return;
			else if (waiting is WaitForSeconds && Time.time < waitUntil) return;
			else if (waiting is Coroutine c && !c.done) return;
			waiting = null;
			while (stack.Count > 0) {
				IEnumerator top = stack.Peek();
				bool more;
				// As in the engine, an exception ends the coroutine and is logged; the frame goes on.
				try { more = top.MoveNext(); } catch (Exception e) { Debug.LogException(e); break; }
				if (!more) { stack.Pop(); continue; }
				object y = top.Current;
				if (y is WaitForSeconds w) { waiting = w; waitUntil = Time.time + w.seconds; return; }
				if (y is IEnumerator nested) { stack.Push(nested); continue; }
				waiting = y;
				return;
			}
			done = true;
		}
	}

	public class MonoBehaviour : Behaviour {
		internal bool awoken, started, shut;
		internal readonly List<Coroutine> coroutines = new List<Coroutine>();
		public bool useGUILayout = true;

		static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
		internal static MethodInfo FindMethod(Type type, string name) {
			if (methods.TryGetValue((type, name), out var m)) return m;
			for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
				m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name);
			return methods[(type, name)] = m;
		}
		internal void Call(string name) { CallMethod(name, null); }
		internal void CallMethod(string name, object arg) {
			MethodInfo m = FindMethod(GetType(), name);
			if (m == null) return;
			object[] args = m.GetParameters().Length == 0 ? null : new[] { arg };
			object result;
			try { result = m.Invoke(this, args); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return; }
			if (result is IEnumerator routine && !destroyed) StartCoroutine(routine);
		}

		internal void Activate() {
			if (!awoken) { awoken = true; Call("Awake"); Engine.behaviours.Add(this); }
			if (enabledFlag && gameObject.activeInHierarchy && !destroyed) Call("OnEnable");
		}
		internal void Deactivate() {
			if (enabledFlag && awoken) Call("OnDisable");
			coroutines.Clear();
		}
		internal override void OnEnabledChanged(bool on) {
			if (!awoken) { Activate(); return; }
			Call(on ? "OnEnable" : "OnDisable");
		}
		internal void Shutdown() {
			if (shut) return;
			shut = true;
			if (awoken && gameObject.activeInHierarchy && enabledFlag) Call("OnDisable");
			if (awoken) Call("OnDestroy");
			coroutines.Clear();
			CancelInvoke();
			Engine.behaviours.Remove(this);
		}

		/// <summary>
		/// Unity logs an error and starts nothing when the game object is inactive. This stub has
		/// no such check and always runs the routine up to its first yield at once.
		/// </summary>
		public Coroutine StartCoroutine(IEnumerator routine) {
			var c = new Coroutine(this, routine);
			coroutines.Add(c);
			c.Step(null);
			return c;
		}
		public Coroutine StartCoroutine(string method) { return StartCoroutine((IEnumerator)FindMethod(GetType(), method).Invoke(this, null)); }
		public void StopCoroutine(Coroutine c) { if (c != null) { c.done = true; coroutines.Remove(c); } }
		public void StopCoroutine(IEnumerator routine) { foreach (var c in coroutines.Where(c => c.stack.Contains(routine)).ToList()) StopCoroutine(c); }
		public void StopAllCoroutines() { foreach (var c in coroutines.ToList()) StopCoroutine(c); }

		/// <summary>
		/// When the call comes due, a name that matches no method does nothing here, because
		/// CallMethod returns silently on a null method. Unity logs an error instead.
		/// </summary>
		public void Invoke(string method, float delay) { Engine.invokes.Add(new Engine.Invocation { target = this, method = method, time = Time.time + delay, repeat = -1 }); }
		public void InvokeRepeating(string method, float delay, float rate) { Engine.invokes.Add(new Engine.Invocation { target = this, method = method, time = Time.time + delay, repeat = rate }); }
		public void CancelInvoke() { Engine.invokes.RemoveAll(i => i.target == (object)this); }
		public void CancelInvoke(string method) { Engine.invokes.RemoveAll(i => i.target == (object)this && i.method == method); }
		public bool IsInvoking() { return Engine.invokes.Any(i => i.target == (object)this); }
		public bool IsInvoking(string method) { return Engine.invokes.Any(i => i.target == (object)this && i.method == method); }
		public static void print(object message) { Debug.Log(message); }
	}

	// The engine's player loop: one call of Frame() runs one frame. The start and the tests drive it.
	public static class Engine {
		internal class Invocation { public MonoBehaviour target; public string method; public float time, repeat; }
		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static readonly List<Invocation> invokes = new List<Invocation>();
		internal static readonly List<(Object obj, float time)> destroyQueue = new List<(Object, float)>();
		internal static event Action fixedStep;
		internal static event Action frameStart;
		static float fixedAccumulator;
		static double lastFrame;
		static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

		// Seconds of game time one frame lasts; with realTime the loop also waits for the wall clock to catch up.
		public static float frameTime = 1f / 60f;
		public static bool realTime;

		static IEnumerable<MonoBehaviour> Live() { return behaviours.ToList().Where(b => !b.destroyed && b.enabledFlag && b.gameObject.activeInHierarchy); }

		public static void Frame() {
			if (realTime) {
				double wait = lastFrame + frameTime - clock.Elapsed.TotalSeconds;
				if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
			}
			lastFrame = clock.Elapsed.TotalSeconds;
			Time.frameCount++;
			Time.unscaledDeltaTime = frameTime;
			Time.unscaledTime += frameTime;
			Time.frameDelta = frameTime * Time.timeScale;
			Time.time += Time.frameDelta;
			frameStart?.Invoke();
			Application.FinishLevelLoad();
			// Start runs before a behaviour's first physics step and first Update, also for ones made during this frame.
			StartPending();
			fixedAccumulator += Time.frameDelta;
			while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0) {
				fixedAccumulator -= Time.fixedDeltaTime;
				Time.inFixed = true;
				CallStarted("FixedUpdate");
				fixedStep?.Invoke();
				Time.inFixed = false;
				StepCoroutines(new WaitForFixedUpdate());
			}
			StartPending();
			CallStarted("Update");
			foreach (var inv in invokes.Where(i => i.time <= Time.time).ToList()) {
				if (inv.target.destroyed) { invokes.Remove(inv); continue; }
				// In this stub a repeat rate of zero or below repeats every frame, since the
				// interval is floored at 0.0001 s. Unity throws for rates above 0 up to 0.00001
				// and treats a rate of 0 as a single call.
				if (inv.repeat < 0) invokes.Remove(inv); else inv.time += Mathf.Max(inv.repeat, 0.0001f);
				inv.target.Call(inv.method);
			}
			StepCoroutines(null);
			CallStarted("LateUpdate");
			foreach (var b in Live()) b.Call("OnGUI");
			StepCoroutines(new WaitForEndOfFrame());
			foreach (var d in destroyQueue.Where(d => d.time <= Time.time).ToList()) { destroyQueue.Remove(d); Object.DestroyNow(d.obj); }
		}

		static void CallStarted(string message) { foreach (var b in Live()) if (b.started) b.Call(message); }
		// Coroutines run on every behaviour of an active object, enabled or not; phase is what they may be waiting for (null: the frame).
		static void StepCoroutines(YieldInstruction phase) {
			foreach (var b in behaviours.ToList().Where(b => !b.destroyed && b.gameObject.activeInHierarchy))
				foreach (var c in b.coroutines.ToList()) { c.Step(phase); if (c.done) b.coroutines.Remove(c); }
		}

		// A behaviour whose object is destroyed this frame (e.g. by its own Awake) never starts.
		static void StartPending() { foreach (var b in Live()) if (!b.started && !Doomed(b)) { b.started = true; b.Call("Start"); } }
		static bool Doomed(MonoBehaviour b) { return destroyQueue.Any(d => d.time <= Time.time && (d.obj == b || d.obj is GameObject g && b.transform.IsChildOf(g.transform))); }

		// The editor's gizmo pass: every live behaviour's OnDrawGizmos, into a cleared Gizmos.lines.
		public static void DrawGizmos() {
			Gizmos.lines.Clear();
			foreach (var b in Live()) b.Call("OnDrawGizmos");
		}

		public static void Run(int frames) { for (int i = 0; i < frames; i++) Frame(); }
		public static bool RunUntil(Func<bool> condition, float seconds) {
			for (float end = Time.unscaledTime + seconds; Time.unscaledTime < end;) { if (condition()) return true; Frame(); }
			return condition();
		}

		// Destroys every object and resets the clock-independent state, as a fresh start of the player would.
		public static void Reset() {
			foreach (var go in objects.ToList()) if (go.transform.parentT == null) Object.DestroyNow(go);
			objects.Clear(); behaviours.Clear(); invokes.Clear(); destroyQueue.Clear();
			Application.Reset();
			Time.timeScale = 1f;
			Input.ResetInputAxes();
		}

		internal static void UnloadScene() {
			foreach (var go in objects.ToList()) if (go.transform.parentT == null && !go.dontDestroy) Object.DestroyNow(go);
		}
		internal static void SendToAll(string message, object arg) { foreach (var b in Live()) b.CallMethod(message, arg); }
	}
}
