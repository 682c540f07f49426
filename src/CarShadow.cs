/*
 * Projects a shadow under one car. Awake removes the object when the "shadows" setting is "Off".
 * Start finds the car's 64-pixel cell in the shadow sprite sheet, registers with the parent car
 * components and CarShadowRender, detaches itself, and passes the cell index and grid size to the
 * mesh receiver. Update then keeps the projector behind the car along a light direction bent
 * slightly toward straight down, and refreshes the renderer when the car's visibility flips.
 */
using UnityEngine;

public class CarShadow : MonoBehaviour {

	public Transform car;
	public Transform projector;

	public float projectorDistance = 6f;

    public GameObject shadowModel;

    public Transform light;
    private CarVisibilityHelper carVisibility;

    private new Renderer renderer;

    private float alpha = 1f;

    private bool visible = false;

    private bool shadowEnabled = true;

    void Awake()
    {
        string s = SettingsManager.GetString("shadows");
        if (s == "Off")
        {
            // Destroy only takes effect at the end of the frame, and the cleared flag keeps Update
            // from doing work in the meantime.
            shadowEnabled = false;
            Destroy(gameObject);
            return;
        }
    }

	// Use this for initialization
	void Start () {
        renderer = GetComponent<Renderer>();

        Sprite s = GetComponentInParent<ArcadeCarController>().carValues.shadowSprite;

        int spriteCountX = s.texture.width / 64;
        int spriteCountY = s.texture.height / 64;
        // Cells are numbered row by row from the texture's bottom-left; for a 256x256 sheet (4x4
        // cells), a rect at x 128, y 64 gives 1 * 4 + 2 = 6.
        int uvID = (int)(s.textureRect.y / 64f * spriteCountX) + (int)(s.textureRect.x / 64f);

        renderer.sharedMaterial.mainTexture = s.texture;

        GetComponentInParent<ArcadeCarController>().shadow = this;
        carVisibility = GetComponentInParent<CarEffectsController>().visibilityHelper;
        UpdateVisibility();
        // Unparenting must come after the GetComponentInParent calls above, which would no longer
        // find the car; afterwards the projector is positioned by hand in Update.
        transform.parent = null;
        shadowModel.transform.parent = CarShadowRender.Instance.transform;

        // Without scene references, light keeps its Inspector value and the receiver never gets
        // its mesh or cell settings.
        if (SceneReferences.Instance != null)
        {
            light = SceneReferences.Instance.CarShadowLight;
            FastShadowReceiver.MeshShadowReceiver receiver = GetComponent<FastShadowReceiver.MeshShadowReceiver>();
            receiver.meshTransform = SceneReferences.Instance.MeshTransform;
            receiver.meshTree = SceneReferences.Instance.MeshTree;

            receiver.uvID = uvID;
            receiver.uvWidthCount = spriteCountX;
            receiver.uvHeightCount = spriteCountY;
        }

        CarShadowRender.Instance.AddRenderItem(new CarShadowRender.ShadowRenderItem(GetComponent<Renderer>(), shadowModel.transform, car.transform, carVisibility));
	}

    public void UpdateVisibility()
    {
        visible = carVisibility.IsVisible();
        GetComponent<MeshRenderer>().enabled = visible;
    }

    public bool IsVisible()
    {
        // carVisibility is only set in Start, so before then the shadow counts as visible.
        if (carVisibility == null)
        {
            return true;
        }
        return carVisibility.IsVisible();
    }

    public void SetAlpha(float a)
    {
        alpha = a;
    }
	
	// Update is called once per frame
    void Update()
    {
        if (shadowEnabled)
        {
            float dist = Vector3.Distance(car.position, renderer.bounds.center + new Vector3(0f, renderer.bounds.extents.y, 0f));
            float a = Mathf.Clamp(1f - (dist / 10f), 0.1f, 1f);

            // Rotates 20% of the way from the light's direction toward straight down, so a low
            // light still casts the shadow under the car.
            Vector3 lightForward = Vector3.Slerp(light.forward, -Vector3.up, 0.2f);

            projector.position = car.position - (lightForward * projectorDistance);
            // Using car.forward as the up vector keeps the projected shadow turned with the car's
            // heading.
            projector.rotation = Quaternion.LookRotation(lightForward, car.forward);

            if (visible != carVisibility.IsVisible())
            {
                UpdateVisibility();
            }
        }
    }

}
