/*
 * Applies custom push forces between cars. Start collects the PushColliders in the scene once. On
 * each physics step, every ordered pair of colliders is first tested by bounding radius, then node
 * by node, and overlapping nodes receive horizontal forces pushing them apart. Because both (i, j)
 * and (j, i) are visited, each overlapping pair is handled twice per step.
 */
using UnityEngine;
using System.Collections.Generic;

public class CollisionManager : MonoBehaviour {

	private List<PushCollider> colliders = new List<PushCollider> ();

	// Use this for initialization
	void Start () {
        // Runs once, so colliders created after Start never take part.
        PushCollider[] list = FindObjectsOfType<PushCollider>();

        foreach (PushCollider c in list)
        {
            colliders.Add(c);
        }
	}
	
	// Update is called once per frame
	void Update () {
	}

	void FixedUpdate(){
		CheckCollision ();
	}

	private void CheckCollision(){
        for (int i = 0; i < colliders.Count; i++)
        {
            for (int j = 0; j < colliders.Count; j++)
            {
                if (i != j && Collide(colliders[i], colliders[j]))
                {
                    CheckNodes(colliders[i], colliders[j]);
                }
            }
        }
	}

	public void CheckNodes(PushCollider a, PushCollider b){
        for (int i = 0; i < a.nodes.Count; i++)
        {
            for (int j = 0; j < b.nodes.Count; j++)
            {
                // The overlap test uses each node's cached pos, while the force below uses the
                // live transform positions.
                if (Collide(a.nodes[i], b.nodes[j]))
                {
                    Vector3 offset = a.nodes[i].transform.position - b.nodes[j].transform.position;
                    float mag = offset.magnitude * 10f;
                    float colDistance = (a.nodes[i].radius + b.nodes[j].radius) * 10f;

                    // Nodes that coincide have no direction to push along.
                    if (mag == 0f) continue;

                    // Equals colDistance divided by distance.
                    float finalForce = 1f / (mag / colDistance);

					// Squares the ratio and scales it by 5: radii 1 and 1 give colDistance 20, and
					// at distance 1 mag is 10, so the ratio is 2 and the force is 2 * 2 * 5 = 20.
					finalForce *= finalForce * 5f;

					Vector3 vel1 = b.rbody.GetPointVelocity(b.nodes[j].transform.position);
					Vector3 vel2 = a.rbody.GetPointVelocity(a.nodes[i].transform.position);

					// Projecting the push direction onto the other node's velocity gives a term
					// along that velocity, which grows with how aligned the two are.
					Vector3 force1 = Vector3.Project(offset.normalized, vel1) * 55.5f;

					// Only pushes when the other node is moving toward this one along the
					// offset.
					if (Vector3.Dot (offset.normalized, vel1) < 0f) {
						force1 = Vector3.zero;
					}

					Vector3 finalVector1 = offset.normalized * finalForce + force1;
					// Zeroing y keeps pushes horizontal so collisions cannot lift or press cars
					// into the ground.
					finalVector1.y = 0f;
					Vector3 pos1 = a.nodes [i].transform.position;
					pos1.y = a.rbody.worldCenterOfMass.y;
					// The push on a is scaled by the other node's transfer, so a node with
					// transfer 0 exerts no force.
					a.rbody.AddForceAtPosition(finalVector1 * b.nodes[j].transfer, pos1);

					pos1 = b.nodes[j].transform.position;
					// Each push is applied at its own body's centre-of-mass height.
					pos1.y = b.rbody.worldCenterOfMass.y;
					// Mirrors the force on a, using a's node velocity and the reversed offset.
					Vector3 force2 = Vector3.Project(-offset.normalized, vel2) * 55.5f;

					if (Vector3.Dot (-offset.normalized, vel2) < 0f) {
						force2 = Vector3.zero;
					}

					Vector3 finalVector2 = -offset.normalized * finalForce + force2;
					finalVector2.y = 0f;
					b.rbody.AddForceAtPosition(finalVector2 * a.nodes[i].transfer, pos1);
                }
            }
        }
	}

	private bool Collide(PushCollider a, PushCollider b){
        // Compares squared distances to skip a square root; spheres that exactly touch do not
        // count.
        if ((a.transform.position - b.transform.position).sqrMagnitude < (a.radius + b.radius) * (a.radius + b.radius))
        {
            return true;
        }

		return false;
    }
    
	private bool Collide(PushColliderNode a, PushColliderNode b){
        if ((a.pos - b.pos).sqrMagnitude < (a.radius + b.radius) * (a.radius + b.radius))
        {
			return true;
		}

		return false;
	}
}
