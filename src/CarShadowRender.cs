/*
 * Renders the shadow models of several registered cars into one shared render texture that is laid
 * out as a square grid of cells. Cars hand in ShadowRenderItem entries through AddRenderItem. Each
 * LateUpdate drops entries whose renderer has been destroyed and rebuilds the texture and grid
 * whenever the entry count changes. It then turns each visible shadow model to match its target as
 * seen from the light, and renders the camera by hand. When the shadow setting is Off or Low,
 * LateUpdate returns at once and nothing is ever rendered.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(Camera))]
public class CarShadowRender : MonoBehaviour {
    Camera m_camera;
    RenderTexture m_renderTexture;
    public int width = 64;
    public int height = 64;
    public static CarShadowRender Instance;
    Transform light;
    int prevCount = 0;
    bool simpleShadows = false;

    public class ShadowRenderItem {
        public Renderer shadowRenderer;
        public Transform shadowMesh;
        public Transform shadowTarget;
        public CarVisibilityHelper visibilityHelper;
        public MeshRenderer shadowMeshRenderer;

        public ShadowRenderItem(Renderer shadowRenderer, Transform shadowMesh, Transform shadowTarget, CarVisibilityHelper visibilityHelper) {
            this.shadowRenderer = shadowRenderer;
            this.shadowMesh = shadowMesh;
            this.shadowTarget = shadowTarget;
            this.visibilityHelper = visibilityHelper;
            // Caches the first MeshRenderer on the shadow model or its children; LateUpdate
            // switches it on and off with the car's visibility.
            shadowMeshRenderer = shadowMesh.GetComponentInChildren<MeshRenderer>();
        }
    }

    List<ShadowRenderItem> items = new List<ShadowRenderItem>();
    
    void Awake() {
        Instance = this;
        m_camera = GetComponent<Camera>();

        m_camera.orthographic = true;
        // The orthographic half-height of 3.4 is also the unit InitItems uses to space grid cells,
        // so changing it moves every cell.
        m_camera.orthographicSize = 3.4f;
        m_camera.nearClipPlane = 0.01f;
        m_camera.farClipPlane = 8f;
        m_camera.aspect = 1f;
        m_camera.rect = new Rect(0f,0f,1f,1f);

        // shadows on off low normal high
        var settingShadows = SettingsManager.GetString("shadows");
        if (settingShadows == "Off" || settingShadows == "Low"){
            simpleShadows = true;
        }
    }

    public void AddRenderItem(ShadowRenderItem sr) {
        items.Add(sr);
    }

    void OnDestroy() {
        DestroyTexture();
    }

    void CreateTexture() {
        // The grid side is the smallest value from 1 to 4 whose square holds all items, e.g. 5
        // items give 3 (9 ≥ 5) and a 192x192 texture; 0 items give 1, and more than 16 items end
        // the loop without a break, leaving 1.
        int div = 1;
        for (int i = 1; i < 5; i++) {
            if (i*i >= items.Count) {
                div = i;
                break;
            }
        }

        m_renderTexture = new RenderTexture(width*div, height*div, 24);
        m_renderTexture.hideFlags = HideFlags.DontSave;
        m_camera.targetTexture = m_renderTexture;
        InitItems(div);

        Debug.Log ("create texture with size: "+ div);
    }

    void InitItems(int size) {
        for (int i = 0; i < items.Count; i++) {

            // Every renderer samples the same texture; the uvID and counts set below tell each
            // receiver which cell of the grid is its own.
            items[i].shadowRenderer.material.mainTexture = m_renderTexture;
            items[i].shadowRenderer.GetComponent<FastShadowReceiver.MeshShadowReceiver>().uvID = i;
            items[i].shadowRenderer.GetComponent<FastShadowReceiver.MeshShadowReceiver>().uvWidthCount = size;
            items[i].shadowRenderer.GetComponent<FastShadowReceiver.MeshShadowReceiver>().uvHeightCount = size;
            float cellScale = 1f / size;
            // The column comes from i / size and the row from i % size, and each cell spans
            // 2·orthographicSize/size units. With size 2, item 3 lands at (3.4, 3.4), and the −1.7
            // shift below moves it to (1.7, 1.7), the centre of the upper-right quarter of the
            // −3.4..3.4 view.
            float cellX = ((i / size) * (m_camera.orthographicSize) * cellScale * 2);
            float cellY = ((i % size) * (m_camera.orthographicSize) * cellScale * 2);
            float zOffset = 4f;

            // fix for edges clipping uv. I dont know how to use UV clamp to texture in Unity3.4
            Vector2 offsetFix = new Vector2(-m_camera.orthographicSize * cellScale, -m_camera.orthographicSize * cellScale);
            if (size == 1) {
                offsetFix = Vector2.zero;
            }
            else if (size == 3 || size == 5) {
                offsetFix = new Vector2(-m_camera.orthographicSize * cellScale * 2, -m_camera.orthographicSize * cellScale * 2);
            }

            items[i].shadowMesh.localPosition = new Vector3(cellX + offsetFix.x, cellY + offsetFix.y, zOffset);
            // Scaling by 1/size shrinks each model to fit its cell.
            items[i].shadowMesh.localScale = 
            Vector3.one*cellScale;
        }
    }

    /// <summary>
    /// Releases the GPU memory before destroying the texture, and clears the field so the next
    /// LateUpdate builds a new one.
    /// </summary>
    void DestroyTexture() {
        if (m_renderTexture != null) {
            m_renderTexture.Release();
            DestroyImmediate(m_renderTexture);
            m_renderTexture = null;
        }
    }

    // Update is called once per frame
    void LateUpdate () {
        if (simpleShadows) {
            return;
        }

        // Items of destroyed cars are dropped, their shadow models with them.
        for (int i = items.Count - 1; i >= 0; i--) {
            if (items[i].shadowRenderer == null) {
                Destroy(items[i].shadowMesh.gameObject);
                items.RemoveAt(i);
            }
        }

        // The grid size and each item's cell index depend on the count, so any change forces a
        // full rebuild through CreateTexture.
        if (prevCount != items.Count) {
            DestroyTexture();
            prevCount = items.Count;
        }

        if (m_renderTexture == null) {
            CreateTexture();
            // The light is looked up only when the texture is built, so it has to exist in
            // SceneReferences by the first LateUpdate.
            light = SceneReferences.Instance.CarShadowLight;
        }

        for (int i = 0; i < items.Count; i++) {
            // Hidden cars have their shadow model disabled, so the model is left out of this
            // frame's render.
            bool visible = items[i].visibilityHelper.IsVisible();
            items[i].shadowMeshRenderer.enabled = visible;

            if (visible) {
                if (items[i].shadowTarget != null) {
                    // Builds the light's frame with the target's forward as its up axis; the
                    // inverse of that frame times the target's rotation expresses the car's
                    // rotation relative to the light.
                    var lightRotation = Quaternion.LookRotation(light.forward, items[i].shadowTarget.forward);

                    if (items[i].shadowMesh != null) {
                        items[i].shadowMesh.rotation = Quaternion.Inverse(lightRotation) * items[i].shadowTarget.rotation;
                    }
                }
            }
        }
        // The camera renders on this explicit call, after all items have been positioned for the
        // frame.
        m_camera.Render();
    }

    /// <summary>
    /// Stays null until the first LateUpdate creates the texture, and again for a moment whenever
    /// the item count changes.
    /// </summary>
    public Texture mainTexture {
        get {
            return m_renderTexture;
        }
    }

    public Camera GetCamera() {
        return m_camera;
    }
}
