using UnityEngine;

// Marks the child that shows a car on the minimap; ArcadeCarController.Sleep keeps it active.
public class MinimapIcon : MonoBehaviour {
}
