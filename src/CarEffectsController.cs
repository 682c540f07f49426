/*
 * Produces the visual effects and impact sounds for one car. Start subscribes OnLand to the car's
 * landing event. FixedUpdate returns early until the car has tires and while the visibility helper
 * reports it unseen. Otherwise it caches each tire's track data and emits drift smoke, ground
 * dust, boost smoke and flame particles into the shared ParticleManager systems. Every particle
 * color goes through ColorAlpha, so SetAlpha fades the particles and the shadow together. The
 * collision handlers play hit sounds scaled by the contact speed and spawn hit particles.
 */
using UnityEngine;

public class CarEffectsController : MonoBehaviour
{
  private ArcadeCarController car;

  public TireController rearLeft, rearRight;

  public GameObject tireMarkLeft, tireMarkRight;

  public Transform fireLeft, fireRight;

  public CarShadow shadow;
  public CarVisibilityHelper visibilityHelper = null;

  /// <summary>
  /// Not read or written in the shown code; every smoke particle is emitted through the reused
  /// field p declared further down.
  /// </summary>
  private ParticleSystem.EmitParams smokeParticle;
  /// <summary>
  /// Counts only the visible, initialised steps, and the emission patterns below key off its
  /// parity.
  /// </summary>
  private int frameCount;

  private float windEffect = 0;

  private float windEffectTo = 0;
  private bool windEffectEnable = true;

  /// <summary>
  /// Filled at the start of each visible step for tires 0 to 3, so the dust loop compares against
  /// this step's surfaces.
  /// </summary>
  private TrackData[] trackData = new TrackData[4];
  /// <summary>
  /// Lifts smoke and dust half a unit above the tire contact point.
  /// </summary>
  private Vector3 groundParticleOffset = Vector3.up * 0.5f;

  void Start ()
  {
    car = GetComponent<ArcadeCarController>();
    car.OnLand += OnLand;
	}

	void OnDestroy ()
	{
    Destroy(tireMarkLeft);
    Destroy(tireMarkRight);
	}

	void Update ()
  {
	}

  /// <summary>
  /// Multiplies every particle alpha; 1 leaves colors as authored.
  /// </summary>
  private float alpha = 1;

  public void SetAlpha(float a)
  {
    shadow.SetAlpha(a);
    alpha = a;
  }

  /// <summary>
  /// Color is a struct, so only the returned copy is changed; with alpha 0.5 a color of alpha 0.8
  /// comes back as 0.4.
  /// </summary>
  public Color ColorAlpha(Color c)
  {
    c.a *= alpha;

    return c;
  }

  /// <summary>
  /// Reused for each emission, so every field that matters is reassigned before each Emit call.
  /// </summary>
  ParticleSystem.Particle p;

