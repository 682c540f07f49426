using UnityEngine;

public class AxelController : MonoBehaviour
{
  public Transform tireLeft, tireRight;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}

  void FixedUpdate()
  {
    // Places the axle midway between the two tires and turns it so its local forward is
    // perpendicular to the tire-to-tire line. Done in FixedUpdate so it tracks the physics-driven
    // tires.
    this.transform.position = tireLeft.position + (tireRight.position - tireLeft.position) * 0.5f;
    this.transform.rotation = Quaternion.LookRotation((tireLeft.position - tireRight.position).normalized) * Quaternion.Euler(new Vector3(0, 90, 0));
  }
}
