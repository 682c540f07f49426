/*
 * Shows what a Camera on the same object sees as a UI Graphic. Each Update it measures the
 * RectTransform's size in screen pixels, fits the camera to it, renders into a RenderTexture of
 * that size and exposes the texture as mainTexture. The texture is recreated when the pixel size
 * changes and is freed when the component is disabled.
 */
using UnityEngine;
using UnityEngine.UI;
[RequireComponent(typeof(Camera))]
[RequireComponent(typeof(RectTransform))]
public class RenderImage : Graphic {
    /// <summary>
    /// Divides into the orthographic size, so a larger value shows a smaller area of the scene.
    /// </summary>
    public float size;
    private Canvas m_canvas;
    private Camera m_camera;
    private RectTransform m_rectTransform;
    private RenderTexture m_renderTexture;

    protected override void OnEnable() {
        m_rectTransform = GetComponent<RectTransform>();
        base.OnEnable();
    }
    protected override void OnDisable() {
        if (m_renderTexture != null)
        {
            m_renderTexture.Release();
            // Release frees the GPU memory; until Update creates a new texture, mainTexture
            // returns null.
            DestroyImmediate(m_renderTexture);
            m_renderTexture = null;
        }
        base.OnDisable();
    }
    void Update() {
        if (this.gameObject.activeInHierarchy) {
            UpdateCamera();
        }
    }
    public void UpdateCamera() {
        if (m_camera == null)
        {
            m_camera = GetComponent<Camera>();
        }
        if (m_camera == null)
        {
            m_camera = this.gameObject.AddComponent<Camera>();
        }
        // The camera is kept disabled so it draws only through the explicit Render call below.
        m_camera.enabled = false;
        var rect = GetScreenRect(m_rectTransform);
        // A collapsed rect is widened to 1 pixel, so the divisions below never divide by zero.
        if (rect.width <= 0.001f)
        {
            rect.width = 1;
        }
        if (rect.height <= 0.001f)
        {
            rect.height = 1;
        }
        var pixels = size * Mathf.Min(rect.width, rect.height);
        if (m_camera.orthographic)
        {
            // Example: a 400 x 200 pixel rect with size 0.01 gives pixels = 2 and orthographicSize
            // = 100 / 2 = 50.
            m_camera.orthographicSize = (rect.height / 2f) / pixels;
            m_camera.ResetAspect();
        }
        else
        {
            m_camera.aspect = rect.width / rect.height;
        }
        if (m_renderTexture != null)
        {
            // The sizes are compared after truncation to int, so widths of 400.6 and 400.2 pixels
            // reuse the same 400-pixel texture.
            if (m_renderTexture.width != (int)rect.width || m_renderTexture.height != (int)rect.height)
            {
                m_renderTexture.Release();
                DestroyImmediate(m_renderTexture);
                m_renderTexture = null;
            }
        }
        if (rect.width > 0 && rect.height > 0)
        {
            if (m_renderTexture == null || !m_renderTexture.IsCreated())
            {
                m_renderTexture = new RenderTexture((int)rect.width, (int)rect.height, 24);
                m_renderTexture.hideFlags = HideFlags.DontSave;
                // Marking the material dirty makes the Graphic pick up the new texture from
                // mainTexture.
                SetMaterialDirty();
            }
            m_camera.targetTexture = m_renderTexture;
            m_camera.rect = new Rect(0, 0, 1, 1);
            m_camera.Render();
        }
    }
    private Rect GetScreenRect(RectTransform rectTransform) {
        // The four world corners are projected to screen pixels and their bounding box is taken,
        // so a rotated rect still gives an axis-aligned size.
        Vector3[] corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);
        float xMin = float.PositiveInfinity;
        float xMax = float.NegativeInfinity;
        float yMin = float.PositiveInfinity;
        float yMax = float.NegativeInfinity;
        var canvas = GetCanvas();
        Camera camera = null;
        if (
            canvas != null &&
            canvas.renderMode == RenderMode.ScreenSpaceCamera
        ) {
            // Only a ScreenSpaceCamera canvas passes its camera; otherwise the null camera makes
            // WorldToScreenPoint treat world positions as screen points.
            camera = canvas.worldCamera;
        }
        for (int i = 0; i < 4; i++) {
            Vector2 screenCoord = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
            if (screenCoord.x < xMin)
            {
                xMin = screenCoord.x;
            }
            if (screenCoord.x > xMax)
            {
                xMax = screenCoord.x;
            }
            if (screenCoord.y < yMin)
            {
                yMin = screenCoord.y;
            }
            if (screenCoord.y > yMax)
            {
                yMax = screenCoord.y;
            }
        }
        return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
    }
    private Canvas GetCanvas() {
        return transform.GetComponentInParent<Canvas>();
    }
    public override Texture mainTexture {
        get {
            return m_renderTexture;
        }
    }
}
