/*
 * Maps mesh triangle indices to surface types, and exposes itself as Shared once Awake has built
 * the lookup.
 */
using UnityEngine;
using System.Collections.Generic;

public class TrackProperties : MonoBehaviour {

    public static TrackProperties Shared = null;
	public TrackType defaultTrackType;
	public TrackType defaultRoadType = TrackType.ASPHALT;
	public TrackDataContainer trackDataContainer;

	public List<int> triangles = new List<int>();
	public List<int> trackType = new List<int>();
	[System.NonSerialized]
	public Dictionary<int, int> trackTriangles = new Dictionary<int, int>();

	// Use this for initialization
	public void Awake () {
		PopulateDictionary ();
        Shared = this;
	}

	/// <summary>
	/// triangles and trackType are parallel lists, and a repeated triangle makes Dictionary.Add
	/// throw.
	/// </summary>
	private void PopulateDictionary() {
		for (int i = 0; i < triangles.Count; i ++) {
			trackTriangles.Add (triangles[i], trackType[i]);
		}
	}

	public TrackType GetTrackType(int triangle) {
		if (trackTriangles.ContainsKey (triangle)) {
			return (TrackType)trackTriangles [triangle];
		} else {
			return defaultTrackType;
		}
	}

	/// <summary>
	/// The list must follow the numeric order of TrackType, since the enum value is used as the
	/// index.
	/// </summary>
	public TrackData GetTrackData(TrackType t) {
		return trackDataContainer.trackData [(int)t];
	}
}
