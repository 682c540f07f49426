/*
 * Each frame aligns this object's rotation with the target's forward, defaulting to the main
 * camera.
 */
using UnityEngine;

public class FaceCamera : MonoBehaviour
{
	public Transform targetTransform;

	private void Start()
	{
		if (targetTransform == null)
		{
			targetTransform = Camera.main.transform;
		}
	}

	private void Update()
	{
		transform.rotation = Quaternion.LookRotation(targetTransform.forward);
	}
}
