/*
 * Draws skid-mark strips for one tire as chains of quads, driven from LateUpdate. A strip starts
 * when the car drifts or after a long enough landing, and gains a vertex pair each time the
 * contact point moves 2 units. Its newest pair follows the tire every frame, and the strip ends by
 * fading that pair's alpha. Each strip is a prefab instance with a DynamicMesh, and only the
 * newest three are kept.
 */
using System.Collections.Generic;
using UnityEngine;

public class TireMarkGenerator : MonoBehaviour {
	public GameObject tiremarkPrefab;
	public ArcadeCarController car;
	public TireController tire;
	private DynamicMesh mesh;
	private float airTimer = 0f;
	private List<GameObject> tiremarks = new List<GameObject>();
	/// <summary>
	/// This is half the strip width: each centre point gets a vertex this far to either side, so
	/// strips are 0.56 wide.
	/// </summary>
	private float width = 0.28f;
	private float offset = 0.1f;
	private float distanceThreshold = 2.0f;
	private float velocityThreshold = 0.35f;
	private Vector3 prevPosition = Vector3.zero;
	private bool tireMarksActive = false;
	private bool carLanded = false;
	/// <summary>
	/// Holds the centre of every vertex pair added, used to re-place the middle pair when a bend is
	/// smoothed.
	/// </summary>
	private List<Vector3> vertexPositions = new List<Vector3>();

	void Start () {
		car.TireMarkGenerators.Add (this);
		transform.parent = null;
		transform.position = Vector3.zero;
		this.car.OnLand += OnCarLanded;
		Race.OnResetGame += OnResetGame;
	}

	private void OnResetGame() {
		ClearTiremarks ();
		tireMarksActive = false;
	}

    public void Update()
    {
        
    }

    public void OnDestroy () {
		this.car.OnLand -= OnCarLanded;
		ClearTiremarks ();
		Race.OnResetGame -= OnResetGame;
	}

	private void ClearTiremarks() {
		for (var i = 0; i < tiremarks.Count; i ++) {
			Destroy (tiremarks[i]);
		}
		tiremarks.Clear ();
		mesh = null;
	}

	public void StartTireMarks() {
		GameObject meshObj = Instantiate (tiremarkPrefab) as GameObject;
		mesh = meshObj.GetComponent<DynamicMesh>();
		tiremarks.Add (meshObj);
		// Keeps at most three strips: adding a fourth destroys the oldest.
		if (tiremarks.Count > 3) {
			Destroy(tiremarks[0]);
			tiremarks.RemoveAt(0);
		}
		tireMarksActive = true;

		var normal = tire.contact.normal;
		var position = tire.contact.point;
		var forward = tire.transform.forward;
		// The first pair is fully transparent, so the strip fades in toward the next pair.
		AddLinePosition (position + (normal * offset), false);
		carLanded = false;
	}

	public void CreateStart() {
	}

	public void AddLinePosition(Vector3 pos, bool addQuad = false) {
		vertexPositions.Add (pos);
		var left = pos - (tire.transform.right * width);
		var right = pos + (tire.transform.right * width);
		mesh.vertices.Add (left);
		mesh.vertices.Add (right);
		if (tire == null) {
			Debug.LogError ("Tire is null!");
		}
		if (tire.GetTrackData ()== null) {
			Debug.LogError ("TrackData is null!");
		}
		Color color = tire.GetTrackData().tireMarkColor;
		if (!addQuad) {
			color.a = 0.0f;
		}
		mesh.colors.Add (color);
		mesh.colors.Add (color);

		// The last four vertices are the previous pair and the new pair, and the two triangles
		// span the quad between them.
		if (addQuad) {
			var len = mesh.vertices.Count;
			mesh.indices.Add (len - 4);
			mesh.indices.Add (len - 3);
			mesh.indices.Add (len - 2);
			
			mesh.indices.Add (len - 3);
			mesh.indices.Add (len - 2);
			mesh.indices.Add (len - 1);
			// Once at least three pairs exist, the middle pair is rebuilt across the direction
			// from the older pair to the new pair. For example, heading +z, Cross(dir, up) is -x,
			// so vertex len-3 lands width toward +x of the middle centre and len-4 lands toward
			// -x.
			if (mesh.vertices.Count >= 6) {
				var left_dir = (mesh.vertices [len - 1] - mesh.vertices [len - 5]).normalized;
				var right_dir = (mesh.vertices [len - 2] - mesh.vertices [len - 6]).normalized;
				mesh.vertices [len - 3] = vertexPositions[vertexPositions.Count - 2] - Vector3.Cross (left_dir, Vector3.up) * width;
				mesh.vertices [len - 4] = vertexPositions[vertexPositions.Count - 2] + Vector3.Cross (right_dir, Vector3.up) * width;
			}
		}
	}

	/// <summary>
	/// Moves only the newest pair, so the open end of the strip follows the tire between pair
	/// additions.
	/// </summary>
	public void UpdateLinePosition(Vector3 pos) {
		var count = mesh.vertices.Count;
		var left = pos - (tire.transform.right * width);
		var right = pos + (tire.transform.right * width);
		mesh.vertices[count - 2] = left;
		mesh.vertices[count - 1] = right;

		mesh.UpdateMesh ();
	}

	/// <summary>
	/// Setting the last pair's alpha to zero fades the strip out; the strip object stays until it
	/// is cleared or capped.
	/// </summary>
	public void EndTireMarks () {
		if (mesh != null) {
			var count = mesh.vertices.Count;
			var color = mesh.colors [count - 2];
			color.a = 0;
			mesh.colors [count - 2] = color;
			mesh.colors [count - 1] = color;
			mesh.UpdateMesh ();
		}
		tireMarksActive = false;
	}

	public void AddTireMarks() {
		if (Vector3.Distance(prevPosition, tire.contact.point) >= distanceThreshold) {
			var normal = tire.contact.normal;
			var position = tire.contact.point;
			var forward = tire.transform.forward;
			AddLinePosition (position + (normal * offset), true);

			prevPosition = position;
		}
	}

	public void UpdateTireMarkMesh() {
		if (tire.GetCompression() < 1.2f) {
			var normal = tire.contact.normal;
			var position = tire.contact.point;
			var forward = tire.transform.forward;
			UpdateLinePosition (tire.tireModel.transform.position - (tire.transform.up * 0.35f));

		}
	}

	public void OnCarLanded(float time) {
		// Turns air time into a trail duration. For example, 1.0 s in the air gives 0.4, enough to
		// start a strip, while 0.4 s gives 0.16 and starts none.
		this.airTimer = Mathf.Clamp(time * 0.4f, 0.0f, 0.5f);
		if (airTimer > 0.2f) {
			carLanded = true;
		}
	}

	void LateUpdate () {
		if (tire == null) {
			return;
		}
		// Counts down a fixed step per frame, not scaled by frame time.
		airTimer -= 0.0167f;
		if (tire.GetCompression () < 1.2f) {
			if (tireMarksActive) {
				if (car.IsDrifting () || airTimer > 0) {
					AddTireMarks ();
				}
			} else {
				if (car.IsDrifting () || carLanded) {
					StartTireMarks ();
				}
			}
		} else {
			EndTireMarks ();
		}
		if (tireMarksActive) {
			UpdateTireMarkMesh ();
			if (!car.IsDrifting() && airTimer <= 0) {
				EndTireMarks ();
			}
		}
	}
}
