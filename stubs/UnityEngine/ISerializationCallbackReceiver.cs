// Stand-in for the Unity engine's serialization callback interface (plain .NET replacement; not the engine).
namespace UnityEngine {
	public interface ISerializationCallbackReceiver {
		void OnBeforeSerialize();
		void OnAfterDeserialize();
	}
}
