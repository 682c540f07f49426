// Stand-in for the Unity engine's services: Time, Debug, PlayerPrefs, Application, Resources, SystemInfo, Screen, assets and attributes (plain .NET replacement; not the engine).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine {
	public static class Time {
		static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
		internal static float frameDelta;
		internal static bool inFixed;
		public static float time { get; internal set; }
		public static float unscaledTime { get; internal set; }
		public static float unscaledDeltaTime { get; internal set; }
		public static int frameCount { get; internal set; }
		public static float timeScale = 1f;
		public static float fixedDeltaTime = 0.02f;
		public static float deltaTime { get { return inFixed ? fixedDeltaTime : frameDelta; } }
		public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
	}

	public static class Debug {
		/// <summary>
		/// Always false here; Unity gives true in the Editor and in development builds.
		/// </summary>
		public static bool isDebugBuild { get { return false; } }
		public static void Log(object message) { Console.Out.WriteLine(message); }
		public static void Log(object message, Object context) { Log(message); }
		public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
		public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
		public static void LogError(object message, Object context) { LogError(message); }
		public static void LogException(Exception e) { Console.Error.WriteLine("Exception: " + e); }
		/// <summary>
		/// Draws nothing here; Unity draws the line in the Scene view.
		/// </summary>
		public static void DrawLine(Vector3 start, Vector3 end, Color color = default(Color), float duration = 0) { }
	}

	public static class PlayerPrefs {
		static Dictionary<string, JsonElement> prefs;
		static string File { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }
		static Dictionary<string, JsonElement> Prefs {
			get {
				if (prefs == null)
					prefs = System.IO.File.Exists(File) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(System.IO.File.ReadAllText(File)) : new Dictionary<string, JsonElement>();
				return prefs;
			}
		}
		internal static void Reload() { prefs = null; }
		static void Set(string key, object value) { Prefs[key] = JsonSerializer.SerializeToElement(value); }
		public static void SetInt(string key, int value) { Set(key, value); }
		public static void SetFloat(string key, float value) { Set(key, value); }
		public static void SetString(string key, string value) { Set(key, value); }
		public static int GetInt(string key, int defaultValue = 0) { return Prefs.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : defaultValue; }
		public static float GetFloat(string key, float defaultValue = 0) { return Prefs.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue; }
		public static string GetString(string key, string defaultValue = "") { return Prefs.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue; }
		public static bool HasKey(string key) { return Prefs.ContainsKey(key); }
		public static void DeleteKey(string key) { Prefs.Remove(key); }
		public static void DeleteAll() { Prefs.Clear(); }
		public static void Save() {
			Directory.CreateDirectory(Application.persistentDataPath);
			System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Prefs));
		}
	}

	public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }

	public static class Application {
		static string dataPath;
		static string pendingLevel;
		static readonly List<string> levels = new List<string>();
		// The scenes are not files here: the start or a test hands in what builds each scene's objects.
		public static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
		public static bool quitRequested { get; private set; }
		public static string persistentDataPath {
			get { return dataPath ?? (dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "racing-game")); }
			// Settable here, which also drops the cached prefs; Unity's persistentDataPath is
			// read-only.
			set { dataPath = value; PlayerPrefs.Reload(); }
		}
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
		public static string version = "1.0";
		public static bool isEditor { get { return false; } }
		public static bool isMobilePlatform { get { return false; } }
		public static int targetFrameRate = -1;
		public static string loadedLevelName { get; private set; } = "";
		/// <summary>
		/// The index in the order scenes were first loaded here, not the build-settings index Unity
		/// gives.
		/// </summary>
		public static int loadedLevel { get { return levels.IndexOf(loadedLevelName); } }
		public static bool isLoadingLevel { get { return pendingLevel != null; } }

		public static void LoadLevel(string name) { pendingLevel = name; }
		internal static void FinishLevelLoad() {
			if (pendingLevel == null) return;
			string name = pendingLevel;
			pendingLevel = null;
			Engine.UnloadScene();
			loadedLevelName = name;
			if (!levels.Contains(name)) levels.Add(name);
			if (scenes.TryGetValue(name, out var build)) build();
			Engine.SendToAll("OnLevelWasLoaded", levels.IndexOf(name));
		}
		public static void Quit() {
			Engine.SendToAll("OnApplicationQuit", null);
			PlayerPrefs.Save();
			quitRequested = true;
		}
		/// <summary>
		/// Only logs here; Unity opens the address in the system's browser or handler.
		/// </summary>
		public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }
		internal static void Reset() { scenes.Clear(); pendingLevel = null; quitRequested = false; loadedLevelName = ""; PlayerPrefs.Reload(); }
	}

	public static class SystemInfo {
		static string id;
		public static string deviceUniqueIdentifier {
			get {
				if (id != null) return id;
				string seed = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
				using (var sha = System.Security.Cryptography.SHA1.Create())
					return id = string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed)).Select(b => b.ToString("x2")));
			}
		}
	}

	public struct Resolution { public int width, height, refreshRate; }
	public static class Screen {
		public static int width = 1280, height = 720;
		public static bool fullScreen = true;
		// The display's own mode, which SetResolution (the game's render size) leaves alone.
		public static Resolution currentResolution { get { return new Resolution { width = 1280, height = 720, refreshRate = 60 }; } }
		/// <summary>
		/// Takes effect at once here; Unity applies the switch after the current frame ends.
		/// </summary>
		public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
	}

	public static class Resources {
		static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
		// Where the TextAssets live: files under src/Resources/ (the start points here at them).
		public static string folder = "Resources";
		// The start hands the prefabs it builds to Resources under their path (e.g. "Cars/1.Mini").
		public static void Add(string path, Object asset) { assets[path] = asset; }
		public static Object Load(string path) { return Load(path, typeof(Object)); }
		public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
		public static Object Load(string path, Type type) {
			if (assets.TryGetValue(path, out var asset) && type.IsInstanceOfType(asset)) return asset;
			if (type.IsAssignableFrom(typeof(TextAsset))) {
				string dir = Path.GetDirectoryName(Path.Combine(folder, path));
				string file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
				if (file != null) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
			}
			if (type == typeof(Object) || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) || type == typeof(TextAsset)) return null;
			// Missing art: a blank placeholder.
			if (type.IsAssignableFrom(typeof(Texture2D))) return new Texture2D(1, 1) { name = path };
			// Unity returns null for any missing asset; this stub instead returns the blank
			// Texture2D above or a fresh instance of any other concrete type.
			return type.IsAbstract ? null : (Object)Activator.CreateInstance(type, true);
		}
	}

	public class TextAsset : Object {
		public byte[] bytes { get; private set; }
		public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }
		public TextAsset(byte[] bytes) { this.bytes = bytes; }
	}
	public class ScriptableObject : Object {
		/// <summary>
		/// Only constructs the object; Unity's CreateInstance also calls its Awake and OnEnable.
		/// </summary>
		public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
	}
	public partial class Texture : Object { public int width, height; }
	public partial class Texture2D : Texture { public Texture2D(int width, int height) { this.width = width; this.height = height; } }

	[AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
	[AttributeUsage(AttributeTargets.Class)] public class ExecuteInEditMode : Attribute { }
	/// <summary>
	/// Drops min and max; Unity's RangeAttribute keeps them in public fields for the Inspector.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute {
		public Type m_Type0, m_Type1, m_Type2;
		public RequireComponent(Type t0, Type t1 = null, Type t2 = null) { m_Type0 = t0; m_Type1 = t1; m_Type2 = t2; }
	}
}

namespace UnityEngine.SceneManagement {
	public static class SceneManager { }
}
