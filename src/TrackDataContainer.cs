/*
 * Asset holding the TrackData list that TrackProperties indexes by surface type.
 */
using System.Collections.Generic;
using UnityEngine;

public class TrackDataContainer : ScriptableObject {
	public List<TrackData> trackData = new List<TrackData>();
}
