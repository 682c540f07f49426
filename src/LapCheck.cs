/*
 * Tracks which checkpoint a car must hit next, and its lap time, using the children of
 * SceneReferences.Checkpoints in order, with child 0 as the start and finish line. OnTriggerEnter
 * accepts only the expected child, advances CurrentCheckpoint with wrap-around, and raises the
 * static checkpoint and lap events unless DisableEvents is set. The race start and reset events
 * set the counters, and hitCount decides whether crossing child 0 completes a lap.
 */
using System;
using UnityEngine;

public class LapCheck : MonoBehaviour {

	public static event Action<ArcadeCarController, int, float> OnFinishedLap;
	public static event Action<ArcadeCarController, int, Transform> OnCheckpoint;
    public static event Action<ArcadeCarController, int> OnMissedCheckpoint;

    int hitCount;

    /// <summary>
    /// Set once the car comes within 30 units of the next checkpoint; moving beyond 50 units after
    /// that counts as a miss.
    /// </summary>
    bool beenCloseToCheckpoint;

    public bool DisableEvents;

    public int CurrentLap { get; private set; }
    public float LapTime { get; private set; }
    public int CurrentCheckpoint { get; private set; }

    ArcadeCarController carController;
    CarInputController input;

    void Start() {

        CurrentCheckpoint = 0;
        CurrentLap = 1;
        carController = GetComponent<ArcadeCarController>();
        input = GetComponent<CarInputController>();

        Race.OnResetGame += Reset;
        Race.OnRaceStart += OnRaceStart;
    }

    void OnRaceStart() {
        OnStartLap();
        // The start line counts as already passed, so the first trigger expected is child 1 and
        // hitCount starts at 1.
        CurrentCheckpoint = 1;
        hitCount = 1;
    }

    void OnDestroy() {
        Race.OnResetGame -= Reset;
        Race.OnRaceStart -= OnRaceStart;
    }

    void Update() {
        if (Race.Instance.RaceState == Race.State.STARTED) {
            // Uses scaled time, so lap time follows Time.timeScale.
            LapTime += Time.deltaTime;
        }
    }

    float DistanceToCheckpoint() {
        float dist = Vector3.Distance(transform.position, SceneReferences.Instance.Checkpoints.GetChild(CurrentCheckpoint).position);
        return dist;
    }

    void CheckIfMissed() {
        if (beenCloseToCheckpoint && DistanceToCheckpoint() > 50f) {
            if (OnMissedCheckpoint != null && !DisableEvents) OnMissedCheckpoint(carController, CurrentCheckpoint);
            Debug.Log("missed checkpoint " + CurrentCheckpoint);
            beenCloseToCheckpoint = false;
        } else if(!beenCloseToCheckpoint && DistanceToCheckpoint() < 30f) {
            beenCloseToCheckpoint = true;
        }
    }

    public void Reset() {
        CurrentCheckpoint = 0;
        CurrentLap = 1;
        hitCount = 0;
        beenCloseToCheckpoint = false;
    }

    void Checkpoint(int checkpoint, Transform t) {
		if (OnCheckpoint != null && !DisableEvents) OnCheckpoint(carController, checkpoint, t);
        beenCloseToCheckpoint = false;
    }

    void OnStartLap() {
        LapTime = 0f;
        hitCount = 0;
    }

    void OnEndLap() {
		if (OnFinishedLap != null && !DisableEvents) OnFinishedLap(carController, CurrentLap, LapTime);
        CurrentLap++;
    }

    public void OnTriggerEnter(Collider collider) {
        // Any other checkpoint, including one further ahead, is ignored.
        if (collider.tag == "Checkpoint" && collider.transform == SceneReferences.Instance.Checkpoints.GetChild(CurrentCheckpoint)) {
            if (CurrentCheckpoint == 0) {
                // With 4 checkpoints, a lap counts hits 1 to 4 across children 0 to 3. The next
                // crossing of child 0 then sees hitCount 4 and ends the lap; with fewer hits,
                // crossing child 0 only restarts the lap timer.
                if (hitCount == SceneReferences.Instance.Checkpoints.childCount) {
                    Checkpoint(SceneReferences.Instance.Checkpoints.childCount - 1, collider.transform);
                    OnEndLap();
                }
                OnStartLap();
            } else {
                // Reports the index one below the child that was hit; the finish crossing above
                // reports the last index.
                Checkpoint(CurrentCheckpoint - 1, collider.gameObject.transform);
            }

            hitCount++;

            CurrentCheckpoint++;

            if (CurrentCheckpoint >= SceneReferences.Instance.Checkpoints.childCount) {
                CurrentCheckpoint = 0;
            }
        }
    }
}
