/*
 * Records the world position and rotation of each direct child on Awake, and RestoreObjects later
 * puts every recorded child back. Instance is whichever copy woke last.
 */
using UnityEngine;
using System.Collections.Generic;

public class DynamicObjects : MonoBehaviour
{
    public class SavedPosition
    {
        public Vector3 Position;
        public Quaternion Orientation;
    }

    public static DynamicObjects Instance;

    Dictionary<Transform, SavedPosition> RestoredObjects = new Dictionary<Transform, SavedPosition>();

    void Awake()
    {
        Instance = this;

        // Iterating a Transform yields only its direct children, so grandchildren and objects
        // added later are not restored.
        foreach (Transform t in transform)
        {
            RestoredObjects.Add(t, new SavedPosition() { Position = t.position, Orientation = t.rotation });
        }
    }

    public void RestoreObjects()
    {
        foreach (KeyValuePair<Transform, SavedPosition> item in RestoredObjects)
        {
            item.Key.position = item.Value.Position;
            item.Key.rotation = item.Value.Orientation;
        }
    }
}
