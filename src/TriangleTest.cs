/*
 * Builds a small fixed mesh with Triangle.NET and draws its edges as red gizmos in the editor.
 * Start adds a 3x3 outer square and a 1x1 inner square, each closed by four segments, and
 * triangulates them. OnDrawGizmos then walks the resulting triangles.
 */
using UnityEngine;

public class TriangleTest : MonoBehaviour {
    TriangleNet.Geometry.InputGeometry geometry;
    TriangleNet.Mesh m;
    // Use this for initialization
    void Start () {
        // Prepare input data for triangle generation

        geometry = new TriangleNet.Geometry.InputGeometry(8);

        // Points 0 to 3 are the outer square's corners, counter-clockwise from the origin, and
        // points 4 to 7 are the inner square's corners.
        geometry.AddPoint(0.0, 0.0);
        geometry.AddPoint(3.0, 0.0);
        geometry.AddPoint(3.0, 3.0);
        geometry.AddPoint(0.0, 3.0);

        geometry.AddPoint(1.0, 1.0);
        geometry.AddPoint(2.0, 1.0);
        geometry.AddPoint(2.0, 2.0);
        geometry.AddPoint(1.0, 2.0);

        // Segments refer to points by index, so their order must match the AddPoint calls above.
        geometry.AddSegment(0, 1);
        geometry.AddSegment(1, 2);
        geometry.AddSegment(2, 3);
        geometry.AddSegment(3, 0);

        geometry.AddSegment(4, 5);
        geometry.AddSegment(5, 6);
        geometry.AddSegment(6, 7);
        geometry.AddSegment(7, 4);

        // Generate mesh
        m = new TriangleNet.Mesh();
        m.Triangulate(geometry);
    }
	
	// Update is called once per frame
	void Update () {
		
	}
    public void OnDrawGizmos() {
        // m stays null until Start has run, so nothing is drawn before then.
        if (m != null) {
            Gizmos.color = Color.red;
            var vertices = m.vertices;
            var triangles = m.Triangles;

            foreach (var t in triangles) {
                
                // A triangle's three corner indices look up mesh vertices, and one line is drawn
                // for each of its three edges.
                Gizmos.DrawLine(VertexToVector3(vertices[t.P0]), VertexToVector3(vertices[t.P1]));
                Gizmos.DrawLine(VertexToVector3(vertices[t.P1]), VertexToVector3(vertices[t.P2]));
                Gizmos.DrawLine(VertexToVector3(vertices[t.P2]), VertexToVector3(vertices[t.P0]));
            }
        }
        
    }

    /// <summary>
    /// Maps the mesh's double X and Y onto the XY plane with z = 0, narrowing them to float.
    /// </summary>
    public static Vector3 VertexToVector3(TriangleNet.Data.Vertex v) {
        return new Vector3((float)v.X, (float)v.Y, 0) ;
    }
}
