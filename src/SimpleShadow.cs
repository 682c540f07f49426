/*
 * Keeps a shadow object lying on the ground under a caster. A downward raycast from the caster
 * finds the surface, and the shadow is placed just above the hit point, facing along the surface
 * normal.
 */
using UnityEngine;

public class SimpleShadow : MonoBehaviour
{
	public Transform caster;
	public LayerMask mask;

	private Rigidbody rigidBody;
	private MeshRenderer renderer;
	// Use this for initialization
	void Start ()
	{
		
		// Detached so its placement is set only in world space by UpdateShadow, not inherited from
		// any parent.
		transform.parent = null;
		rigidBody = caster.GetComponent<Rigidbody>();
		renderer = caster.GetComponent<MeshRenderer>();
		UpdateShadow();
	}
	
	// Update is called once per frame
	void Update ()
	{
	}

	public void FixedUpdate()
	{
		// The caster needs a Rigidbody and a MeshRenderer, since both are read here. The raycast
		// is skipped while the caster is off screen or asleep, so the shadow stays where it was
		// last placed.
		if (renderer.isVisible && !rigidBody.IsSleeping())
		{
			UpdateShadow();
		}
	}


	public void UpdateShadow()
	{
		RaycastHit hitInfo = new RaycastHit();
		Ray ray = new Ray(caster.transform.position, Vector3.down);

		// With no hit within 50 units on the masked layers, the shadow is left unchanged.
		if (Physics.Raycast(ray, out hitInfo, 50, mask))
		{
			// The 0.2 offset along the normal lifts the shadow off the surface.
			// LookRotation(-normal) points its forward axis into the surface.
			transform.position = hitInfo.point + hitInfo.normal * 0.2f;
			transform.rotation = Quaternion.LookRotation(-hitInfo.normal);
		}
	}
}
