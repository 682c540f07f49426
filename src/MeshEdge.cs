/*
 * Holds one mesh edge as two positions, along with triangle indices that refer to it. Positions
 * are compared with a squared-distance tolerance of 0.0001, which is a distance of 0.01 units.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class MeshEdge {

    public int vertexIDA;
    public int vertexIDB;

    public Vector3 A;
    public Vector3 B;
    public int triA;
    public List<int> connectingTriangles = new List<int>();

    public int triB = -1;

    public MeshEdge(Vector3 v1, Vector3 v2) {
        A = v1;
        B = v2;
    }

    /// <summary>
    /// Counts how many of the four endpoint pairs lie within tolerance and accepts two or more, so
    /// the order of v1 and v2 does not matter; an edge whose own ends lie within tolerance of each
    /// other can reach two matches from a single point.
    /// </summary>
    public bool Compare(Vector3 v1, Vector3 v2) {
        int matches = 0;

        if ((v1-A).sqrMagnitude < 0.0001f) {
            matches++;
        }
        if ((v1-B).sqrMagnitude < 0.0001f) {
            matches++;
        }
        if ((v2-A).sqrMagnitude < 0.0001f) {
            matches++;
        }
        if ((v2-B).sqrMagnitude < 0.0001f) {
            matches++;
        }

        if (matches >= 2) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// True as soon as any endpoint of this edge coincides with any endpoint of e, within
    /// tolerance.
    /// </summary>
    public bool IsConnected( MeshEdge e ) {
        // 4 cases
        if (Vector3.SqrMagnitude(A - e.A) < 0.0001f) {
            return true;
        } 
        if (Vector3.SqrMagnitude(A - e.B) < 0.0001f) {
            return true;
        } 
        if (Vector3.SqrMagnitude(B - e.A) < 0.0001f) {
            return true;
        } 
        if (Vector3.SqrMagnitude(B - e.B) < 0.0001f) {
            return true;
        } 

        return false;
    }
}
