/*
 * Draws the result of a Clipper polygon intersection as red gizmo lines in the Scene view,
 * rebuilding the paths and rerunning the clip on every gizmo redraw. The test path is one closed
 * six-point outline with a notch, and the solution polygons are drawn in the XY plane using their
 * integer coordinates directly.
 */
using UnityEngine;
using System.Collections.Generic;
using ClipperLib;

public class ClipperTest : MonoBehaviour {

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    void OnDrawGizmos()
    {
        List<List<IntPoint>> subj = new List<List<IntPoint>>(1);
        subj.Add(new List<IntPoint>());

        subj[0].Add(new IntPoint(0,0));
        subj[0].Add(new IntPoint(100,0));
        subj[0].Add(new IntPoint(100, 100));

        subj[0].Add(new IntPoint(30,30));
        subj[0].Add(new IntPoint(60,30));

        subj[0].Add(new IntPoint(0, 100));

        List<List<IntPoint>> clip = new List<List<IntPoint>>(1);
        clip.Add(new List<IntPoint>());

        clip[0].Add(new IntPoint(0, 0));
        clip[0].Add(new IntPoint(100, 0));
        clip[0].Add(new IntPoint(100, 100));

        clip[0].Add(new IntPoint(30, 30));
        clip[0].Add(new IntPoint(60, 30));

        clip[0].Add(new IntPoint(0, 100));

        List<List<IntPoint>> solution = new List<List<IntPoint>>();

        Clipper clipperSubject = new Clipper(0);
        // The closed flag marks each path as a polygon rather than an open line.
        clipperSubject.AddPaths(subj, PolyType.ptSubject, true);
        clipperSubject.AddPaths(subj, PolyType.ptClip, true);
        // Both inputs use non-zero filling, so overlapping or self-crossing regions count as
        // inside whenever their winding is not zero.
        clipperSubject.Execute(ClipType.ctIntersection, solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);

        Gizmos.color = Color.red;

        for (int i = 0; i < solution.Count; i++)
        {
            for(int j = 0; j < solution[i].Count; j++)
            {
                // Each solution polygon is drawn as a closed loop: the last vertex connects back
                // to vertex 0.
                if(j + 1 < solution[i].Count)
                    Gizmos.DrawLine(new Vector3(solution[i][j].X, solution[i][j].Y, 0), new Vector3(solution[i][j + 1].X, solution[i][j+1].Y));
                else
                    Gizmos.DrawLine(new Vector3(solution[i][j].X, solution[i][j].Y, 0), new Vector3(solution[i][0].X, solution[i][0].Y));
            }
        }
    }
}
