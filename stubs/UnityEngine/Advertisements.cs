// Stand-in for the Unity engine's ad service namespace (plain .NET replacement; not the engine): the game only imports it.
namespace UnityEngine.Advertisements {
	public static class Advertisement { }
}
