/*
 * Simulates an arcade racing car on a Unity Rigidbody and keeps its race, boost and drift state.
 * FixedUpdate runs a fixed sequence each physics step: grounded check, velocity snapshot, steering
 * smoothing, stuck and off-road reset timers, acceleration, air or ground handling, sideways
 * friction, drift detection, speed limiting, steering torque and body tilt. Update tracks the
 * car's index along the default spline, fills the boost meter while drifting and drains it while
 * boosting. Drift, boost, sleep, wake and upgrade changes are sent to other clients through Photon
 * RPCs, and the receiving side only sets flags. Static race events hand a finished car to AI
 * control, and CompareTo orders cars by race progress.
 */
using UnityEngine;
using System.Collections.Generic;
using SimpleJson;

/// <summary>
/// Sorting a list of these cars puts the one with the most race progress first, because CompareTo
/// returns -1 when this car is further along.
/// </summary>
public class ArcadeCarController : MonoBehaviour, System.IComparable<ArcadeCarController>
{
    public Transform model;

    /// <summary>
    /// Index 0 supplies the tyre material, and indices 2 and 3 are rotated together as the steering
    /// front wheels, so the list needs at least four entries. The per-tyre averages divide by
    /// Count.
    /// </summary>
    public List<TireController> tires = new List<TireController>();

    [System.NonSerialized]
    public List<TireMarkGenerator> TireMarkGenerators = new List<TireMarkGenerator>();

    /// <summary>
    /// Scales the sideways friction force. OnGroundUpdate eases it toward 1 and OnAirUpdate eases
    /// it toward 0, so grip fades in the air and returns after landing.
    /// </summary>
    [System.NonSerialized] public float frictionMultiplier = 1f;
    private float particleAlpha = 1f;

    /// <summary>
    /// Applies the given alpha to the colours stored by InitMaterials, not to the current colours,
    /// so repeated calls do not compound. For example, SetAlpha(0.5f) twice still leaves half the
    /// default alpha. The materials are null unless InitMaterials ran in ghost playback mode, and
    /// then only the component calls run. Effects receive half the alpha.
    /// </summary>
    public void SetAlpha(float a)
    {
        particleAlpha = a;
        if (modelMaterial != null)
        {
            modelMaterial.SetColor("_Color", new Color(defaultColor.r, defaultColor.g, defaultColor.b, defaultColor.a * a));
        }

        if (tyreMaterial != null)
        {
            tyreMaterial.SetColor("_Color", new Color(defaultTyreColor.r, defaultTyreColor.g, defaultTyreColor.b, defaultTyreColor.a * a));
        }

        GetComponent<MultiplayerCar>().SetAlpha(a);
        GetComponent<CarEffectsController>().SetAlpha(a * 0.5f);
    }

    public enum CarType
    {
        GHOST,
        BOT,
        PLAYER,
        MULTIPLAYER,
    }

    /// <summary>
    /// Chooses the behaviour branches below: bots get rubber-band speed, ghosts and bots are woken
    /// automatically after Sleep, and only the player gets camera shake and the local profile name.
    /// </summary>
    public CarType carType = CarType.PLAYER;

    public CarProperties carProperties { get; private set; }
    public Rigidbody carRigidBody { get; protected set; }

    public LapCheck lapCheck { get; private set; }
    public CarInputController input { get; private set; }
    public GhostRecorder ghost { get; private set; }
    public MultiplayerCar multiplayerCar { get; private set; }

    /// <summary>
    /// When false, FixedUpdate only removes horizontal motion and spin through VelocityClamp.
    /// </summary>
    public bool engineRunning;
    /// <summary>
    /// Soft stop: LimitSpeed eases maxSpeed to zero and clears engineRunning once speed drops below
    /// 0.1, while acceleration and steering are skipped.
    /// </summary>
    private bool stopping;
    private float groundTime;
    private float airTime;

    /// <summary>
    /// Raw steering from the input controller. It is summed with steeringOffset and smoothed into
    /// steering in FixedUpdate.
    /// </summary>
    [System.NonSerialized] public float steeringInput;
    /// <summary>
    /// Rebuilt by CheckTires each grounded step from tyres on DEFAULT ground. While airborne it
    /// keeps its last grounded value.
    /// </summary>
    [System.NonSerialized] public float steeringOffset;
    [System.NonSerialized] public float steering;
    [System.NonSerialized] public CarShadow shadow;
    [System.NonSerialized] public CarSoundController carSounds;
    /// <summary>
    /// Current sideways grip. FixedUpdate eases it toward sideWaysFrictionMultTo at 1.875 per
    /// second, so changes between normal and drift friction are gradual.
    /// </summary>
    [System.NonSerialized] public float sideWaysFrictionMult = 0f;
    [System.NonSerialized] public float sideWaysFrictionMultTo = 0f;
    private Material modelMaterial;
    private Material tyreMaterial;
    private Color defaultColor;
    private Color defaultTyreColor;

    /// <summary>
    /// Counts the first three seconds after StartCar. When it crosses 3, the name label of a local
    /// PLAYER or BOT car is hidden.
    /// </summary>
    private float nameTimer;

    private float velocityMagnitude;
    private float velocityMagnitudeXZ;
    /// <summary>
    /// Ratio of sideways speed to total speed, from 0 for straight-line motion to 1 for pure
    /// sliding. It is computed in UpdateVelocity.
    /// </summary>
    private float sidewaysSpeed = 0f;

    /// <summary>
    /// Guards the InitPhysics call in Start. OnEnable calls InitPhysics on every activation
    /// regardless.
    /// </summary>
    private bool physicsInited = false;

    private Vector3 velocity = Vector3.zero;
    private Vector3 velocityXZ = Vector3.zero;
    private Vector3 velocityNormalized = Vector3.zero;
    private Vector3 velocityXZNormalized = Vector3.zero;

    /// <summary>
    /// Nearest default-spline point, found by CheckSpline with a search that starts from the
    /// previous value. Reset to 0 on each finished lap, so that GetRaceProgress stays increasing.
    /// </summary>
    public int lastSplineIndex { get; private set; }

    private float driftTimerThreshold = 0.15f; // How much time till drift cancels completely?
    private float boostPerSecond = 0.1f; // How much boost you get every second
    public float boostAmount { get; private set; } // How much boost you have?
    [Range(0,1)] public float boostBar = 0.33f; // How much boost is required to initiate boost
    public bool boosting = false;

    public float stayStillToReset = 2f; // How much time it takes for car to reset when it is still
    public float OffroadToReset = 2f; // How much time it takes for car to reset when driving offroad
    [Range(-100, 100)]
    public int ResetOffset = -20; // How many points forward to offset back to road

    public static event System.Action<ArcadeCarController> CarDestroyed;

    public event System.Action OnBoostStart;
    public event System.Action OnBoostEnd;
    public event System.Action<float> OnLand;
    public event System.Action OnLiftedFromGround;
    public event System.Action OnDriftStarted;
    public event System.Action OnDriftEnded;
    public static event System.Action<ArcadeCarController> OnTeleportToCheckpoint;
    public static event System.Action<ArcadeCarController> OnResetToRoad; // If car needs to be forcefully reset to road
    public static event System.Action<PhotonPlayer, ArcadeCarController> MultiplayerCarInstantiated;

    /// <summary>
    /// Set directly by StopCar, ResetToRoad, Reset and the SetDrift RPC. Only OnDriftStart and
    /// OnDriftEnd also change friction and raise events.
    /// </summary>
    private bool drifting = false;
    private bool grounded = false;
    private float driftTimer = 0f;

