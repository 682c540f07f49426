/*
 * Provides a scene-wide point, through the static Instance set in Awake, for emitting collision
 * sparks and smoke, and for limiting smoke as the smoke system fills up.
 */
using UnityEngine;

public class ParticleManager : MonoBehaviour {

    public ParticleSystem collisionParticles;
    public ParticleSystem smokeParticles;
    public ParticleSystem turboParticles;
    public int maxSmokeCount = 150; 

    public static ParticleManager Instance = null;

    void Awake() {
        Instance = this;
    }

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	    
	}

    /// <summary>
    /// Smoke is always allowed below half of maxSmokeCount, allowed 8 times in 10 below three
    /// quarters, and 5 times in 10 above that (Random.Range on ints excludes 10). With the default
    /// of 150: always below 75, 80% below 112.5, then 50%.
    /// </summary>
    public bool CanEmitSmoke(){
        int count = smokeParticles.particleCount;
        if (count < maxSmokeCount * 0.5f){
            return true;
        }
        if (count < maxSmokeCount * 0.75f) {
            return (Random.Range(0, 10) < 8);
        }
        return (Random.Range(0, 10) < 5);
    }

    public void HitParticles(Vector3 position, Vector3 forward, Vector3 velocity) {
        var insideSphere = Random.insideUnitSphere;
        forward = Random.insideUnitSphere.normalized;

        var ep = new ParticleSystem.EmitParams();
        ep.position = position;
        // A spark flies at 6–12 units per second in a random direction and also carries 40% of the
        // given velocity; it is turned to face where it flies.
        ep.velocity = forward * Random.Range(6f, 12f) + velocity * 0.4f;
        ep.rotation3D = Quaternion.LookRotation(ep.velocity.normalized).eulerAngles;
        ep.startSize = Random.Range(0.25f, 0.32f);
        ep.startLifetime = Random.Range(0.4f, 0.6f);
        ep.startColor = Color.yellow;

        collisionParticles.Emit(ep, 1);

        // The integer range is 0–4, so about one hit in five also emits a grey smoke puff.
        if (Random.Range(0, 5) == 3) {
            var p = new ParticleSystem.Particle();
            p.position = position;
            p.velocity = velocity * 0.4f;
            float life = Random.Range(0.2f, 0.3f);
            // Setting lifetime equal to startLifetime makes the puff start at its full age, living
            // 0.2–0.3 seconds.
            p.lifetime = life;
            p.startLifetime = life;
            p.startSize = Random.Range(1f, 2f);
            p.rotation = Random.Range(0f, 360f);
            p.angularVelocity = Random.Range(0f, 360f);
            p.randomSeed = 0;
            p.startColor = new Color(0.5f, 0.5f, 0.5f);
            smokeParticles.Emit(p);
        }
    }
}
