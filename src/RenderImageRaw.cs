/*
 * Renders the attached camera into a render texture that matches the on-screen pixel size of a
 * target RectTransform, and shows it through the target's RawImage. The texture is built lazily:
 * Update retries Init each frame until the rect measures at least 4x4 pixels. OnDestroy frees the
 * texture and resets the flag.
 */
using UnityEngine;
using UnityEngine.UI;
 
[RequireComponent(typeof(Camera))]
[RequireComponent(typeof(RectTransform))]
public class RenderImageRaw : MonoBehaviour
{
    public Canvas canvas;
    Camera camera;
    RectTransform m_rectTransform;
    RenderTexture m_renderTexture;
    public GameObject target;

    bool init = false;

    public void Awake() {
        if (target == null) {
            // With no target set, this object's own RectTransform and RawImage are used, so both
            // must be present there.
            target = gameObject;
        }
        camera = GetComponent<Camera>();
        m_rectTransform = target.GetComponent<RectTransform>();
    }

    void Init() {
        var screenRect = GetScreenRect(m_rectTransform);
        if (screenRect.width >= 4 && screenRect.height >= 4) {
            CreateTexture(screenRect);
            init = true;
        }
    }

    protected void OnEnable() {
        // The camera is enabled again only once a texture exists; before that, CreateTexture
        // switches it on.
        if (init) {
            camera.enabled = true;
        }
    }

    public void OnDestroy() {
        if (m_renderTexture != null) {
            m_renderTexture.Release();
            DestroyImmediate(m_renderTexture);
        }
        m_renderTexture = null;
        init = false;
    }

    void Update() {
        if (!init) {
            Init();
        }
    }

    void CreateTexture(Rect screenRect) {
        camera.enabled = true;
        // The screen size is cut down to whole pixels.
        m_renderTexture = new RenderTexture((int)screenRect.width, (int)screenRect.height, 24);
        m_renderTexture.hideFlags = HideFlags.DontSave;
        camera.targetTexture = m_renderTexture;
        // The camera draws over the whole texture, whatever viewport it had before.
        camera.rect = new Rect(0, 0, 1, 1);
        target.GetComponent<RawImage>().texture = m_renderTexture;
    }

    /// <summary>
    /// Projects the four world corners to screen space and takes their bounds, so a rotated rect
    /// gives the box that encloses it. The infinities make the first corner set every bound. For a
    /// Screen Space - Camera canvas the canvas camera is used; otherwise the camera is null.
    /// </summary>
    Rect GetScreenRect(RectTransform rectTransform) {
        Vector3[] corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);
        float xmin = float.PositiveInfinity, xmax = float.NegativeInfinity, ymin = float.PositiveInfinity, ymax = float.NegativeInfinity;
        Camera cameraUi = null;
        if (canvas != null && canvas.renderMode == RenderMode.ScreenSpaceCamera) {
            cameraUi = canvas.worldCamera;
        }

        for (int i = 0; i < 4; i++) {
            Vector2 screenCoord = RectTransformUtility.WorldToScreenPoint(cameraUi, corners[i]);
            if (screenCoord.x < xmin) {
                xmin = screenCoord.x;
            }
            if (screenCoord.x > xmax) {
                xmax = screenCoord.x;
            }
            if (screenCoord.y < ymin) {
                ymin = screenCoord.y;
            }
            if (screenCoord.y > ymax) {
                ymax = screenCoord.y;
            }
        }
        return new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
    }
}
