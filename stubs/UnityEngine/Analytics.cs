// Stand-in for the Unity engine's analytics service (plain .NET replacement; not the engine): logs each custom event.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Analytics {
	public static class Analytics {
		public static void CustomEvent(string name, IDictionary<string, object> data) {
			Debug.Log("Analytics: " + name + " " + string.Join(", ", data.Select(kv => kv.Key + "=" + kv.Value)));
		}
	}
}
