// Stand-in for the Unity engine's Input: keys, axes, mouse and touches, all idle until a test presses them (plain .NET replacement; not the engine).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
	public enum KeyCode { None = 0, Space = 32, A = 97, D = 100, S = 115, W = 119, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Mouse0 = 323, Joystick1Button0 = 350 }
	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

	public struct Touch {
		public int fingerId;
		public Vector2 position;
		public TouchPhase phase;
	}

	public static class Input {
		static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
		// The frame in which a key's Down or Up is seen: the frame after the change.
		static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>(), upFrame = new Dictionary<KeyCode, int>();
		static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
		static Touch[] touchList = new Touch[0];
		static int touchFrame;

		public static Vector3 mousePosition { get; set; }
		public static bool GetKey(KeyCode key) { return held.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return downFrame.TryGetValue(key, out int f) && f == Time.frameCount; }
		public static bool GetKeyUp(KeyCode key) { return upFrame.TryGetValue(key, out int f) && f == Time.frameCount; }
		public static float GetAxis(string axisName) { return axes.TryGetValue(axisName, out float v) ? v : 0f; }
		public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }

		// The touches as set, in the frame after; later frames see them Stationary, and Ended or Canceled ones gone.
		public static Touch[] touches {
			get {
				if (Time.frameCount <= touchFrame) return touchList.ToArray();
				return touchList.Where(t => t.phase < TouchPhase.Ended).Select(t => { t.phase = TouchPhase.Stationary; return t; }).ToArray();
			}
		}
		public static int touchCount { get { return touches.Length; } }
		public static Touch GetTouch(int index) { return touches[index]; }

		// Test API: press or release a key or mouse button, set an axis or the touches, and release everything.
		public static void SetKey(KeyCode key, bool pressed) {
			if (pressed == held.Contains(key)) return;
			if (pressed) held.Add(key); else held.Remove(key);
			(pressed ? downFrame : upFrame)[key] = Time.frameCount + 1;
		}
		public static void SetMouseButton(int button, bool pressed) { SetKey(KeyCode.Mouse0 + button, pressed); }
		public static void SetAxis(string axisName, float value) { axes[axisName] = value; }
		public static void SetTouches(params Touch[] list) { touchList = list; touchFrame = Time.frameCount + 1; }
		public static void ResetInputAxes() { held.Clear(); downFrame.Clear(); upFrame.Clear(); axes.Clear(); touchList = new Touch[0]; }
	}
}