    public StoredCar carValues;
    /// <summary>
    /// Distance, in spline units, at which GetDistanceToFirstScalar reaches its full magnitude of
    /// 1.
    /// </summary>
    public int RubberBandThreshold = 200;
    /// <summary>
    /// Dead zone used for bot speed. Gaps up to this distance give a rubber-band scalar of 0.
    /// </summary>
    public int RubberBandMinimum = 50;
    /// <summary>
    /// Last rubber-band scalar for a bot, in the range -1 to 1. It is positive when the player car
    /// has more progress than this bot.
    /// </summary>
    public float distanceToPlayer;

    private PhotonView photonView;
    private float stayStillTimer = 0f;
    /// <summary>
    /// boostAmount level at which the current boost ends. Set by StartCar to boostAmount minus
    /// boostBar, so each boost consumes exactly boostBar.
    /// </summary>
    private float stopBoost = 0f;
    private float offroadTimer = 0f;

    public CarProperties.Values upgradeLevels { get; private set; }

    /// <summary>
    /// Caches sibling components and zeroes every upgrade level it sets, so Start derives base
    /// stats unless SetUpgrades ran first. The race and lap events are static, so the handlers
    /// subscribed here must be removed in OnDestroy, or destroyed cars would keep receiving them.
    /// </summary>
    public void Awake()
    {
        carProperties = GetComponent<CarProperties>();
        carRigidBody = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();

        input = GetComponent<CarInputController>();
        ghost = GetComponent<GhostRecorder>();
        lapCheck = GetComponent<LapCheck>();
        multiplayerCar = GetComponent<MultiplayerCar>();

        this.upgradeLevels = new CarProperties.Values();
        this.upgradeLevels.acceleration = 0f;
        this.upgradeLevels.normalMaxSpeed = 0f;
        this.upgradeLevels.boostMaxSpeed = 0f;
        this.upgradeLevels.turnSpeed = 0f;
        this.upgradeLevels.normalfriction = 0f;
        this.upgradeLevels.driftFriction = 0f;
        this.upgradeLevels.boostPerSecond = 0f;

        Race.OnRaceEnd += OnRaceEnd;
        Race.OnPlayerFinished += OnPlayerFinished;
        LapCheck.OnFinishedLap += OnFinishedLap;
    }

    /// <summary>
    /// Lap events fire for every car, so the handler filters for this car. Resetting the index
    /// keeps progress continuous: with N points, the last point of lap L is L*N+N-1, and the start
    /// of the next lap is (L+1)*N.
    /// </summary>
    void OnFinishedLap(ArcadeCarController car, int lap, float time)
    {
        if(car == this)
        {
            lastSplineIndex = 0;
        }
    }

    /// <summary>
    /// Only the local player's car is handed to AI when it finishes. Other cars switch when the
    /// whole race ends.
    /// </summary>
    void OnPlayerFinished(ArcadeCarController car, float totalTime)
    {
        if(car == this && car.IsPlayer())
        {
            SwitchToAI();
        }
    }

    /// <summary>
    /// Besides unsubscribing, destroys the shadow and tyre-mark objects explicitly along with the
    /// car, then announces the destruction through the static event.
    /// </summary>
    void OnDestroy()
    {
        Race.OnRaceEnd -= OnRaceEnd;
        Race.OnPlayerFinished -= OnPlayerFinished;
        LapCheck.OnFinishedLap -= OnFinishedLap;

        if(shadow != null)
        {
            Destroy(shadow.gameObject);
        }

        for(int i = 0; i < TireMarkGenerators.Count; i++)
        {
            if(TireMarkGenerators[i] != null)
            {
                Destroy(TireMarkGenerators[i].gameObject);
            }
        }

        if(CarDestroyed != null)
        {
            CarDestroyed(this);
        }
    }

    /// <summary>
    /// Fraction of the lap covered, from 0 to 1, as index divided by (point count - 1). For
    /// example, index 99 of 200 points gives 99/199 ≈ 0.497. The float cast avoids integer
    /// division. The parameter is not read.
    /// </summary>
    public float GetRoadT(bool recalculate = false)
    {
        return (float) this.lastSplineIndex / (SceneReferences.Instance.DefaultSpline.RealPoints.Count - 1);
    }

    void OnRaceEnd()
    {
        SwitchToAI();
    }

    /// <summary>
    /// Only ghost playback cars cache materials. The body uses .material, which gives this renderer
    /// its own copy. The tyre uses sharedMaterial, so alpha changes reach every renderer sharing
    /// it. Must run before SetAlpha to have any effect.
    /// </summary>
    public void InitMaterials()
    {
        if (this.ghost.mode == GhostRecorder.GhostMode.Playback)
        {
            this.modelMaterial = this.model.GetComponentInChildren<MeshRenderer>().material;
            this.tyreMaterial = this.tires[0].GetComponentInChildren<MeshRenderer>().sharedMaterial;

            this.defaultColor = this.modelMaterial.GetColor("_Color");
            this.defaultTyreColor = this.tyreMaterial.GetColor("_Color");
        }
    }

    /// <summary>
    /// Outside a connected Photon room every car counts as local, so single-player bots and ghosts
    /// run the full simulation. Inside a room, only the owning client simulates.
    /// </summary>
    public bool IsLocal()
    {
        if (PhotonNetwork.connected == false || PhotonNetwork.room == null)
            return true;

        return photonView.isMine;
    }

    public bool IsPlayer()
    {
        return this.carType == CarType.PLAYER;
    }

    public bool IsGhost()
    {
        return this.carType == CarType.GHOST;
    }

    public bool IsBot()
    {
        return this.carType == CarType.BOT;
    }

    [PunRPC]
    public void SetUpgrades(CarProperties.Values values)
    {
        this.upgradeLevels = values;

        if (PhotonNetwork.room != null && this.photonView.isMine)
        {
            this.photonView.RPC("SetUpgrades", PhotonTargets.Others, values);
        }

		Debug.Log("Upgrades set for " + name);
		Debug.Log(
			$"acceleration: {values.acceleration}, normalMaxSpeed: {values.normalMaxSpeed}, boostMaxSpeed: {values.boostMaxSpeed}, turnSpeed: {values.turnSpeed}, normalfriction: {values.normalfriction}, driftFriction: {values.driftFriction}, boostPerSecond: {values.boostPerSecond}, offroad: {values.offroad}");
    }

    /// <summary>
    /// Sends this car's upgrades directly to a newly joined player so they also receive the values
    /// sent earlier.
    /// </summary>
    public virtual void OnPhotonPlayerConnected(PhotonPlayer newPlayer)
    {
        this.photonView.RPC("SetUpgrades", newPlayer, this.upgradeLevels);
    }

    /// <summary>
    /// Returns the angle between the car's forward direction and its travel direction, made
    /// negative when the travel direction leans toward transform.right. For example, a drift
    /// sliding 30° to the right gives -30. Returns 0 when not drifting.
    /// </summary>
    private float GetDriftAngle()
    {
        // on horizontal plane cross product returns just Y value, so if velocity direction is on left of transform forward, this value is negative
        var signedAngle = transform.right.x * velocityNormalized.x + transform.right.z * velocityNormalized.z;
        return this.IsDrifting() ? Vector3.Angle(transform.forward, this.velocityNormalized) * (signedAngle > 0 ? -1 : 1) : 0f;
    }

    /// <summary>
    /// Current speed cap, eased by LimitSpeed toward maxSpeedTo times the situational multiplier.
    /// </summary>
    private float maxSpeed = 0f;
    private float maxSpeedTo = 0f;

