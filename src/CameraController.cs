/*
 * Moves a physics-driven camera so it chases one target car. Start caches the car and this
 * object's Rigidbody, places the camera with Init and subscribes to the car and race reset events;
 * OnDestroy removes those handlers. While the race is STARTING, FixedUpdate blends from a wide
 * intro offset to the chase pose. After that, Move aims a little ahead of where the car is
 * heading, plus a collision shake that AddHitOffset adds and Move lets fade.
 */
using UnityEngine;

public class CameraController : MonoBehaviour
{
  /// <summary>
  /// Awake assigns this, so with several cameras the last one to wake is the one other code
  /// reaches.
  /// </summary>
  public static CameraController Instance;
	public Transform target;
  /// <summary>
  /// Both offsets are world-space vectors added to the target's position, so they do not turn with
  /// the car.
  /// </summary>
  public Vector3 offsetIntro = new Vector3(-56,75,-20);
	public Vector3 offset = new Vector3(-36,55,-20);

  private Rigidbody camRigidbody;
  private ArcadeCarController car;
  private bool introInited;

  /// <summary>
  /// AddHitOffset adds to hitOffset, Move eases hitOffsetLerp toward it, and Move also lets
  /// hitOffset decay back to zero.
  /// </summary>
  private Vector3 hitOffset = Vector3.zero;
  private Vector3 hitOffsetLerp = Vector3.zero;
  private float forwardDistance = 6.5f;
  private Vector3 targetDir = Vector3.zero;

  private void Awake()
  {
    Instance = this;
  }

  // Use this for initialization
  void Start () {
    if(target != null)
    {
      car = target.GetComponent<ArcadeCarController>();
    }

    camRigidbody = GetComponent<Rigidbody>();

    Application.targetFrameRate = 60;
    Init();

    ArcadeCarController.OnResetToRoad += OnCarReset;
    ArcadeCarController.OnTeleportToCheckpoint += OnCarReset;
    Race.OnResetGame += OnResetGame;
	}

  private void OnDestroy()
  {
    ArcadeCarController.OnResetToRoad -= OnCarReset;
    ArcadeCarController.OnTeleportToCheckpoint -= OnCarReset;
    Race.OnResetGame -= OnResetGame;
  }

  private void OnResetGame()
  {
    // Clearing introInited makes the next STARTING step snap to the intro pose instead of blending
    // from wherever the camera is.
    introInited = false;
    SetTarget(car, true);
  }

  private void OnCarReset(ArcadeCarController resetCar)
  {
    if(resetCar.transform == target)
    {
      hitOffset = Vector3.zero;
    }
  }

  public void Init()
  {
    if(target != null)
    {
      hitOffset = Vector3.zero;
      transform.position = target.position + offset;
      // Requires a Rigidbody on the target; the look direction mixes half the car's forward with
      // its velocity.
      targetDir = ((target.forward * 0.5f) + target.GetComponent<Rigidbody>().velocity).normalized;
      transform.rotation = Quaternion.LookRotation((target.position + targetDir * forwardDistance - transform.position).normalized);
    }
  }

  void Move(Transform target, float pos_t, float rot_t)
  {
    var targetVelocity = target.GetComponent<Rigidbody>().velocity;

    if(!car.EngineRunning()){
      targetVelocity = Vector3.zero;
    }

    var movingDir = (target.forward + targetVelocity).normalized;
    //reduce up and down if slow
    var delta = Mathf.Clamp01(targetVelocity.magnitude / car.GetMaxSpeed() * 1.5f);
    movingDir = Vector3.Lerp(target.forward, movingDir, delta);

    //reduce up velocity
    movingDir.y *= 0.5f;
    movingDir.Normalize();

    targetDir = Vector3.Slerp(targetDir, movingDir, pos_t);

    Debug.DrawLine(target.position, target.position + targetDir * forwardDistance);
    var targetPos = target.position + offset + movingDir * forwardDistance * 0.7f;
    var targetRot = Quaternion.LookRotation((target.position + movingDir * forwardDistance + hitOffsetLerp - transform.position).normalized);

    camRigidbody.MovePosition(Vector3.Lerp(transform.position, targetPos + hitOffsetLerp, pos_t));
    camRigidbody.MoveRotation(Quaternion.Slerp(transform.rotation, targetRot, rot_t));

		// At a 0.02 step pos_t is 0.19, so each step the smoothed shake closes 11.4% of its gap
		// and the shake itself loses 3.8%.
		hitOffsetLerp = Vector3.Lerp(hitOffsetLerp, hitOffset, pos_t * 0.6f);
    hitOffset = Vector3.Lerp(hitOffset, Vector3.zero, pos_t * 0.2f);
  }

  public void AddHitOffset(Vector3 add)
  {
    hitOffset += add;
  }

	void FixedUpdate () {

    if (target != null)
    {
      if(Race.Instance.RaceState == Race.State.STARTING)
      {
        // With IntroTime 2, StartDelay 3 and Timer 3.5 this gives 0.5; it stays 0 until IntroTime
        // and reaches 1 after StartDelay more.
        var intro_t = Mathf.Clamp01((Race.Instance.Timer - Race.Instance.IntroTime) / Race.Instance.StartDelay);

        var movingDir = target.forward.normalized;
        var targetPos = target.position + offset + movingDir * forwardDistance * 0.7f;
        var targetRot = Quaternion.LookRotation((target.position + movingDir * forwardDistance - transform.position).normalized);

        if(introInited)
        {
          camRigidbody.MovePosition(Vector3.Lerp(target.position + offsetIntro, targetPos, intro_t));
          camRigidbody.MoveRotation(Quaternion.Slerp(transform.rotation, targetRot, intro_t));
        }else
        {
          // On the first STARTING step the pose is set directly, so the blend above always starts
          // from the intro offset.
          transform.position = target.position + offsetIntro;
          transform.rotation = Quaternion.LookRotation((target.position + movingDir * forwardDistance - (target.position + offsetIntro)).normalized);
          introInited = true;
        }
      }else
      {
        if(car != null && car.isSleeping){
          // rot_t of 0 makes the rotation Slerp return the current rotation, so only position
          // follows; the car is woken once the camera is within 5 units of target position plus
          // offset.
          Move(target, Time.fixedDeltaTime * 3, 0);

          var dist = Vector3.Distance(target.position + offset, transform.position);
          if(dist < 5){
            car.WakeUp();
          }
        }else{
          var t = Time.fixedDeltaTime * 9.5f;
          Move(target, t, t);
        }
      }
    }
  }

  public void SetTarget(ArcadeCarController car, bool instantMove = false)
  {
    this.car = car;
    this.target = car.transform;

    if(instantMove)
    {
      Init();
    }
  }
}
