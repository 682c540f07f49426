/*
 * Drives a camera rigidbody through a cycle of spline runs, each pairing a path for position with
 * a path for the point to look at. InitSplines builds the runs from child groups of the scene's
 * camera splines unless usable runs are already assigned. Start must call it before InitCameraRun,
 * which snaps the body to a run's first points. FixedUpdate then advances a shared timer and run
 * index, eases the body toward the sampled points, and wraps back to the first run after the last.
 */
using System.Collections.Generic;
using UnityEngine;

public class CameraPathController : MonoBehaviour
{
    public static CameraPathController Instance;
    public List<CameraPathDef> cameraRuns = new List<CameraPathDef>();
    Rigidbody rBody;

    float timer;
    int currentRun;

    // Use this for initialization
    public void InitSplines()
    {
        // Only the first entry is checked, so a list filled in the Inspector whose first splines
        // are valid is kept as it is.
        if (cameraRuns.Count == 0 || cameraRuns[0].moveSpline == null || cameraRuns[0].lookSpline == null)
        {
            cameraRuns.Clear();
            foreach (Transform splines in SceneReferences.Instance.CameraSplines)
            {
                try
                {
                    Spline first = splines.GetChild(0).GetComponent<Spline>();
                    Spline second = splines.GetChild(1).GetComponent<Spline>();

                    CameraPathDef def = new CameraPathDef();
                    // Runs split the race intro evenly: 12 seconds over 4 groups gives 3 seconds
                    // per run.
                    def.time = Race.Instance.IntroTime / SceneReferences.Instance.CameraSplines.childCount;
                    // The child whose name contains "look" becomes the look target; otherwise the
                    // first child is the move path.
                    if (first.name.ToLower().Contains("look"))
                    {
                        def.lookSpline = first;
                        def.moveSpline = second;
                    }
                    else
                    {
                        def.lookSpline = second;
                        def.moveSpline = first;
                    }
                    cameraRuns.Add(def);
                }
                catch (System.Exception)
                {
                    Debug.LogError("Camera runs not set up correctly");
                    cameraRuns.Clear();
                }
            }
        }
    }
    void Start()
    {
        Instance = this;

        InitSplines();

        rBody = GetComponent<Rigidbody>();
        InitCameraRun();
    }

    void FixedUpdate()
    {
        timer += Time.fixedDeltaTime;
        if (timer >= cameraRuns[currentRun].time)
        {
            timer = 0;
            currentRun++;
            if (currentRun >= cameraRuns.Count)
            {
                currentRun = 0;
            }
            InitCameraRun();
        }
        float p = Mathf.Clamp01(timer / cameraRuns[currentRun].time);

        Vector3 movePos = cameraRuns[currentRun].moveSpline.GetPoint(p).pos;
        Vector3 lookPos = cameraRuns[currentRun].lookSpline.GetPoint(p).pos;

        // Easing by fixedDeltaTime * 8 closes 16% of the gap per 0.02 s step instead of snapping
        // to the sampled point.
        rBody.MovePosition(Vector3.Lerp(rBody.position, movePos, Time.fixedDeltaTime * 8));
        rBody.MoveRotation(Quaternion.Slerp(rBody.rotation, Quaternion.LookRotation(lookPos - movePos), Time.fixedDeltaTime * 8));
    }

    void InitCameraRun()
    {
        // Placing the body exactly at each spline's first point keeps a new run from easing over
        // from where the last run ended.
        Vector3 movePos = cameraRuns[currentRun].moveSpline.GetPointWithIndex(0).pos;
        Vector3 lookPos = cameraRuns[currentRun].lookSpline.GetPointWithIndex(0).pos;

        rBody.position = movePos;
        rBody.rotation = Quaternion.LookRotation(lookPos - movePos);
    }

    [System.Serializable]
    public class CameraPathDef
    {
        public Spline moveSpline;
        public Spline lookSpline;
        public float time = 3;
    }
}
