/*
 * Holds references to scene objects in a static Instance, and in Awake loads the scene's
 * BinaryMeshTree from Resources/BinaryTrees/ under the loaded scene's name.
 */
using UnityEngine;
 
public class SceneReferences : MonoBehaviour {
    public static SceneReferences Instance; 
    public Transform SpawnPoints;
    public Transform Checkpoints;
    public Spline DefaultSpline;
    public Transform Splines;
    public Transform MeshTransform;
    public Transform CarShadowLight;
    public Transform NetworkZone;
    public Material ghostMaterial;
    public Transform CameraSplines; 

    /// <summary>
    /// Kept out of serialization, so the tree is set only by the load in Awake.
    /// </summary>
    [System.NonSerialized]
    public FastShadowReceiver.BinaryMeshTree MeshTree;

    void Awake() {
        Instance = this;
        var path = "BinaryTrees/" + Application.loadedLevelName;
        MeshTree = Resources.Load<FastShadowReceiver.BinaryMeshTree>(path);

        // A missing asset only logs an error, which leaves MeshTree null for whoever reads it.
        if (MeshTree == null){
            Debug.LogError ("Binary tree not found at Resources/" + path);
        }
    }
}
