/*
 * Keeps editable vertex, index and color lists for one mesh. Callers change the lists, then
 * UpdateMesh copies them into a dynamic Mesh.
 */
using UnityEngine;
using System.Collections.Generic;


public class DynamicMesh : MonoBehaviour {
	private MeshFilter mf;
	private Mesh mesh;
	public List<Vector3> vertices = new List<Vector3>();
	public List<int> indices = new List<int>();
	public List<Vector2> uvs = new List<Vector2>();
	public List<Color> colors = new List<Color>();

	void Awake () {
		mf = GetComponent<MeshFilter> ();
		mesh = new Mesh ();
		mesh.MarkDynamic ();
		vertices.Capacity = 50;
		indices.Capacity = 50;
		colors.Capacity = 50;
	}

	/// <summary>
	/// Indices must refer to existing vertices, and colors must match the vertices in count.
	/// </summary>
	public void UpdateMesh() {
		mesh.SetVertices (vertices);
		mesh.SetTriangles (indices, 0);
		mesh.SetColors (colors);

		mf.mesh = mesh;
	}
}
