/*
 * Raycast suspension for one wheel. On each physics step it casts down from suspensionDistance
 * above the wheel, stores the surface type and data, point and normal in contact, derives
 * compression from the hit distance, places the tire model and pushes the car's rigidbody with a
 * spring-and-damper force at the wheel. On a miss, compression is set to 1.3, which Update's 1.2
 * threshold counts as airborne time.
 */
using UnityEngine;

public class TireController : MonoBehaviour {

	public float suspensionDistance = 1f;

	public Transform tireModel;

	private float compression;

	public AnimationCurve suspensionForce;

	private Vector3 force;

	public ContactData contact = new ContactData();
	public Rigidbody rigidbody;

	public float forceMultiplier = 50f;

	public LayerMask hitMask;

	private float airTime = 0f;

	public ArcadeCarController car;


	void Awake(){
	}

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
        if(compression >= 1.2f)
        {
            airTime += Time.deltaTime;
        }
	}

	public TrackData GetTrackData(){
		return contact.data;
	}

	public TrackType GetTrackType(){
		return contact.type;
	}

	public void SetTightness(float factor){
		// A factor of 1 gives a spring strength of 62.
		forceMultiplier = 62f * factor;
	}

	public Vector3 GetNormal(){
		return contact.normal;
	}

	public float GetCompression(){
		return compression;
	}

	public void FixedUpdate(){
		// The ray starts suspensionDistance above the wheel and runs 2.5 times that length,
		// reaching 1.5 times suspensionDistance below it.
		float dist = suspensionDistance * 2.5f;
		Ray ray = new Ray (transform.position + (transform.up * suspensionDistance), -transform.up);
		RaycastHit hit;

		if(Physics.Raycast(ray, out hit, dist, hitMask)){
            TrackProperty hitProp = null;
            // A TrackProperty on the hit object overrides the per-triangle surface lookup.
            if (TrackProperty.All.ContainsKey(hit.collider.gameObject))
            {
                hitProp = TrackProperty.All[hit.collider.gameObject];
            }

            if (hitProp != null)
            {
                contact.type = hitProp.type;
            }
            else
            {
			    contact.type = TrackProperties.Shared.GetTrackType(hit.triangleIndex);
            }

			contact.data = TrackProperties.Shared.GetTrackData(contact.type);

			contact.point = hit.point;

			contact.normal = hit.normal;

			float hitBeyondRest = hit.distance - suspensionDistance;

			// Compression is 0 when the ground is at the wheel and 1 at one suspensionDistance
			// below; for d 1, a hit at 1.5 gives 0.5, and hits closer than d give negative values.
			compression = hitBeyondRest / suspensionDistance;

			// With d 1 and compression 0.5, the height is -1 + 0.5 + 0.4 = -0.1, which is then
			// clamped to between -0.6 and 0.1.
			float tireHeight = -suspensionDistance + ((1f - Mathf.Clamp(compression, 0f, 1f)) * suspensionDistance) + 0.4f;

			tireModel.transform.localPosition = new Vector3(0f, Mathf.Clamp(tireHeight, -suspensionDistance + 0.4f, 0.1f), 0f);

			if(car.engineRunning)
				tireModel.transform.localRotation *= Quaternion.Euler(new Vector3(0f, 0f, 30f));

			// Ground contact drains airTime, which Update fills while compression is at least 1.2;
			// a miss floors it back to 0.
			airTime -= Time.fixedDeltaTime;

			ApplyCompressionForce();

		}else{
			if (airTime <= 0f) {
				airTime = 0f;

			}

			float tireHeight =  Mathf.Clamp(-suspensionDistance + 0.4f, -suspensionDistance + 0.4f, 0.1f);

			compression = 1.3f;

			tireModel.transform.localPosition = new Vector3(0f, tireHeight, 0f);
		}



	}

	public float GetSuspensionAmount(){
		float amount = -suspensionDistance + ((1f - Mathf.Clamp(compression, 0f, 1f)) * suspensionDistance) + 0.4f;

		return Mathf.Clamp(amount, -suspensionDistance + 0.4f, 0.1f); 
	}

	public void ApplyCompressionForce(){
		float mass = rigidbody.mass;
		Vector3 position = transform.position;

		Vector3 up = transform.up;
		// Damping term: the wheel's velocity along the suspension axis times mass, later
		// subtracted at 1.7 times.
		Vector3 upVel = Vector3.Project (rigidbody.GetPointVelocity (contact.point), -up) * mass;

		Vector3 pushForce = contact.normal * mass * 3f;

		// Flat ground gives 1 and steeper normals less, but the clamp keeps at least half of the
		// push along the normal.
		float dot = Vector3.Dot (contact.normal, Vector3.up);

		// Spring strength falls linearly with compression, so compression above 1 gives a negative
		// force.
		float magnitude = (1f - compression) * forceMultiplier * mass;

		// After more than 0.2 s in the air the spring is 1.5 times stronger, to cushion the
		// landing.
		if (airTime > 0.2f) {
			magnitude *= 1.5f;
		}

		force = up * magnitude;

		rigidbody.AddForceAtPosition (force - upVel * 1.7f + (pushForce * 
			Mathf.Clamp(dot, 0.5f, 1f)), position);

	}
}
