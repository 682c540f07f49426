/*
 * Passes each OnGUI call to the Reporter on the same object for drawing.
 */
using UnityEngine;

public class ReporterGUI : MonoBehaviour {
    Reporter reporter;
    void Awake() {
        reporter = gameObject.GetComponent<Reporter> ();
    }
    void OnGUI() {
        reporter.OnGUIDraw ();
    }
}
