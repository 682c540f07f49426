using UnityEngine;

public class PushColliderNode : MonoBehaviour {

	/// <summary>
	/// Computed once in Start, so changing radius later leaves it stale.
	/// </summary>
	public float sqrRadius;

	public Vector3 pos;

	public float radius = 1f;

	public float transfer = 1f;

	// Use this for initialization
	void Start () {
		sqrRadius = radius * radius;
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	void FixedUpdate(){
		// Cached once per physics step for CollisionManager's overlap test.
		pos = transform.position;
	}

}