    /// <summary>
    /// maxSpeedTo is the unmultiplied base cap. LimitSpeed applies drift, boost, track, rubber-band
    /// and finish multipliers on top of it.
    /// </summary>
    private void Start()
    {
        // Grab saved upgrade values here and apply them
        this.maxSpeedTo = this.carProperties.GetNormalMaxSpeed(this.upgradeLevels.normalMaxSpeed);
        this.maxSpeed = this.maxSpeedTo;

        this.sideWaysFrictionMultTo = this.carProperties.GetNormalFriction(this.upgradeLevels.normalfriction);

        this.boostPerSecond = this.carProperties.GetBoostPerSecond(this.upgradeLevels.boostPerSecond);

        if (!this.physicsInited)
        {
            this.physicsInited = true;

            this.InitPhysics();
        }
    }

    public PhotonView GetPhotonView()
    {
        return this.photonView;
    }

    /// <summary>
    /// Hides the shadow and tyre marks together with the car.
    /// </summary>
    private void OnDisable()
    {
        if (this.shadow != null)
        {
            this.shadow.gameObject.SetActive(false);
        }

        for(int i = 0; i < TireMarkGenerators.Count; i++)
        {
            if(TireMarkGenerators[i] != null)
            {
                TireMarkGenerators[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Re-applies the centre of mass and inertia tensor on every activation, and shows the helper
    /// objects again.
    /// </summary>
    private void OnEnable()
    {
        this.InitPhysics();

        if (this.shadow != null)
        {
            this.shadow.gameObject.SetActive(true);
        }

        for(int i = 0; i < TireMarkGenerators.Count; i++)
        {
            if(TireMarkGenerators[i] != null)
            {
                TireMarkGenerators[i].gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// ResetCenterOfMass must come first, otherwise repeated calls would stack the -1.2 drop (two
    /// calls would give -2.4). The fixed inertia tensor replaces the one Unity computes from the
    /// colliders.
    /// </summary>
    public void InitPhysics()
    {
        this.GetComponent<Rigidbody>().ResetCenterOfMass();
        this.GetComponent<Rigidbody>().centerOfMass += new Vector3(0f, -1.2f, 0f);
        this.GetComponent<Rigidbody>().inertiaTensor = new Vector3(14.3f, 20.8f, 8.5f);
    }

    /// <summary>
    /// Converts the progress gap to a distance by multiplying spline points by PointInterval. The
    /// distance is positive when targetCar is ahead. The result is mapped to a value from -1 to 1.
    /// With threshold 200 and minimum 50, a gap of 125 gives (125-50)/150 = 0.5. Without the
    /// minimum it gives 125/200 = 0.625. Returns 0 for the car itself or an empty car list.
    /// </summary>
    private float GetDistanceToFirstScalar(ArcadeCarController targetCar, bool useMinimum)
    {
        // Check if bots are first
        if (GameManager.Instance.Cars.Count > 0 && targetCar != this)
        {
            float distance = (targetCar.GetRaceProgress() - this.GetRaceProgress()) * SceneReferences.Instance.DefaultSpline.PointInterval;
            int rubberBandMinimum = useMinimum == false ? 0 : RubberBandMinimum;

            if (useMinimum && Mathf.Abs(distance) <= RubberBandMinimum)
                return 0f;

            int range = RubberBandThreshold - rubberBandMinimum;
            return Mathf.Clamp01((Mathf.Abs(distance) - rubberBandMinimum) / range) * Mathf.Sign(distance);
        }

        return 0f;
    }

    /// <summary>
    /// CheckSpline runs for every car, including remote ones, so progress and ordering stay
    /// current. Boost and name-label logic only run on the local copy.
    /// </summary>
    private void Update()
    {
        this.CheckSpline();

        if (!this.IsLocal())
            return;

        if (this.engineRunning)
        {
            if (this.nameTimer < 3f)
            {
                this.nameTimer += Time.deltaTime;
                if (this.nameTimer >= 3f)
                {
                    if (this.carType != CarType.GHOST && this.carType != CarType.MULTIPLAYER)
                    {
                        this.GetComponent<MultiplayerCar>().PlayerName.gameObject.SetActive(false);
                    }
                }
            }
        }

        // Drifting fills the boost meter. The rubber band ranges from -0.5 to 2.5: 1 + 1.5 times
        // the scalar against the first car in the list. A car 100 units behind with threshold 200
        // gets 1.75, and a car far ahead can even lose boost.
        if (this.drifting)
        {
            // Use rubberband to make catching up easier by drifting more
            // Determines how much you should accelerate boost bar
            float rubberBand = 1f;
            if (this.ghost.mode != GhostRecorder.GhostMode.Playback && GameManager.Instance.Cars.Count > 0)
            {
                rubberBand += this.GetDistanceToFirstScalar(GameManager.Instance.Cars[0], false) * 1.5f;
            }

            float speed = Time.deltaTime * this.boostPerSecond * rubberBand;
            this.boostAmount += speed;
            if (this.boostAmount >= 1f)
            {
                this.boostAmount = 1f;
            }

            // If player is boosting, increase point where boosting should be stopped
            if (this.boosting)
            {
                // Raising the end point by the same amount keeps the gap between boostAmount and
                // stopBoost fixed. Drifting during a boost therefore banks charge for later
                // instead of lengthening the current boost. The gap shrinks only when boostAmount
                // hits its cap of 1.
                this.stopBoost += speed;
            }
        }

        // A boost drains 0.3 per second and lasts until the meter falls back to stopBoost. That
        // takes boostBar / 0.3 seconds, about 1.1 s with the default 0.33. The meter is clamped to
        // stopBoost so the banked remainder is kept.
        if (this.boosting)
        {
            // Boost lost (to make players go back to drifting
            this.boostAmount -= Time.deltaTime * 0.3f;

            // Stop boosting when drifting again
            if (this.boostAmount <= this.stopBoost)
            {
                this.boostAmount = this.stopBoost;
                this.EndBoost();
            }
        }
    }

    /// <summary>
    /// Scans a fixed distance of 100 units backwards, converted to points. With a PointInterval of
    /// 4 that is 25 points.
    /// </summary>
    private void CheckSpline()
    {
        // check where car is
        Spline spline = SceneReferences.Instance.DefaultSpline;
        int subtract = Mathf.CeilToInt(100f / spline.PointInterval); // How many points should be scanned backwards
        this.lastSplineIndex = spline.GetClosestIndex(transform.position, this.lastSplineIndex, subtract);
    }

    /// <summary>
    /// A positive airTime on a grounded step means the car has just landed, so OnLand receives the
    /// full flight time before airTime is cleared. While drifting, the front wheels follow the
    /// slide angle at a Slerp rate of 5. Otherwise they follow the input at rate 3.
    /// </summary>
    public void OnGroundUpdate()
    {
        if (this.airTime > 0f)
        {
            this.OnCarLanded();
            this.airTime = 0f;
        }

        // Check how many tires are near the track
        this.CheckTires();

        // Check steering physics
        if (this.drifting)
        {
            // Steering - Drift
            const float max = 45f;
            // GetSteeringAngle already scales the slide angle to 70%, and the clamp caps the wheel
            // angle at 45° either way.
            var steer = Mathf.Clamp(this.GetSteeringAngle(), -max, max);

            this.FrontWheelSteeringRotation(steer, 5f);
        }
        else
        {
            const float max = 45f;
            float steer = Mathf.Clamp(this.steeringInput * max, -max, max);
            this.FrontWheelSteeringRotation(steer, 3f);
        }

        this.frictionMultiplier = Mathf.Lerp(this.frictionMultiplier, 1f, Time.fixedDeltaTime * 1f);
    }

    /// <summary>
    /// Returns whichever value has the larger magnitude, keeping its sign. A tie returns a. For
    /// example, (-3, 2) gives -3.
    /// </summary>
    private float AbsoluteMax(float a, float b)
    {
        if (Mathf.Abs(b) > Mathf.Abs(a))
            return b;

        return a;
    }

    /// <summary>
    /// Measures the angle between the flat velocity and the flattened forward direction, takes 70%
    /// of it, and signs it by which side of the car the velocity lies on. For example, a slide 40°
    /// to the right gives +28.
    /// </summary>
    private float GetSteeringAngle()
    {
        Vector3 vel = this.velocityXZNormalized;
        Vector3 forward = this.transform.forward;
        forward.y = 0f;
        float angle = Vector3.Angle(vel, forward) * 0.70f;

        float isLeft = Mathf.Sign(Vector3.Dot(this.transform.right, vel));
        return angle * isLeft;
    }

    // Car steering physics with front wheels (Must be in FixedUpdate loop due to Slerp)
    private void FrontWheelSteeringRotation(float angle, float speed = 2f)
    {
        Quaternion wheelRot = tires[2].transform.localRotation;
        Quaternion newDir = Quaternion.Slerp(wheelRot,
            Quaternion.Euler(new Vector3(wheelRot.eulerAngles.x, angle, wheelRot.eulerAngles.z)),
            Time.fixedDeltaTime * speed);

        this.tires[2].transform.localRotation = newDir;
        this.tires[3].transform.localRotation = newDir;
    }

    /// <summary>
    /// Treats DEFAULT as ground beside the track. Each grounded tyre there adds ±0.13 to the
    /// steering offset by its side of the car, and gets a backward push of 5 at its position. For
    /// example, two right-side tyres give +0.26. The offset is zeroed first, so it never
    /// accumulates across steps.
    /// </summary>
    public void CheckTires()
    {
        float reverseSpeed = 5f;

        // Calculate grounded tires
        this.steeringOffset = 0f;
        for (int i = 0; i < this.tires.Count; i++)
        {
            if (this.tires[i].GetTrackType() == TrackType.DEFAULT && this.tires[i].GetCompression() < 1.2f)
            {
                this.steeringOffset += Mathf.Sign(Vector3.Dot(this.tires[i].transform.position - this.transform.position, this.transform.right)) * 0.13f;

                // accelerate car into wrong direction if tires are off
                this.carRigidBody.AddForceAtPosition(-this.transform.forward * reverseSpeed, this.tires[i].transform.position);
            }
        }
    }

    /// <summary>
    /// Reused on every call, so GetTrackTypes returns the same list each time, and its contents are
    /// overwritten by the next call.
    /// </summary>
    private List<TrackType> trackTypes = new List<TrackType>(4);

    public List<TrackType> GetTrackTypes()
    {
        trackTypes.Clear();

        for (int i = 0; i < tires.Count; i++)
        {
            this.trackTypes.Add(tires[i].GetTrackType());
        }
        return this.trackTypes;
    }

    public float GetAirTime()
    {
        return this.airTime;
    }

    /// <summary>
    /// Runs whenever fewer than two tyres are compressed, so airTime also grows with one wheel
    /// down. After 0.2 s any drift ends. Only with no tyre down is the body slerped toward 22°
    /// pitch with zero roll, keeping yaw. Grip decays toward 0 at rate 2.
    /// </summary>
    public void OnAirUpdate()
    {
        int grounded = this.GetGroundedTires();
        this.airTime += Time.fixedDeltaTime;

        if (this.airTime > 0.2f)
        {
            this.OnDriftEnd();
        }

        if (grounded <= 0)
        {
            // Forward Roll Physics for in the air
            this.carRigidBody.MoveRotation(Quaternion.Slerp(this.carRigidBody.rotation,
                                Quaternion.Euler(22f, this.carRigidBody.rotation.eulerAngles.y, 0),
                                Time.fixedDeltaTime * 2f));
        }

        this.frictionMultiplier = Mathf.Lerp(this.frictionMultiplier, 0f, Time.fixedDeltaTime * 2f);
    }

    /// <summary>
    /// Must run before OnGroundUpdate clears airTime, because the event receives the flight
    /// duration.
    /// </summary>
    public void OnCarLanded()
    {
        if (this.OnLand != null)
        {
            this.OnLand(this.airTime);
        }
    }

    /// <summary>
    /// Removes velocity along transform.right. Multiplying by mass makes the effect an acceleration
    /// proportional to sideways speed. With a sideways speed of 10, grip 0.5, frictionMultiplier 1
    /// and track friction 0.8, that is 4 units/s² opposing the slide.
    /// </summary>
    public void ApplyFriction()
    {
        // Friction
        Vector3 carXZVelocity = Vector3.Project(this.velocity, transform.right);
        this.carRigidBody.AddForce(-carXZVelocity * this.carRigidBody.mass * this.sideWaysFrictionMult * this.frictionMultiplier * this.GetTrackFriction());
    }

    /// <summary>
    /// The off-road upgrade only affects DEFAULT ground, blending its speed toward the data of
    /// GameManager's off-road track type. With base 0.5, off-road data 0.9 and multiplier 0.5, the
    /// result is 0.7. A multiplier of exactly 1 returns the off-road value directly.
    /// </summary>
    private float GetTrackSpeed(TrackType trackType)
    {
        float offroadMult = this.carProperties.GetOffroad(this.upgradeLevels.offroad);
        float originalSpeed = TrackProperties.Shared.GetTrackData(trackType).speed;

        if (trackType == TrackType.DEFAULT && offroadMult > 0f)
        {
            TrackData data = TrackProperties.Shared.GetTrackData(GameManager.Instance.OffroadTrackType);

            if (offroadMult == 1f)
            {
                return data.speed;
            }
            return Mathf.Lerp(originalSpeed, data.speed, offroadMult);
        }

        return originalSpeed;
    }

    /// <summary>
    /// Same blend as the speed version, applied to the acceleration values of the track data.
    /// </summary>
    private float GetTrackAcceleration(TrackType trackType)
    {
        float offroadMult = this.carProperties.GetOffroad(this.upgradeLevels.offroad);
        float originalValue = TrackProperties.Shared.GetTrackData(trackType).acceleration;

        if (trackType == TrackType.DEFAULT && offroadMult > 0f)
        {
            TrackData data = TrackProperties.Shared.GetTrackData(GameManager.Instance.OffroadTrackType);

            if (offroadMult == 1f)
            {
                return data.acceleration;
            }
            return Mathf.Lerp(originalValue, data.acceleration, offroadMult);
        }

        return originalValue;
    }

    /// <summary>
    /// Average over all tyres. Uncompressed (airborne) tyres contribute a fixed 0.05. For example,
    /// two tyres on friction 1 and two in the air give (2 + 0.1) / 4 = 0.525.
    /// </summary>
    public float GetTrackFriction()
    {
        float friction = 0f;
        for (int i = 0; i < this.tires.Count; i++)
        {
            if (this.tires[i].GetCompression() < 1.2f)
            {
                friction += TrackProperties.Shared.GetTrackData(this.tires[i].GetTrackType()).friction;
            }
            else
            {
                friction += 0.05f;
            }
        }

        return friction / this.tires.Count;
    }

    /// <summary>
    /// Airborne tyres count as 1. While boosting, each grounded tyre's value moves 80% of the way
    /// toward the default road type, so a boost mostly ignores slow surfaces.
    /// </summary>
    public float GetTrackSpeed()
    {
        float avgSpeed = 0f;
        for (int i = 0; i < this.tires.Count; i++)
        {
            if (this.tires[i].GetCompression() < 1.2f)
            {
                if (this.boosting)
                {
                    avgSpeed += Mathf.Lerp(this.GetTrackSpeed(this.tires[i].GetTrackType()), this.GetTrackSpeed(TrackProperties.Shared.defaultRoadType), 0.8f);
                }
                else
                {
                    avgSpeed += this.GetTrackSpeed(this.tires[i].GetTrackType());
                }
            }
            else
            {
                avgSpeed += 1f;
            }
        }

        return avgSpeed / this.tires.Count;
    }

    /// <summary>
    /// Airborne tyres count as 0.5, and boosting blends 70% toward the default road type's
    /// acceleration.
    /// </summary>
    public float GetTrackAcceleration()
    {
        float avgAcceleration = 0f;

        for (int i = 0; i < this.tires.Count; i++)
        {
            if (this.tires[i].GetCompression() < 1.2f)
            {
                if (this.boosting)
                {
                    avgAcceleration += Mathf.Lerp(this.GetTrackAcceleration(this.tires[i].GetTrackType()), this.GetTrackAcceleration(TrackProperties.Shared.defaultRoadType), 0.7f);
                }
                else
                {
                    avgAcceleration += this.GetTrackAcceleration(this.tires[i].GetTrackType());
                }
            }
            else
            {
                avgAcceleration += 0.5f;
            }
        }

        return avgAcceleration / this.tires.Count;
    }

    /// <summary>
    /// Counts tyres over anything but DEFAULT, regardless of compression, so wheels in the air
    /// above the track still count. Drifting needs at least 2, and the off-road reset triggers at
    /// 0.
    /// </summary>
    public int GetTireTrackCount()
    {
        int onTrack = 0;
        for (int i = 0; i < this.tires.Count; i++)
        {
            if (this.tires[i].GetTrackType() != TrackType.DEFAULT)
            {
                onTrack += 1;
            }
        }
        return onTrack;
    }

    // Engine
    public bool EngineRunning()
    {
        return this.engineRunning && !this.stopping;
    }

    [PunRPC]
    public void SetBoost(bool boost)
    {
        if (boost)
        {
            this.OnBoostStart?.Invoke();
        }
        else
        {
            this.OnBoostEnd?.Invoke();
        }

        this.boosting = boost;
    }

    /// <summary>
    /// Bots keep the GameObject name. The local non-bot car uses the saved profile name. Remote
    /// multiplayer cars use the owner's "username" custom property when present, and otherwise the
    /// GameObject name.
    /// </summary>
    public string GetUsername()
    {
        string output = this.name;
        
        if (this.IsBot() == false)
        {
            if (this.IsLocal())
            {
                output = Profile.GetProfile().GetUsername();
            }
            else if (GameManager.Instance.Settings.IsMultiplayer && photonView.owner.customProperties.ContainsKey("username"))
            {
                output = photonView.owner.customProperties["username"].ToString();
            }
        }
        
        return output;
    }

    /// <summary>
    /// The player car reads the local Photon player's properties, and other cars read their view
    /// owner's. A missing key or null player gives 0. int.Parse throws FormatException on
    /// non-numeric text.
    /// </summary>
    public int GetCustomInt(string key)
    {
        int output = 0;

        var photonPlayer = photonView.owner;

        if (this.IsPlayer())
        {
            photonPlayer = PhotonNetwork.player;
        }

        if (photonPlayer != null && photonPlayer.customProperties.ContainsKey(key))
        {
            output = int.Parse(photonPlayer.customProperties[key].ToString());
        }

        return output;
    }

    /// <summary>
    /// Same lookup as GetCustomInt, returning an empty string when the key is absent.
    /// </summary>
    public string GetCustomString(string key)
    {
        string output = string.Empty;

        var photonPlayer = photonView.owner;

        if (this.IsPlayer())
        {
            photonPlayer = PhotonNetwork.player;
        }

        if (photonPlayer != null &&  photonPlayer.customProperties.ContainsKey(key))
        {
            output = photonPlayer.customProperties[key].ToString();
        }

        return output;
    }

    /// <summary>
    /// The ghost car is topped up to boostBar so it can always boost. A boost needs boostAmount ≥
    /// boostBar. With 0.8 charged and a bar of 0.33, stopBoost becomes 0.47. The local car raises
    /// OnBoostStart itself, and remote copies raise it through the SetBoost RPC.
    /// </summary>
    public void StartBoost()
    {
        if (!this.boosting)
        {
            if (GameManager.Instance.ghostCar == this && this.boostAmount < this.boostBar)
            {
                this.boostAmount = this.boostBar;
            }

            if (this.boostAmount >= this.boostBar)
            {
                this.boosting = true;

                this.stopBoost = this.boostAmount - this.boostBar;

                if (this.OnBoostStart != null)
                {
                    this.OnBoostStart();
                }

                if (this.photonView != null && PhotonNetwork.room != null)
                {
                    this.photonView.RPC("SetBoost", PhotonTargets.Others, true);
                }
            }
        }
    }

    /// <summary>
    /// The guard ensures the event and the RPC fire only on a real transition. EndBoost is called
    /// freely from StopCar, ResetToRoad and Update.
    /// </summary>
    public void EndBoost()
    {
        if (this.boosting)
        {
            this.boosting = false;

            if (this.OnBoostEnd != null)
            {
                this.OnBoostEnd();
            }

            if (this.photonView != null && PhotonNetwork.room != null)
            {
                this.photonView.RPC("SetBoost", PhotonTargets.Others, false);
            }
        }
    }

    public bool IsBoosting()
    {
        return this.boosting;
    }

    /// <summary>
    /// First clamps horizontal speed to maxSpeed while keeping vertical speed, using the velocity
    /// snapshot from UpdateVelocity. Then it builds the target multiplier: ×1.05 while drifting,
    /// the boost factor, the tyre-averaged track speed, ±30% rubber band for bots, and ×0.8 after
    /// finishing.
    /// </summary>
    public void LimitSpeed()
    {
        // Limit max speed
        if (this.velocityMagnitudeXZ > this.maxSpeed)
        {
            Vector3 constMax = this.velocityXZNormalized * this.maxSpeed;
            constMax.y = this.velocity.y;
            this.GetComponent<Rigidbody>().velocity = constMax;
        }

        if (!this.stopping)
        {
            // Initial speed
            float multiplier = 1f;

            // multiplier
            if (this.drifting)
            {
                multiplier *= 1.05f;
            }

            if (this.boosting)
            {
                multiplier *= this.carProperties.GetBoostMaxSpeed(this.upgradeLevels.boostMaxSpeed);
            }

            multiplier *= this.GetTrackSpeed();

            if (this.IsBot())
            {
                // If rubberband distance is positive, bot is leading
                this.distanceToPlayer = GetDistanceToFirstScalar(GameManager.Instance.PlayerCar, true);
                multiplier *= 1f + this.distanceToPlayer * 0.3f;
            }

            // && binds tighter than ||, so this reads: the player with PlayerFinished set, or any
            // car that has finished.
            if (this.IsPlayer() && Race.Instance.PlayerFinished || Race.Instance.HasCarFinished(this))
            {
                multiplier *= 0.8f;
            }

            // A boost raises the cap at once. For example, a base of 40 with a boost factor of 1.5
            // gives 60 immediately. Outside a boost the cap eases at rate 3, so speed falls
            // gradually after a boost ends.
            if (boosting)
            {
                this.maxSpeed = this.maxSpeedTo * multiplier;
            }
            else
            {
                this.maxSpeed = Mathf.Lerp(this.maxSpeed, this.maxSpeedTo * multiplier, Time.fixedDeltaTime * 3f);
            }
        }
        else
        {
            // Soft stop eases the cap to zero at rate 4 and switches the engine off once total
            // speed is under 0.1.
            this.maxSpeed = Mathf.Lerp(this.maxSpeed, 0f, Time.fixedDeltaTime * 4f);
            if (this.velocityMagnitude < 0.1f)
            {
                this.engineRunning = false;
            }
        }
    }

    /// <summary>
    /// Vertical velocity is kept so a stopped car still settles under gravity. Horizontal motion
    /// and all spin are removed.
    /// </summary>
    public void VelocityClamp()
    {
        this.carRigidBody.velocity = new Vector3(0f, this.velocity.y, 0f);
        this.carRigidBody.angularVelocity = Vector3.zero;
    }

    /// <summary>
    /// Snapshot taken once per physics step, before any force is added. Every later step in
    /// FixedUpdate reads these cached values. For example, 20 forward and 10 sideways gives a total
    /// of 22.36 and a sideways ratio of 10/22.36 ≈ 0.447.
    /// </summary>
    public void UpdateVelocity()
    {
        this.velocity = this.carRigidBody.velocity;

        this.velocityMagnitude = this.velocity.magnitude;

        this.velocityNormalized = this.velocity.normalized;

        this.velocityXZ = this.velocity;
        this.velocityXZ.y = 0f;

        this.velocityMagnitudeXZ = this.velocityXZ.magnitude;
        this.velocityXZNormalized = this.velocityXZ.normalized;

        this.sidewaysSpeed = Vector3.Project(this.velocity, this.transform.right).magnitude / this.velocityMagnitude;
    }

    /// <summary>
    /// Grounded state and the velocity snapshot must be refreshed first, because every later call
    /// reads them. Steering eases toward input plus tyre offset at rate 6.5 for large targets (|x|
    /// &gt; 0.5) and at rate 12.5 for small ones, so the car centres faster than it turns in.
    /// </summary>
    public void FixedUpdate()
    {
        this.UpdateGrounded();
        this.UpdateVelocity();

        if (Mathf.Abs(this.steeringInput + this.steeringOffset) > 0.5f)
        {
            this.steering = Mathf.Lerp(this.steering, this.steeringInput + this.steeringOffset, Time.fixedDeltaTime * 6.5f);
        }
        else
        {
            this.steering = Mathf.Lerp(this.steering, this.steeringInput + this.steeringOffset, Time.fixedDeltaTime * 12.5f);
        }

        // For remote cars in multiplayer, friction and steering from the synchronised input are
        // applied and the rest of the step is skipped. During the start countdown, and in the
        // first second after the start, they fall through to the full simulation.
        if (GameManager.Instance.Settings.IsMultiplayer == true && this.IsLocal() == false && Race.Instance.RaceState != Race.State.STARTING)
        {
            if (Race.Instance.RaceState != Race.State.STARTED || Race.Instance.Timer > 1f)
            {
                this.ApplyFriction();
                this.Steer(this.steering);
                return;
            }
        }

        if (!this.engineRunning)
        {
            this.VelocityClamp();
            return;
        }

        // Reset checks apply only during a running race, and never to ghost playback. Less than
        // 0.5 forward speed for stayStillToReset seconds counts as stuck. No tyre over the track
        // and more than 30 units from the nearest spline point for OffroadToReset seconds counts
        // as off-road. Either timer clears when its condition ends.
        if (!this.stopping && Race.Instance.RaceState == Race.State.STARTED && this.ghost.mode != GhostRecorder.GhostMode.Playback)
        {
            Vector3 localVel = this.transform.InverseTransformDirection(this.velocity);
            if (Mathf.Abs(localVel.z) < 0.5f)
            {
                this.stayStillTimer += Time.fixedDeltaTime;
                if (this.stayStillTimer >= this.stayStillToReset)
                {
                    this.stayStillTimer = 0f;
                    this.ResetToRoad();
                }
            }
            else
            {
                this.stayStillTimer = 0f;
            }

            int onTrack = this.GetTireTrackCount();
            if (onTrack == 0)
            {
                Spline spline = SceneReferences.Instance.DefaultSpline;
                float dist = Vector3.Distance(spline.GetPointWithIndex(this.lastSplineIndex).pos, transform.position);
                if (dist > 30f)
                {
                    this.offroadTimer += Time.fixedDeltaTime;
                    if (this.offroadTimer >= this.OffroadToReset)
                    {
                        this.offroadTimer = 0f;
                        this.ResetToRoad();
                    }
                }
            }
            else
            {
                this.offroadTimer = 0f;
            }

        }

        // Acceleration
        if (!this.stopping)
        {
            this.Accelerate();
        }

        // Update physics based on state
        if (!this.IsGrounded())
        {
            this.OnAirUpdate();
        }
        else
        {
            this.OnGroundUpdate();
        }

        // Friction
        this.ApplyFriction();

        // Check if on a drift
        this.CheckDrift();

        // Limit speed
        this.LimitSpeed();

        // Update steering
        if (!this.stopping)
        {
            this.Steer(this.steering);
        }

        this.UpdateAngle();

        // Eases grip toward the normal or drift target set by OnDriftStart, OnDriftEnd and
        // ResetPhysics.
        this.sideWaysFrictionMult = Mathf.Lerp(this.sideWaysFrictionMult, this.sideWaysFrictionMultTo, Time.fixedDeltaTime * 1.875f);
    }

    /// <summary>
    /// Rolls the visual model, not the body, by -10 times the signed sideways ratio. For example,
    /// 0.45 toward the right gives -4.5°. Below the threshold or at very low speed the last tilt is
    /// kept. ResetPhysics clears it.
    /// </summary>
    public void UpdateAngle()
    {
        float angle = this.GetSideWaysSpeed() * Mathf.Sign(Vector3.Dot(this.velocity, this.transform.right));

        if (Mathf.Abs(angle) > 0.05f && this.velocity.magnitude > 1f)
        {
            Quaternion newRot = Quaternion.Euler(new Vector3(0f, 0f, angle * -10f));
            this.model.localRotation = newRot;
        }
    }

    // Drift
    [PunRPC]
    public void SetDrift(bool drift)
    {
        this.drifting = drift;
    }

    /// <summary>
    /// Grip drops at once to 60% of drift friction and then eases up to the full drift value, so a
    /// drift begins loose. Passing false leaves friction unchanged.
    /// </summary>
    public void OnDriftStart(bool frictionChange = true)
    {
        this.drifting = true;

        if (frictionChange == true)
        {
            this.sideWaysFrictionMult = this.carProperties.GetDriftFriction(this.upgradeLevels.driftFriction) * 0.6f;
            this.sideWaysFrictionMultTo = this.carProperties.GetDriftFriction(this.upgradeLevels.driftFriction);
        }
        if (this.photonView != null && PhotonNetwork.room != null)
        {
            this.photonView.RPC("SetDrift", PhotonTargets.Others, true);
        }
        if(OnDriftStarted != null)
        {
            OnDriftStarted();
        }
    }

    /// <summary>
    /// Only the target changes. Current grip eases back to normal friction over following steps, so
    /// the car regains grip gradually.
    /// </summary>
    public void OnDriftEnd()
    {
        this.drifting = false;

        this.sideWaysFrictionMultTo = this.carProperties.GetNormalFriction(this.upgradeLevels.normalfriction);

        if (this.photonView != null && PhotonNetwork.room != null)
        {
            this.photonView.RPC("SetDrift", PhotonTargets.Others, false);
        }
        if(OnDriftEnded != null)
        {
            OnDriftEnded();
        }
    }

    /// <summary>
    /// Base cap from upgrades alone. The live, multiplied cap is maxSpeed.
    /// </summary>
    public float GetMaxSpeed()
    {
        return this.carProperties.GetNormalMaxSpeed(this.upgradeLevels.normalMaxSpeed);
    }

    public float GetBoostMaxSpeed()
    {
        return this.carProperties.GetBoostMaxSpeed(this.upgradeLevels.boostMaxSpeed);
    }

    /// <summary>
    /// A drift starts on the ground with sideways ratio above 0.38, speed above 40% of base max,
    /// and at least two tyres on track. Each qualifying step zeroes the timer. A drift ends at once
    /// with fewer than two tyres on track. It also ends after 0.15 s accumulated with the ratio
    /// below 0.15 or speed under 30%. With a max of 40, drifts start above 16 and time out below
    /// 12.
    /// </summary>
    public void CheckDrift()
    {
        // Drift check
        if (this.IsGrounded())
        {
            if (this.GetSideWaysSpeed() > 0.38f && this.velocityMagnitude > this.carProperties.GetNormalMaxSpeed(this.upgradeLevels.normalMaxSpeed) * 0.4f && this.GetTireTrackCount() >= 2)
            {
                if (!this.drifting)
                {
                    this.OnDriftStart();
                }

                this.driftTimer = 0f;
            }
        }

        if (this.drifting)
        {
            if (this.GetTireTrackCount() < 2)
            {
                this.OnDriftEnd();
            }

            if (this.GetSideWaysSpeed() < 0.15f || this.velocityMagnitude < this.carProperties.GetNormalMaxSpeed(this.upgradeLevels.normalMaxSpeed) * 0.3f)
            {
                this.driftTimer += Time.fixedDeltaTime;

                if (this.driftTimer >= this.driftTimerThreshold)
                {
                    this.OnDriftEnd();
                }
            }
        }
    }

    public bool IsDrifting()
    {
        return this.drifting;
    }

    public float GetSideWaysSpeed()
    {
        return this.sidewaysSpeed;
    }

    // Physics Updates
    private void UpdateGrounded()
    {
        this.grounded = this.GetGroundedTires() >= 2;
    }

    public bool IsGrounded()
    {
        return this.grounded;
    }

    /// <summary>
    /// Stricter than !IsGrounded: requires no compressed tyre at all. It is recomputed on each call
    /// rather than cached.
    /// </summary>
    public bool IsOnAir()
    {
        if (this.GetGroundedTires() == 0)
        {
            return true;
        }

        return false;
    }

    public int GetGroundedTires()
    {
        int count = 0;
        for (int i = 0; i < this.tires.Count; i++)
        {
            if (this.tires[i].GetCompression() < 1.2f)
            {
                count += 1;
            }
        }
        return count;
    }

    /// <summary>
    /// Multiplying by mass makes the result an acceleration independent of car weight. With base 10
    /// on track value 1, the car gets 15. Drifting gives 17.25, boosting gives 27, and both
    /// together give 31.05.
    /// </summary>
    public void Accelerate()
    {
        float trackAcceleration = this.GetTrackAcceleration() * 1.5f;

        
        var acceleration = this.carProperties.GetAcceleration(this.upgradeLevels.acceleration);
        
        if (this.drifting)
        {
            acceleration *= 1.15f;
        }

        if (this.boosting)
        {
            acceleration *= 1.8f;
        }
        this.carRigidBody.AddForce(transform.forward * this.carRigidBody.mass * acceleration * trackAcceleration, ForceMode.Force);
    }

    /// <summary>
    /// Restoring maxSpeed undoes any soft-stop decay. Zeroing nameTimer restarts the three-second
    /// name display.
    /// </summary>
    public void StartCar()
    {
        Debug.Log("StartCar: " + this.name);
        this.stopping = false;
        this.engineRunning = true;
        this.maxSpeed = this.carProperties.GetNormalMaxSpeed(this.upgradeLevels.normalMaxSpeed);
        this.nameTimer = 0f;
    }

    /// <summary>
    /// A non-instant stop lets LimitSpeed coast the car down. An instant stop cuts the engine
    /// immediately. Drift is cleared without OnDriftEnd, so drift friction and the drift events are
    /// left as they were.
    /// </summary>
    public void StopCar(bool instant = false)
    {
        Debug.Log("StopCar (" + instant + "): " + this.name);
        if (!instant)
        {
            this.stopping = true;
        }
        else
        {
            this.engineRunning = false;
            this.stopping = false;
        }

        this.EndBoost();
        this.drifting = false;
    }

    /// <summary>
    /// Inputs within 0.01 of zero do nothing. The speed factor is speed over half the base max,
    /// clamped to 0.8–1, so slow cars turn at 80%. The (fixedDeltaTime × 60)² term gives 1.44 at 50
    /// Hz. On the ground, a downward force of 13 × |input| × mass is applied 2 units toward the
    /// side opposite the steer. In the air, turning is 80% with no balancing force.
    /// </summary>
    public void Steer(float value)
    {
        if (Mathf.Abs(value) > 0.01f)
        {
            value = Mathf.Clamp(value, -1f, 1f);

			// Include addition steering, is it max speed
			float speed = Mathf.Clamp(velocityMagnitudeXZ / (carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed) * 0.5f), 0.8f, 1f);

            float turn = value * this.carProperties.GetTurnSpeed(this.upgradeLevels.turnSpeed) * speed * (Time.fixedDeltaTime * 60f * Time.fixedDeltaTime * 60f);

            if (this.IsGrounded())
            {
                float balanceAmount = 13f * Mathf.Abs(this.steeringInput);
                this.carRigidBody.AddRelativeTorque(new Vector3(0f, turn, 0f), ForceMode.VelocityChange);
                this.carRigidBody.AddForceAtPosition((-this.transform.up) * (this.carRigidBody.mass * balanceAmount), transform.position + transform.right * -2f * Mathf.Sign(this.steeringInput));
            }
            else
            {
                this.carRigidBody.AddRelativeTorque(new Vector3(0f, turn * 0.8f, 0f), ForceMode.VelocityChange);
            }
        }
    }

    /// <summary>
    /// Names the object after its driver and announces the new remote car together with its Photon
    /// owner.
    /// </summary>
    public virtual void OnPhotonInstantiate(PhotonMessageInfo info)
    {
        this.gameObject.name = this.GetUsername();

        if(MultiplayerCarInstantiated != null)
        {
            MultiplayerCarInstantiated(this.photonView.owner, this);
        }
    }

    /// <summary>
    /// Places the car 3 units above the validated spline point, facing the spline direction, clears
    /// motion, then puts it to sleep. Bots and ghosts wake themselves after 1.5 s through Sleep.
    /// </summary>
    public void ResetToRoad()
    {
        // Reset to spline point
        Spline spline = SceneReferences.Instance.DefaultSpline;

        this.drifting = false;
        this.EndBoost();

        int validated = spline.ValidateSplineIndex(this.lastSplineIndex);

        Spline.SplinePosition pos = spline.GetPointWithIndex(validated);
        float height = 3f;
        this.transform.position = pos.pos + Vector3.up * height;
        this.transform.rotation = Quaternion.LookRotation(pos.dir);

        this.ResetPhysics();

        this.Sleep();

        if (OnResetToRoad != null)
        {
            OnResetToRoad(this);
        }
    }

    public bool isSleeping { get; private set; }

    [PunRPC]
    public void Sleep()
    {
        Debug.Log("Sleep: " + this.name);

        this.isSleeping = true;
        this.carRigidBody.useGravity = false;
        this.engineRunning = false;

        foreach(Transform t in transform)
        {
            // don't hide minimap
            if(t.GetComponent<MinimapIcon>() == null)
            {
                t.gameObject.SetActive(false);
            }
        }
        
        if(PhotonNetwork.room != null && this.photonView.isMine)
        {
            this.photonView.RPC("Sleep", PhotonTargets.Others);
        }

        if(this.IsBot() || this.IsGhost())
        {
            GameManager.Instance.StartCoroutine(GameManager.Instance.WakeUpCar(this, 1.5f));
        }
    }

    [PunRPC]
    public void WakeUp()
    {
        Debug.Log("WakeUp: " + this.name);

        this.isSleeping = false;
        this.carRigidBody.useGravity = true;
        this.engineRunning = true;

        foreach (Transform t in transform)
        {
            if(t != multiplayerCar.PlayerName.transform)
            { 
                t.gameObject.SetActive(true);
            }
        }
        if (PhotonNetwork.room != null && this.photonView.isMine)
        {
            this.photonView.RPC("WakeUp", PhotonTargets.Others);
        }
    }

    /// <summary>
    /// WakeUp turns the engine on, and the lines below turn it off again, so a reset car stays
    /// parked until StartCar. Index 0 restarts race progress, and boostAmount is emptied.
    /// </summary>
    public void Reset()
    {
        this.WakeUp();

        this.drifting = false;
        this.boosting = false;
        this.stopping = false;
        this.engineRunning = false;
        this.boostAmount = 0f;
        this.lastSplineIndex = 0;
        this.isSleeping = false;
        this.carRigidBody.useGravity = true;

        this.gameObject.SetActive(true);

        this.ResetPhysics();
    }

    /// <summary>
    /// Grip starts at zero and eases up to normal friction, so a freshly reset car has little
    /// sideways grip for its first moments. The model's tilt is also cleared.
    /// </summary>
    private void ResetPhysics()
    {
        // Reset 
        this.steering = 0f;
        this.steeringInput = 0f;

        this.model.localRotation = Quaternion.identity;
        this.carRigidBody.velocity = Vector3.zero;
        this.carRigidBody.angularVelocity = Vector3.zero;

        this.frictionMultiplier = 1f;
        this.sideWaysFrictionMult = 0f;
        this.sideWaysFrictionMultTo = this.carProperties.GetNormalFriction(this.upgradeLevels.normalfriction);
    }

    /// <summary>
    /// Moves the car without touching velocity. lastSplineIndex catches up on the next CheckSpline,
    /// which searches from the old index.
    /// </summary>
    public void TeleportToCheckpoint(int checkpoint)
    {
        Transform t = SceneReferences.Instance.Checkpoints.GetChild(checkpoint);
        this.transform.position = t.position;
        this.transform.rotation = t.rotation;

        if(OnTeleportToCheckpoint != null)
        {
            OnTeleportToCheckpoint(this);
        }
    }

    /// <summary>
    /// Lap count times the number of real points, plus the current index. For example, lap 2 with
    /// 500 points at index 120 gives 1120.
    /// </summary>
    public int GetRaceProgress()
    {
        int progress = this.lapCheck.CurrentLap * SceneReferences.Instance.DefaultSpline.RealPoints.Count;
        progress += this.lastSplineIndex;
        return progress;
    }

    /// <summary>
    /// Only the first contact is used. Against non-car surfaces whose normal has |y| &lt; 0.6
    /// (walls steeper than about 53°), it removes 20% of the upward point velocity and damps spin
    /// by 25%. Against cars, if the contact point rises faster than the car's centre, it pushes
    /// down by min(60%, excess). For example, 5 against 1 gives 3.
    /// </summary>
    public void OnCollisionEnter(Collision col)
    {
        if (col.contacts[0].otherCollider.gameObject.layer != LayerMask.NameToLayer("Players"))
        {
            float normalY = col.contacts[0].normal.y;

            if (Mathf.Abs(normalY) < 0.6f)
            {
                Vector3 velMag = this.carRigidBody.GetPointVelocity(col.contacts[0].point);
                velMag.x = 0f;
                velMag.z = 0f;

                if (velMag.y > 0f)
                {
                    this.carRigidBody.AddForceAtPosition(-velMag * 0.2f, col.contacts[0].point, ForceMode.VelocityChange);
                }
                this.carRigidBody.angularVelocity = this.carRigidBody.angularVelocity * 0.75f;
            }
        }
        else
        {
            Vector3 velMag = this.carRigidBody.GetPointVelocity(col.contacts[0].point);
            velMag.x = 0f;
            velMag.z = 0f;

            if (velMag.y > 0f)
            {
                if (velMag.y > this.velocity.y)
                {
                    velMag.y = -Mathf.Min(velMag.y * 0.6f, velMag.y - this.velocity.y);
                    this.carRigidBody.AddForceAtPosition(velMag, col.contacts[0].point, ForceMode.VelocityChange);
                }
            }
        }

        // Does player camera shake
        if (IsPlayer() && col.gameObject.layer != LayerMask.NameToLayer("DynamicObjects"))
        {
            // Shake strength is 10% of the impact velocity along the contact normal. Hits on the
            // DynamicObjects layer do not shake the camera.
            var pointVelocity = Vector3.Project(col.relativeVelocity, col.contacts[0].normal) * 0.1f;
            CameraController.Instance.AddHitOffset(pointVelocity);
        }

        
    }

    /// <summary>
    /// Per-step version of the entry response while contact lasts: against walls, spin is damped
    /// 10% and 10% of the upward point velocity is removed. The car-on-car rule is unchanged.
    /// </summary>
    public void OnCollisionStay(Collision col)
    {
        float normalY = col.contacts[0].normal.y;
        if (col.contacts[0].otherCollider.gameObject.layer != LayerMask.NameToLayer("Players"))
        {
            if (Mathf.Abs(normalY) < 0.6f)
            {
                this.carRigidBody.angularVelocity = this.carRigidBody.angularVelocity * 0.9f;
                Vector3 velMag = this.carRigidBody.GetPointVelocity(col.contacts[0].point);
                velMag.x = 0f;
                velMag.z = 0f;
                if (velMag.y > 0f)
                {
                    this.carRigidBody.AddForceAtPosition(-velMag * 0.1f, col.contacts[0].point, ForceMode.VelocityChange);
                }
            }
        }
        else
        {
            Vector3 velMag = this.carRigidBody.GetPointVelocity(col.contacts[0].point);
            velMag.x = 0f;
            velMag.z = 0f;

            if (velMag.y > 0f)
            {
                if (velMag.y > this.velocity.y)
                {
                    velMag.y = -Mathf.Min(velMag.y * 0.6f, velMag.y - this.velocity.y);
                    this.carRigidBody.AddForceAtPosition(velMag, col.contacts[0].point, ForceMode.VelocityChange);
                }
            }
        }
    }

    /// <summary>
    /// Seeds the AI's spline index from the car's current position on its active AI spline, so the
    /// AI continues from where the car is.
    /// </summary>
    public void SwitchToAI()
    {
        Debug.Log("SwitchToAi: " + this.name);
        this.input.controlType = ControlType.AI;
        this.input.lastSplineIndex = this.input.AISplines[this.input.currentSpline].GetClosestIndex(transform.position);
    }

    // Car Metadata. Includes upgrades and car skin.
    public JsonObject GetMetadata()
    {
        JsonObject output = new JsonObject();
        output["car"] = GameManager.Instance.Settings.CarName;
        output["skin"] = CarManager.Instance.GetSelectedCar().GetSelectedSkin().textureName;
        output["upgrades"] = System.Convert.ToBase64String(CarProperties.Values.Serialize(upgradeLevels));

        if(this.ghost.mode == GhostRecorder.GhostMode.Record)
        {
            output["ghost"] = System.Convert.ToBase64String(this.ghost.GetBytes());
        }

        return output;
    }

    /// <summary>
    /// Orders cars by descending progress. Equal progress compares as 0.
    /// </summary>
    public int CompareTo(ArcadeCarController other)
    {
        int thisCarProgress = GetRaceProgress();
        int otherCarProgress = other.GetRaceProgress();
        if (thisCarProgress > otherCarProgress)
        {
            return -1;
        }
        else if (otherCarProgress > thisCarProgress)
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Lerp time grows as the stored normal max speed falls. For example, 0.6 gives 0.75 + 0.4 =
    /// 1.15.
    /// </summary>
    public void SetStoredCar(StoredCar carValues)
    {
        this.carValues = carValues;

        var lerpTime = 0.75f + (1f - carValues.maxValues.normalMaxSpeed);
        this.input.SetLerpTime(lerpTime);
    }
}
