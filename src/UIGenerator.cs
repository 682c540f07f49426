/*
 * Builds and animates a pressable 3D-looking button mesh. CreateButton must run first: it adds the
 * MeshFilter and MeshRenderer and fills eighteen vertices. These are a shadow quad (0-3), a face
 * of two unshared triangles (4-9), a right wall (10-13) and a bottom wall (14-17). Press and
 * Release, called by TouchDispatcher, set a flag, and Update eases a 0-1 timer from it. UpdateMesh
 * then slides the face by depth and tints it while the walls shrink.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using TMPro;

public class UIGenerator : MonoBehaviour {


    public Color shadowColor = new Color(0.06f, 0.13f, 0.35f, 0.5f);
    public Color darkColor = new Color(0.06f, 0.13f, 0.35f);
    public Color fillColor = new Color(0.12f, 0.43f, 0.85f);
    public Color highLightColor = new Color(0.41f, 0.83f, 0.97f);

    public Material uiMaterial;
    public TextMeshPro text;

    [SerializeField]
    private MeshFilter mf;
    [SerializeField]
    private MeshRenderer mr;

    [SerializeField]
    private List<Vector3> vertices = new List<Vector3>();
    [SerializeField]
    private List<Color> colors = new List<Color>();
    [SerializeField]
    private List<int> indices = new List<int>();

    /// <summary>
    /// Face width and height, centred on the origin, so the corners sit at (±0.8, ±0.25).
    /// </summary>
    private Vector2 size = new Vector2(1.6f, 0.5f);
    /// <summary>
    /// How far the shadow is displaced from the face.
    /// </summary>
    private Vector3 offset = new Vector3(0.07f, -0.08f, 0.07f);
    /// <summary>
    /// How far the face travels when fully pressed: right and down, toward the shadow.
    /// </summary>
    private Vector3 depth = new Vector3(0.06f, -0.06f, 0.0f);

    private float timer = 0.0f;
    private bool pressed = false;

    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        if (pressed)
        {
            // A press reaches 1 in about 0.056 s (1/18), and a release returns to 0 in about 0.038
            // s (1/26), so the button springs back faster than it sinks.
            timer += Time.deltaTime * 18.0f;
        }
        else
        {
            timer -= Time.deltaTime * 26.0f;
        }

        timer = Mathf.Clamp(timer, 0.0f, 1.0f);

        UpdateMesh(timer);
        // The text moves and tints with the face, using the same timer.
        text.transform.localPosition = Vector3.Lerp(Vector3.zero, depth, timer);
        text.color = Color.Lerp(Color.white, new Color(0.34f, 0.67f, 0.9f), timer);
    }

    public void Press()
    {
        this.pressed = true;
    }

    public void Release()
    {
        this.pressed = false;
    }

    public void UpdateMesh(float t)
    {
        var mesh = mf.mesh;

        // Move the face up by depth.

        // Index 0 : left top
        var start = 4;
        // Each face vertex moves from its rest corner toward that corner plus depth; for example,
        // top-left (-0.8, 0.25, 0) becomes (-0.74, 0.19, 0) at t = 1.
        vertices[start] = Vector3.Lerp(new Vector3(-size.x / 2, size.y / 2, 0), new Vector3(-size.x / 2, size.y / 2, 0) + depth, t);

        // Index 1 : right top
        vertices[start + 1] = Vector3.Lerp(new Vector3(size.x / 2, size.y / 2, 0), new Vector3(size.x / 2, size.y / 2, 0) + depth, t);

        // Index 2 : left bottom
        vertices[start + 2] = Vector3.Lerp(new Vector3(-size.x / 2, -size.y / 2, 0), new Vector3(-size.x / 2, -size.y / 2, 0) + depth, t);

        // Index 3 : right top 
        vertices[start + 3] = Vector3.Lerp(new Vector3(size.x / 2, size.y / 2, 0), new Vector3(size.x / 2, size.y / 2, 0) + depth, t);

        // Index 4 : right bottom
        vertices[start + 4] = Vector3.Lerp(new Vector3(size.x / 2, -size.y / 2, 0), new Vector3(size.x / 2, -size.y / 2, 0) + depth, t);

        // Index 5 : left bottom
        vertices[start + 5] = Vector3.Lerp(new Vector3(-size.x / 2, -size.y / 2, 0), new Vector3(-size.x / 2, -size.y / 2, 0) + depth, t);

        // Move the right side to the left by depth.

        // Index 0 : Right top
        start = 10;
        // Only the wall edge that touches the face moves. The far edge already sits at depth, so
        // at t = 1 vertex 10 meets 12 and the wall collapses.
        vertices[start] = Vector3.Lerp(new Vector3(size.x / 2, size.y / 2, 0), new Vector3(size.x / 2, size.y / 2, 0) + depth, t);

        // Index 1 : Right bottom
        vertices[start + 1] = Vector3.Lerp(new Vector3(size.x / 2, -size.y / 2, 0), new Vector3(size.x / 2, -size.y / 2, 0) + depth, t);

        // Move the bottom side to the top by depth.

        // Index 0 : Right bottom
        start = 14;
        // The bottom wall works the same way: vertices 14 and 15 close onto 16 and 17 at full
        // press.
        vertices[start] = Vector3.Lerp(new Vector3(size.x / 2, -size.y / 2, 0), new Vector3(size.x / 2, -size.y / 2, 0) + depth, t);

        // Index 1 : Left bottom
        vertices[start + 1] = Vector3.Lerp(new Vector3(-size.x / 2, -size.y / 2, 0), new Vector3(-size.x / 2, -size.y / 2, 0) + depth, t);

        mesh.vertices = vertices.ToArray();

        start = 4;
        Color pressedColor = new Color(0.02f, 0.15f, 0.59f);
        Color fillColorEnd = new Color(0f, 0.4f, 0.8f);

        // Only the face colors change. At t = 0 they match the colors CreateButton wrote, and at t
        // = 1 they give the pressed shading.
        colors[start] = Color.Lerp(highLightColor, pressedColor, t);
        colors[start + 1] = Color.Lerp(Color.Lerp(highLightColor, fillColor, 0.85f), pressedColor, t);
        colors[start + 2] = Color.Lerp(Color.Lerp(highLightColor, fillColor, 0.4f), pressedColor, t);
        colors[start + 3] = Color.Lerp(fillColor, Color.Lerp(fillColor, fillColorEnd, 0.5f), t); 
        colors[start + 4] = Color.Lerp(fillColor, fillColorEnd, t); 
        colors[start + 5] = Color.Lerp(fillColor, pressedColor, t);

        mesh.colors = colors.ToArray();
    }

    public void CreateButton()
    {
        mf = gameObject.AddComponent<MeshFilter>();
        mr = gameObject.AddComponent<MeshRenderer>();

        // The shadow quad is 4% wider and 6% taller than the face and is displaced by offset.
        vertices.Add(new Vector3(-size.x * 0.52f, size.y * 0.53f, 0.0f) + offset);
        vertices.Add(new Vector3(size.x * 0.52f, size.y * 0.53f, 0.0f) + offset);
        vertices.Add(new Vector3(size.x * 0.52f, -size.y * 0.53f, 0.0f) + offset);
        vertices.Add(new Vector3(-size.x * 0.52f, -size.y * 0.53f, 0.0f) + offset);

        for (var i = 0; i < 4; i++)
        {
            colors.Add(shadowColor);
        }

        // Triangles (0,1,3) and (1,2,3) cover the shadow quad.
        indices.Add(0);
        indices.Add(1);
        indices.Add(3);
        indices.Add(1);
        indices.Add(2);
        indices.Add(3);

        // Face
        var vIndex = vertices.Count;
        // Top Left
        vertices.Add(new Vector3(-size.x / 2, size.y / 2, 0));

        // Top Right
        vertices.Add(new Vector3(size.x / 2, size.y / 2, 0));

        // Bottom Left
        vertices.Add(new Vector3(-size.x / 2, -size.y / 2, 0));

        // Top Right
        vertices.Add(new Vector3(size.x / 2, size.y / 2, 0));

        // Bottom Right
        vertices.Add(new Vector3(size.x / 2, -size.y / 2, 0));

        // Bottom Left
        vertices.Add(new Vector3(-size.x / 2, -size.y / 2, 0));

        // The face's six vertices are used in order as two triangles with no shared corners, so
        // each corner can take its own color.
        indices.Add(vIndex);
        indices.Add(vIndex + 1);
        indices.Add(vIndex + 2);
        indices.Add(vIndex + 3);
        indices.Add(vIndex + 4);
        indices.Add(vIndex + 5);

        // The first triangle shades from the highlight at top-left toward fill; the second
        // triangle is flat fill.
        colors.Add(highLightColor);
        colors.Add(Color.Lerp(highLightColor, fillColor, 0.85f));
        colors.Add(Color.Lerp(highLightColor, fillColor, 0.4f));
        colors.Add(fillColor);
        colors.Add(fillColor);
        colors.Add(fillColor);

        // Right
        vIndex = vertices.Count;
        // Right wall: its front edge lies on the face's right edge, and its back edge is shifted
        // by depth.
        vertices.Add(new Vector3(size.x / 2, size.y / 2, 0));
        vertices.Add(new Vector3(size.x / 2, -size.y / 2, 0));
        vertices.Add(new Vector3(size.x / 2, size.y / 2, 0) + depth);
        vertices.Add(new Vector3(size.x / 2, -size.y / 2, 0) + depth);

        indices.Add(vIndex);
        indices.Add(vIndex + 2);
        indices.Add(vIndex + 1);

        indices.Add(vIndex + 2);
        indices.Add(vIndex + 3);
        indices.Add(vIndex + 1);

        colors.Add(darkColor);
        colors.Add(darkColor);
        colors.Add(darkColor);
        colors.Add(darkColor);

        vIndex = vertices.Count;

        // The bottom wall is built the same way along the face's bottom edge.
        vertices.Add(new Vector3(size.x / 2, -size.y / 2, 0));
        vertices.Add(new Vector3(-size.x / 2, -size.y / 2, 0));
        vertices.Add(new Vector3(size.x / 2, -size.y / 2, 0) + depth);
        vertices.Add(new Vector3(-size.x / 2, -size.y / 2, 0) + depth);

        indices.Add(vIndex);
        indices.Add(vIndex + 2);
        indices.Add(vIndex + 1);

        indices.Add(vIndex + 2);
        indices.Add(vIndex + 3);
        indices.Add(vIndex + 1);

        colors.Add(darkColor);
        colors.Add(darkColor);
        colors.Add(darkColor);
        colors.Add(darkColor);

        // Bounds are computed once here from the rest pose, and MarkDynamic suits the per-frame
        // vertex writes in UpdateMesh.
        var mesh = new Mesh();

        mesh.vertices = vertices.ToArray();
        mesh.triangles = indices.ToArray();
        mesh.colors = colors.ToArray();
        mesh.RecalculateBounds();
        mesh.MarkDynamic();

        mf.mesh = mesh;
        mr.material = uiMaterial;
    }
}
