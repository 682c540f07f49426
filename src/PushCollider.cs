using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Coarse radius for a first check; nodes hold the exact contact circles.
/// </summary>
public class PushCollider : MonoBehaviour {
	public Rigidbody rbody;

    public float radius = 1f;

    public List<PushColliderNode> nodes;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	
	}

}
