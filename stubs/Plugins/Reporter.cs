// Stand-in for the Reporter log-viewer asset: a component whose GUI pass draws nothing, as no stand-in draws; not the asset.
using UnityEngine;

public class Reporter : MonoBehaviour {
	public void OnGUIDraw() { }
}
