/*
 * Spins the flame and innerFire in opposite directions around Z each frame.
 */
using UnityEngine;

public class ExhaustFire : MonoBehaviour
{
	public Transform innerFire;

	private void Start()
	{
	}

	private void Update()
	{
		transform.Rotate(new Vector3(0f, 0f, Time.deltaTime * 1500f));
		innerFire.Rotate(new Vector3(0f, 0f, -Time.deltaTime * 1000f));
	}
}
