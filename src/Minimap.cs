/*
 * Draws a minimap as a coloured mesh strip showing a stretch of the spline road around the
 * followed car. GenerateVertices samples the spline once into left and right edge lists, turning
 * the road's XZ plane into XY. Each frame, Update eases t toward the car's road position and
 * UpdateMesh places the window start 0.15 behind it. GenerateMesh then builds a quad strip from
 * the stored edges that covers length of the road and fades at both ends. Init must run before
 * either mesh method, because it creates the mesh and the edge lists.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class Minimap : MonoBehaviour {

		public static Minimap Instance;
		public Transform PlayerIcon;
		public CanvasGroup canvasGroup;
		public Spline spline;
	
		[Range (0, 1)]
		public
		float start;
		/// <summary>
		/// Smoothed road position of the followed car, from 0 to 1 along the spline.
		/// </summary>
		private float t;
	
		private MeshFilter meshFilter;
		private RectTransform rect;
	
		[Range (0, 1)]
		public
		float	scale = 0.2f;
		[Range (1, 20)]
		public
		int		step = 10;
		[Range (0, 1)]
		public
		float	length = 0.3f;
		public
		float	width = 10;
		[Range (0, 1)]
		public
		float	baseAlpha = 0.8f;

		/// <summary>
		/// Wraps start + length back into 0..1, so with start 0.8 and length 0.3 this gives 0.1;
		/// setting end to 0.1 gives start -0.2 + 1 = 0.8.
		/// </summary>
		public float end {
				get
	{ 
			float res = start + length;
			if (res > 1)
					res -= 1;
			return res;
				}
				set
	{ 
			start = value - length;
			if (start < 0)
					start += 1;
				}
		}
		
		

		/// <summary>
		/// Per-frame mesh buffers, cleared and refilled by GenerateMesh instead of being
		/// reallocated.
		/// </summary>
		private List<Vector3> vertices = new List<Vector3> (1024);
		private List<int> triangles = new List<int> (1024);
		private List<Color> colors = new List<Color> (1024);
		/// <summary>
		/// The edge lists are serialized, so the sampled outline is saved with the component.
		/// </summary>
		[HideInInspector]
		[SerializeField]
		private List<Vector3> leftVertices = new List<Vector3> ();
		[SerializeField]
		[HideInInspector]
		private List<Vector3> rightVertices = new List<Vector3> ();

		void Awake () {

				Instance = this;

				Init ();
				PauseMenu.OnShow += OnPause;
				PauseMenu.OnHide += OnContinue;
				Race.OnResetGame += OnResetGame;

				// The event subscriptions above are made before this, so OnContinue can still turn
				// the map back on.
				if (SettingsManager.GetString ("minimap") != "On")
						gameObject.SetActive (false);

		}

		void OnResetGame () {
				t = 0;
				UpdateMesh ();
		}

		void OnDestroy () {
				PauseMenu.OnShow -= OnPause;
				PauseMenu.OnHide -= OnContinue;
				Race.OnResetGame -= OnResetGame;
		}

		void OnPause () {
				gameObject.SetActive (false);
		}

		void OnContinue () {
				gameObject.SetActive (SettingsManager.GetString ("minimap") == "On");
		}

		public void Init () {

				if (spline == null && SceneReferences.Instance != null) {
						spline = SceneReferences.Instance.DefaultSpline;
				}
				rect = GetComponent<RectTransform> ();
				meshFilter = GetComponent<MeshFilter> ();
				Mesh mesh = new Mesh ();
				mesh.MarkDynamic ();
				meshFilter.sharedMesh = mesh;
				GenerateVertices ();
		}

		void Start () {
				// Vector3.Angle is unsigned (0 to 180), so the map's Z roll depends only on how
				// far the camera offset turns from world forward, less 8 degrees.
				float desiredRotation = Vector3.Angle (-CameraController.Instance.offset, Vector3.forward);
				transform.localRotation = Quaternion.Euler (0, 0, desiredRotation - 8);


		}

		void Update () {
				// Nothing is updated while fully transparent, including t.
				if (canvasGroup.alpha == 0)
						return;

				ArcadeCarController car = GameManager.Instance.PlayerCar;
				if (car == null)
						car = GameManager.Instance.ghostCar;

				float desiredT = car.GetRoadT (true);
				// t moves toward the car's position over time rather than jumping, so the window
				// slides smoothly.
				t = Utils.LerpAround01 (t, desiredT, Time.deltaTime);

				UpdateMesh ();

				if (PlayerIcon != null) {
						// Moves the map by the opposite of the icon's offset from the parent's
						// origin.
						var newPosition = transform.parent.InverseTransformPoint (PlayerIcon.position);
						rect.anchoredPosition3D -= newPosition;
				}
		}

		/// <summary>
		/// Wraps a road position into 0..1, for example -0.1 becomes 0.9; exactly 1 is kept.
		/// </summary>
		private float ClosedT (float t) {
				while (t > 1)
						t--;
				while (t < 0)
						t++;
				return t;
		}

		public void UpdateMesh () {
				start = ClosedT (t - 0.15f);
				GenerateMesh ();
		}

	
		public void GenerateVertices () {

				// This local step hides the field step; spacing is scale divided by the spline
				// point count, so 200 points at scale 0.2 gives 0.001 and about 1000 samples.
				float step = 1.0f / spline.RealPoints.Count * this.scale;
				
				Spline.SplinePosition point;
				float roadProcess = 0;


				leftVertices.Clear ();
				rightVertices.Clear ();

				for (float p = 0; p <= 1; p += step) {
						
						point = spline.GetPoint (p, true);

						//convert
						point.pos.y = point.pos.z;
						point.pos.z = -roadProcess;

						point.dir.y = point.dir.z;
						point.dir.z = 0;
						point.dir = point.dir.normalized;
						//convert

						var normal = Vector3.Cross (point.dir, -Vector3.forward);

						Vector3 leftPoint = point.pos + normal * this.width;
						Vector3 rightPoint = point.pos - normal * this.width;

						leftVertices.Add (leftPoint);
						rightVertices.Add (rightPoint);

						roadProcess += 0.001f;
				}


		}

		public void GenerateMesh () {

				int smoothDistance = 5;


				vertices.Clear ();
				triangles.Clear ();
				colors.Clear ();

				// Maps start onto an edge index: with 1001 samples and start 0.5 this is 500.
				int startIndex = (int)(start * (leftVertices.Count - 1));

				// Number of vertex pairs drawn: 1001 samples * 0.3 = 300, divided by step 10 gives
				// 30.
				int meshVertCount = (int)(leftVertices.Count * length) / step;

				int i = 0;
				int smoothAmount = 0;
				int jumpAmount = 0;

				Color colorAdd = Color.white;
				


				// j wraps past the last sample, so the window can run across the spline's end.
				for (int j = startIndex; i < meshVertCount; j += step) {
						if (j >= leftVertices.Count)
								j -= leftVertices.Count;


						vertices.Add (leftVertices [j]);
						vertices.Add (rightVertices [j]);


						// Alpha follows the canvas group, scaled by baseAlpha, and is zero while
						// the canvas group is inactive.
						colorAdd.a = (this.canvasGroup.gameObject.activeInHierarchy ? canvasGroup.alpha : 0) * baseAlpha;

						// smoothAmount is the pair's distance from the nearer end of the strip;
						// below 5 the alpha is scaled linearly, so i = 2 gets 0.4 and both end
						// pairs are transparent.
						smoothAmount = Mathf.Min (meshVertCount - i - 1, i);
						if (smoothAmount < smoothDistance) {
								
								colorAdd.a *= (float)smoothAmount / (float)smoothDistance;
								colors.Add (colorAdd);
								colors.Add (colorAdd);

						} else {
								colors.Add (colorAdd);
								colors.Add (colorAdd);
						}

						// From the second pair on, two triangles join the previous left/right pair
						// (newInd-3, newInd-2) to the new one.
						if (vertices.Count > 2) {
								int newInd = vertices.Count - 1;

								triangles.Add (newInd - 3);
								triangles.Add (newInd - 1);
								triangles.Add (newInd);
								
								triangles.Add (newInd - 3);
								triangles.Add (newInd);		
								triangles.Add (newInd - 2);
								
						}

						// Where the fade ends at the front (smoothAmount 6), j is pulled back onto
						// a multiple of step, and one extra pair makes up for it: step 10 and j 46
						// gives j 40, so the next sample is 50. At the same distance from the far
						// end, j moves back by step - jumpAmount (150 to 146), so the last samples
						// return to the original spacing.
						if (step > 1 && smoothAmount == smoothDistance + 1) {
								
								if (jumpAmount == 0) {
										jumpAmount = j % step;
										
										if (jumpAmount > 0) {
												j -= jumpAmount;
												meshVertCount++;
										}
								} else {
										if (jumpAmount > 0) {
												j -= step - jumpAmount;
												jumpAmount = 0;
										}
								}
						}
						i++;

				}

				// The mesh is cleared first, so old triangles never index past a shorter vertex
				// list.
				meshFilter.sharedMesh.Clear ();
				meshFilter.sharedMesh.SetVertices (vertices);
				meshFilter.sharedMesh.SetTriangles (triangles, 0);
				meshFilter.sharedMesh.SetColors (colors);

		}
	
	

}