  void FixedUpdate ()
  {
    // The loop below reads tires 0 to 3, so it needs all of them in place once this check passes.
    if(car.tires.Count == 0)
    {
      //not inited
      return;
    }
    if(visibilityHelper == null || !visibilityHelper.IsVisible()){
      return;
    }

    frameCount ++;
    var carVelocity = car.carRigidBody.velocity;

    for (int i = 0; i < 4; i++)
    {
      trackData[i] = car.tires[i].GetTrackData();
    }

    if(car.engineRunning)
    {
      // Local player cars ignore the smoke budget, so the player's own car always smokes.
      if(ParticleManager.Instance.CanEmitSmoke() || (car.IsPlayer() && car.IsLocal()))
      {
        if(car.IsDrifting())
        {
          // Emits on every even step and on 4 in 10 odd steps, since Random.Range with ints
          // excludes 10.
          if(frameCount % 2 == 0 || Random.Range(0, 10) > 5)
          {
            // A rear tire smokes only while its compression reads under 1.2 and it is over a
            // surface with track data; the color is a random blend of that surface's two drift
            // colors.
            if (rearLeft.GetCompression() < 1.2f && rearLeft.GetTrackData() != null)
            {
              p.position = rearLeft.contact.point + groundParticleOffset;
              p.velocity = carVelocity * 0.1f;
              float t = Random.Range(0.4f, 0.6f);
              p.lifetime = t;
              p.startLifetime = t;
              p.startSize = Random.Range(2f, 4f);
              p.rotation = Random.Range(0f, 360f);
              p.angularVelocity = Random.Range(0f, 360f);
              p.randomSeed = 0;
              p.startColor = ColorAlpha(Color.Lerp(rearLeft.GetTrackData().driftColor1, rearLeft.GetTrackData().driftColor2, Random.Range(0f, 1f)));

              ParticleManager.Instance.smokeParticles.Emit(p);
            }

            if (rearRight.GetCompression() < 1.2f && rearRight.GetTrackData() != null)
            {
              p.position = rearRight.contact.point + groundParticleOffset;
              p.velocity = carVelocity * 0.1f;
              float t = Random.Range(0.4f, 0.6f);
              p.lifetime = t;
              p.startLifetime = t;
              p.startSize = Random.Range(2f, 4f);
              p.rotation = Random.Range(0f, 360f);
              p.angularVelocity = Random.Range(0f, 360f);
              p.randomSeed = 0;
              p.startColor = ColorAlpha(Color.Lerp(rearRight.GetTrackData().driftColor1, rearRight.GetTrackData().driftColor2, Random.Range(0f, 1f)));

              ParticleManager.Instance.smokeParticles.Emit(p);
            }
          }
        }

        TireController tire = null;
        for (int i = 0; i < car.tires.Count; i++)
        {
          // While drifting, the first two tires are skipped by the dust loop.
          if(car.IsDrifting() && i < 2)
          {
            continue;
          }

          // Passes on one step in four, and otherwise 14 in 20 times, since Random.Range(0, 20)
          // yields 0 to 19.
          if(frameCount % 4 == 1 || Random.Range(0, 20) > 5)
          {
            tire = car.tires[i];
            if (tire.GetCompression() < 1.2f && trackData[i] != null)
            {
              // On surfaces other than OFFROAD, 4 in 10 candidate emissions are dropped,
              // so only that surface throws the full amount of dust.
              if(trackData[i].type != TrackType.OFFROAD && Random.Range(0, 10) > 5) continue;
              p.position = tire.contact.point + groundParticleOffset;
              p.velocity = carVelocity * 0.2f;
              float t = Random.Range(0.3f, 0.4f);
              p.lifetime = t;
              p.startLifetime = t;
              p.startSize = Random.Range(1.5f, 2f);
              p.rotation = Random.Range(0f, 360f);
              p.angularVelocity = Random.Range(0f, 360f);
              p.randomSeed = 0;
              p.startColor = ColorAlpha(trackData[i].normalColor);

              ParticleManager.Instance.smokeParticles.Emit(p);
            }
          }
        }
      }

      if(car.IsBoosting())
      {
        // Boost smoke comes on odd steps only, one grey puff per exhaust with its own random grey
        // and alpha.
        if(frameCount % 2 == 1){

          var smokeGrey = Random.Range(0.15f, 0.35f);
          var particleAlpha = Random.Range(0.4f, 0.9f);

          p.position = fireLeft.position;
          p.velocity = transform.right * Random.Range(-5f, 5f);
          float t = Random.Range(0.2f, 0.35f);
          p.lifetime = t;
          p.startLifetime = t;
          p.startSize = Random.Range(2f, 2.5f);
          p.rotation = Random.Range(0f, 360f);
          p.angularVelocity = Random.Range(0f, 180f);
          p.startColor = ColorAlpha(new Color(smokeGrey, smokeGrey, smokeGrey, particleAlpha));

          ParticleManager.Instance.smokeParticles.Emit(p);

          p.position = fireRight.position;
          p.velocity = transform.right * Random.Range(-5f, 5f);
          t = Random.Range(0.2f, 0.35f);
          p.lifetime = t;
          p.startLifetime = t;
          p.startSize = Random.Range(2f, 2.5f);
          p.rotation = Random.Range(0f, 360f);
          p.angularVelocity = Random.Range(0f, 180f);
          smokeGrey = Random.Range(0.15f, 0.35f);
          particleAlpha = Random.Range(0.4f, 0.9f);

          p.startColor = ColorAlpha(new Color(smokeGrey, smokeGrey, smokeGrey, particleAlpha));

          ParticleManager.Instance.smokeParticles.Emit(p);
        }

        //orange particles
        var emit = new ParticleSystem.EmitParams();
        var r = UnityEngine.Random.Range(5f, 8f);
        var eulerAngles = fireLeft.rotation.eulerAngles;

        emit.position = fireLeft.transform.position;
        // Negating the pitch and adding 180 degrees of yaw points the flame opposite the exhaust
        // transform's forward, keeping its roll.
        emit.rotation3D = new Vector3(-eulerAngles.x, eulerAngles.y + 180, eulerAngles.z);
        // The flame takes 60% of the body's velocity at the exhaust, so it trails the car instead
        // of being left behind.
        emit.velocity = car.carRigidBody.GetPointVelocity(fireLeft.position) * 0.6f;
        emit.ResetAxisOfRotation();
        ParticleManager.Instance.turboParticles.Emit(emit, 1);

        eulerAngles = fireRight.rotation.eulerAngles;
        emit.position = fireRight.transform.position;
        emit.rotation3D = new Vector3(-eulerAngles.x, eulerAngles.y + 180, eulerAngles.z);
        emit.ResetAxisOfRotation();
        r = UnityEngine.Random.Range(5f, 8f);
        emit.velocity = car.carRigidBody.GetPointVelocity(fireRight.position) * 0.6f;

        ParticleManager.Instance.turboParticles.Emit(emit, 1);
      }
    }
  }

