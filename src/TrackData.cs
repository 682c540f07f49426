/*
 * Serializable tuning values and colors for one surface type. The copy constructor copies each of
 * the eight fields by value, so the copy is independent of the source.
 */
using System;
using UnityEngine;

[Serializable]
public class TrackData {
	public TrackType type;
	public float friction = 1.0f;
	public float acceleration = 1.0f;
	public float speed = 1.0f;
	public Color driftColor1;
	public Color driftColor2;
    public Color normalColor;
	public Color tireMarkColor;

	public TrackData (TrackData other) {
		type = other.type;
		friction = other.friction;
		acceleration = other.acceleration;
		speed = other.speed;
		driftColor1 = other.driftColor1;
		driftColor2 = other.driftColor2;
        normalColor = other.normalColor;
		tireMarkColor = other.tireMarkColor;
    }
}
