/*
 * Forwards left-button presses to on-screen 3D buttons. A ray from uiCamera, up to 100 units long,
 * picks a collider whose UIGenerator gets Press, and that same collider gets Release on button up,
 * wherever the pointer is by then.
 */
using UnityEngine;

public class TouchDispatcher : MonoBehaviour {
    public Camera uiCamera;
    private Collider uiCollider;

	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
        if (Input.GetMouseButtonDown(0))
        {
            RaycastHit hit;
            var ray = uiCamera.ScreenPointToRay(Input.mousePosition);
            // Every collider this ray can hit needs a UIGenerator component.
            if (Physics.Raycast(ray, out hit, 100.0f))
            {
                uiCollider = hit.collider;
                uiCollider.GetComponent<UIGenerator>().Press();
            }
        }

        if (Input.GetMouseButtonUp(0))
        {
            if (uiCollider != null)
            {
                uiCollider.GetComponent<UIGenerator>().Release();
                uiCollider = null;
            }
        }
	}
}