  public void LateUpdate()
  {
    if(visibilityHelper == null || !visibilityHelper.IsVisible()){
      return;
    }

    if(shadow != null)
    {
      // Looks the receiver up each frame, so the shadow object must carry a MeshShadowReceiver.
      shadow.GetComponent<FastShadowReceiver.MeshShadowReceiver>().UpdateReceiver();
    }
  }

  public void OnLand(float airTime)
  {
    // Air time is clamped to 0 to 1 for the landing volume, so falls of a second or more play at
    // full strength.
    car.carSounds.PlayLandingHit(Mathf.Clamp01(airTime));
  }

  public void OnCollisionEnter(Collision col)
  {
    if(visibilityHelper == null || !visibilityHelper.IsVisible()){
      return;
    }
    // Only the first contact point is used for the sound and particles.
    int collidedLayer = col.contacts[0].otherCollider.gameObject.layer;

    Vector3 velocity = car.carRigidBody.GetPointVelocity(col.contacts[0].point);
    if (collidedLayer == LayerMask.NameToLayer("Players"))
    {
      // Volume is 0.4 of the contact speed over max speed, so it reaches 1 only at 2.5 times max
      // speed; at max speed it is 0.4.
      car.carSounds.PlayCarHit(Mathf.Clamp01(velocity.magnitude * 0.4f / car.GetMaxSpeed()));
    }
    else if (collidedLayer == LayerMask.NameToLayer("Ground"))
    {
      car.carSounds.PlayWorldHit(Mathf.Clamp01(velocity.magnitude * 0.4f / car.GetMaxSpeed()));
    }
    else
    {
      car.carSounds.PlayWorldHit(Mathf.Clamp01(velocity.magnitude * 0.4f / car.GetMaxSpeed()));
    }

    // The particle direction is 80% contact normal and 20% opposite the car's motion at the
    // contact point.
    Vector3 dir = Vector3.Lerp(-velocity.normalized, col.contacts[0].normal, 0.8f);

    ParticleManager.Instance.HitParticles(col.contacts[0].point, dir, velocity);
  }

  public void OnCollisionStay(Collision col)
  {
    if(visibilityHelper == null || !visibilityHelper.IsVisible()){
      return;
    }
    // Scraping particles come only while the engine runs, unlike the first impact above.
    if(!car.engineRunning){
      return;
    }

    Vector3 velocity = car.carRigidBody.GetPointVelocity(col.contacts[0].point);

    Vector3 dir = Vector3.Lerp(-velocity.normalized, col.contacts[0].normal, 0.8f);

    ParticleManager.Instance.HitParticles(col.contacts[0].point, dir, velocity);
  }
}
