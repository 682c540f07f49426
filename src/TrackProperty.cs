/*
 * Registers each surface tag in a static GameObject lookup from Awake until OnDestroy; a second
 * tag on the same object replaces the first.
 */
using UnityEngine;
using System.Collections.Generic;

public class TrackProperty : MonoBehaviour {
	public static Dictionary<GameObject, TrackProperty> All = new Dictionary<GameObject, TrackProperty> ();
	public TrackType type;

	void Awake() {
		TrackProperty.All [this.gameObject] = this;
	}

	void OnDestroy() {
		TrackProperty.All.Remove (this.gameObject);
	}

}
