// Stand-in for the FastShadowReceiver plug-in (plain .NET replacement; not the plug-in): holds the receiver's settings and draws nothing.
using UnityEngine;

namespace FastShadowReceiver {
	// A level's mesh tree, loaded from Resources/BinaryTrees.
	public class BinaryMeshTree : ScriptableObject {
	}

	public class MeshShadowReceiver : MonoBehaviour {
		public Transform meshTransform;
		public BinaryMeshTree meshTree;
		public int uvID, uvWidthCount, uvHeightCount;

		// The plug-in rebuilds the receiver mesh under the projector here; nothing is rendered.
		public void UpdateReceiver() {
		}
	}
}
