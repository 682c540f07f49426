using UnityEngine;

/// <summary>
/// Tracks renderer visibility through Unity's OnBecameVisible and OnBecameInvisible callbacks; it
/// starts out visible.
/// </summary>
public class CarVisibilityHelper : MonoBehaviour {

    private bool visible = true;
    
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	}

    void OnBecameVisible()
    {
        visible = true;
    }

    void OnBecameInvisible()
    {
        visible = false;
    }

    public bool IsVisible()
    {
        return visible;
    }
}
