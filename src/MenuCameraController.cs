/*
 * Keeps the camera turned toward target every frame while moving it around its start position on
 * an ellipse in world X and Y, with half-widths 0.75 and 0.6, one loop about every 12.6 seconds.
 */
using UnityEngine;

public class MenuCameraController : MonoBehaviour {

		private float timer = 0;
		private Vector3 origin = Vector3.zero;
		public Transform target;

		void Start () {
				origin = transform.position;
		}

		void Update () {
				transform.rotation = Quaternion.LookRotation (target.position - transform.position);
				timer += Time.deltaTime * 0.5f;

				float r = 1.5f;

				transform.position = origin + new Vector3 (Mathf.Cos (timer) * r / 2, Mathf.Sin (timer) * r * 0.4f, 0);
		}
}
