/*
 * Plain holder for one wheel's raycast hit: its point, normal, surface type and surface data.
 */
using UnityEngine;

public class ContactData {

	public Vector3 point;
	public Vector3 normal;
	public TrackType type;
	public TrackData data;

}
