using UnityEngine;

public class RelativeTest : MonoBehaviour
{
	public Transform localSpace;
	
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}

	void OnGUI()
	{
		// This object's position, expressed in localSpace coordinates, redrawn on every GUI pass.
		GUILayout.Label("relative pos: " + localSpace.InverseTransformPoint(this.transform.position));
	}
}
