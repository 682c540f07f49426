/*
 * Turns player controls or a bot driver into steering and boost requests on the car's
 * ArcadeCarController. Update sets steeringInput to zero each frame, then fills it from touch or
 * keyboard via UpdateInput, from the gamepad axis, or from the spline-following bot logic. Remote
 * cars that are not online are switched to AI, and the method returns early while paused or when
 * another client owns the networked view. The bot steers toward a spline point a speed-dependent
 * distance ahead and holds steering near zero for a random delay set by SetLerpTime. It boosts on
 * long straights or at boost points, with timing and spline choice set by SetBotDifficulty. Reset,
 * hooked to the race reset event, restores player control type and spline progress.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class CarInputController : MonoBehaviour
{
  /// <summary>
  /// Captured in Start from controlType so Update and Reset can restore it after the car is
  /// switched to AI or gamepad.
  /// </summary>
  [NonSerialized]
  public ControlType startingControlType;
  [RangeAttribute(0, 1)]
  public float AIBoostThreshold = 0.5f;

  public KeyCode throttle;
  public KeyCode keyLeft;
  public KeyCode keyRight;
  public KeyCode boostKey;

  public ControlType controlType = ControlType.Touch;

  public AnimationCurve AISteeringCurve;

  [RangeAttribute(0, 1)]
  public float SplineDirectionScalar;

  private bool useBoostPoints = false;

  private float botBoostTimer;

  [RangeAttribute(0, 50)]
  public int MinSplineOffset = 7;
  [RangeAttribute(0, 50)]
  public int MaxSplineOffset = 25;
  
  [RangeAttribute(0, 1)]
  public float difficulty = 0.4f;

  /// <summary>
  /// Random per-car offset from the racing line, so bots don't stack on top of each other.
  /// System.Random.Next excludes the upper bound, so x ranges from -6 to 5 and z from 0 to 5.
  /// One generator serves every car, so cars made at the same moment get their own offsets.
  /// </summary>
  private static System.Random offsetRandom = new System.Random();
  /// <summary>
  /// Applied in the car's local frame when the bot picks its aim point, so it shifts the aim
  /// sideways and ahead relative to the car.
  /// </summary>
  private Vector3 splinePositionOffset = new Vector3(offsetRandom.Next(-6, 6), 0, offsetRandom.Next(0, 6));
  /// <summary>
  /// Larger values shorten the look-ahead at a given speed; SetBotDifficulty replaces this default
  /// with 55 times one minus difficulty, plus up to 5.
  /// </summary>
  private float botDifficultyModifier = 25;
  public float minOffsetModifier = 0.8f;
  public float maxOffsetModifier = 1.5f;
  public float velocityMagnitudeModifier = 1;

  public float ignoreInputTime = 1.5f;

  private bool isSwappedButtons = false;

  private float steeringSpeed = 50;

  private ArcadeCarController carController;
  private PhotonView photonView;

  private Spline[] _AISplines;
  /// <summary>
  /// Fetched from SceneReferences on first read and reused afterwards.
  /// </summary>
  public Spline[] AISplines
  {
    get
    {
      if(_AISplines == null)
      {
        _AISplines = SceneReferences.Instance.Splines.GetComponentsInChildren<Spline>();
      }
      return _AISplines;
    }
    private set
    {
      _AISplines = value;
    }
  }
  public int currentSpline = 0;

  /// <summary>
  /// Cleared and refilled by each UpdateInput call.
  /// </summary>
  private List<MyInput> input = new List<MyInput>(8);
  public int lastSplineIndex = 0;

  private float steeringTo = 0;
  private float steering = 0;

  /// <summary>
  /// Signed collision push: positive blocks right steering, negative blocks left, and it decays
  /// toward zero in Update.
  /// </summary>
  private float steeringReaction = 0;

  /// <summary>
  /// Starts negative from SetLerpTime and advances only while the race is STARTED; bot steering is
  /// zero below 0 and ramps up until it passes ignoreInputTime.
  /// </summary>
  private float timeCounter = 0;

  public MultiplayerCar multiplayerCar;

  private float boostActivateTimer;

  void Start ()
  {
    carController = GetComponent<ArcadeCarController>();
    photonView = GetComponent<PhotonView>();
    multiplayerCar = GetComponent<MultiplayerCar>();

    isSwappedButtons = SettingsManager.GetString("swapButtons") == "On";

    SetLerpTime(0);

    startingControlType = controlType;

    LapCheck.OnFinishedLap += OnFinishedLap;
    Race.OnResetGame += Reset;
	}

  private void OnDestroy()
  {
    LapCheck.OnFinishedLap -= OnFinishedLap;
    Race.OnResetGame -= Reset;
  }

  /// <summary>
  /// A positive t replaces ignoreInputTime; the counter then starts at a random value in minus
  /// ignoreInputTime to 0. With 1.5 and a start of -0.5, the bot holds straight for half a second,
  /// then steering is scaled by 0.5 at a counter of 0.75.
  /// </summary>
  public void SetLerpTime(float t = 0)
  {
    if(t > 0)
    {
      ignoreInputTime = t;
    }
    Debug.Log(name + " lerp time is " + ignoreInputTime.ToString("0.00"));

    timeCounter = UnityEngine.Random.Range(-ignoreInputTime, 0f);
  }

  public void Reset()
  {
    if(carController.IsPlayer())
    {
      controlType = startingControlType;
    }
    lastSplineIndex = 0;
    SetLerpTime(0);
  }

  private void OnFinishedLap(ArcadeCarController car, int lapNumber, float lapTime)
  {
    if(controlType == ControlType.AI && car == carController)
    {
    }
  }

  public void SetBotDifficulty(float difficulty)
  {
    this.difficulty = difficulty;
    // With five splines and difficulty 0.4 this is round(1.6), so spline 2.
    currentSpline = Mathf.RoundToInt(difficulty * (AISplines.Length - 1));
    Debug.Log("using spline " + currentSpline + " of " + (AISplines.Length - 1) + " total");
    botDifficultyModifier = 55 * (1 - difficulty) + UnityEngine.Random.Range(0f, 5f);
    // Bots at 0.5 and above boost at the default spline's boost points; weaker bots wait for a
    // straight instead.
    if(difficulty < 0.5)
    {
      useBoostPoints = false;
    }else{
      useBoostPoints = true;
    }
  }

  private bool touchLeft = false, touchRight = false, touchBoost = false;

  public void SetTouchBoost()
  {
    touchBoost = true;
  }

  public void SetTouchInput(bool left, bool right)
  {
    touchLeft = left;
    touchRight = right;
  }

  public void UpdateInput()
  {
    input.Clear();

    bool left = false, right = false, boostL = false, boostR = false;
    // A touch on the steering side of UI.Instance.buttonBorder steers by screen half; any other
    // touch is a boost, and swapping the buttons flips which side is which. Touches over UI
    // elements are skipped.
    if(controlType == ControlType.Touch && Input.touchCount > 0)
    {
      for (int touchIndex = 0; touchIndex < Input.touchCount; touchIndex++) {
        var touch = Input.touches[touchIndex];
        if (EventSystem.current.IsPointerOverGameObject(touch.fingerId))
          continue;
        bool buttonDown = touch.phase == TouchPhase.Began;
        bool buttonUp = touch.phase == TouchPhase.Ended;
        if ((!isSwappedButtons && touch.position.y < UI.Instance.buttonBorder) || (isSwappedButtons && touch.position.y > UI.Instance.buttonBorder))
        {
          // move track

          if(touch.position.x < Screen.width / 2f)
          {
            input.Add(new MyInput(InputType.Left, buttonDown, buttonUp));
            left = true;
          }

          // A touch exactly on the screen's middle column adds neither left nor right.
          if(touch.position.x > Screen.width / 2f)
          {
            input.Add(new MyInput(InputType.Right, buttonDown, buttonUp));
            right = true;
          }
        }else{
          input.Add(new MyInput(InputType.Boost, buttonDown, buttonUp));
          if(touch.position.x < Screen.width / 2f)
          {
            boostL = true;
          }else{
            boostR = true;
          }
        }
      }
    }
    else if (controlType == ControlType.Keyboard){

      // The release frame is also reported, so the key-up edge is seen even though GetKey is
      // already false then.
      if (Input.GetKey(keyLeft) || Input.GetKeyUp(keyLeft))
      {
        bool buttonDown = Input.GetKeyDown(keyLeft);
        bool buttonUp = Input.GetKeyUp(keyLeft);
        input.Add(new MyInput(InputType.Left, buttonDown, buttonUp));
      }
      if (Input.GetKey(keyRight) || Input.GetKeyUp(keyRight))
      {
        bool buttonDown = Input.GetKeyDown(keyRight);
        bool buttonUp = Input.GetKeyUp(keyRight);
        input.Add(new MyInput(InputType.Right, buttonDown, buttonUp));
      }

      // Boost is reported only on the press and release frames, not while held.
      if (Input.GetKeyDown(boostKey) || Input.GetKeyUp(boostKey)){
        bool buttonDown = Input.GetKeyDown(boostKey);
        bool buttonUp = Input.GetKeyUp(boostKey);
        input.Add(new MyInput(InputType.Boost, buttonDown, buttonUp));
      }
    }

    if(carController.IsPlayer()) {
      UI.Instance.SetButtons(left, right, boostL, boostR);
    }
  }
  	
	void Update ()
  {
    if(Race.Instance.RaceState == Race.State.STARTED){
      timeCounter += Time.deltaTime;
    }
    
    if(!carController.IsLocal())
    {
      if(!multiplayerCar.IsOnline){
        controlType = ControlType.AI;
      }else{
        controlType = startingControlType;
      }
    }

    // Update stops here for online cars whose networked view belongs to another client, so their
    // steering is left as it was.
    bool notMine = PhotonNetwork.room != null && photonView != null && !photonView.isMine && multiplayerCar.IsOnline;
    if (PauseMenu.IsOpen() || notMine) {
      return;
    }
    carController.steeringInput = 0;

    // This also makes the gamepad block below run in the same frame, so pressing the button both
    // switches to gamepad and starts a boost.
    if(Input.GetKeyDown(KeyCode.Joystick1Button0)){
      controlType = ControlType.Gamepad;
    }

    bool pressedLeft = false;
    bool pressedRight = false;

    if (controlType == ControlType.Touch || controlType == ControlType.Keyboard){
      UpdateInput();
      var cnt = input.Count;
      for (int i = 0; i < cnt; i++) {
        // The first Left or Right entry wins because later ones require steering still at zero;
        // left and right held together steer the way of whichever was added first.
        if(input[i].inputType == InputType.Left && carController.steeringInput == 0){
          pressedLeft = true;
          carController.steeringInput = -1;
        }

        if(input[i].inputType == InputType.Right && carController.steeringInput == 0){
          pressedRight = true;
          carController.steeringInput = 1;
        }

        if(input[i].inputType == InputType.Boost)
        {
          carController.StartBoost();
        }
      }
      // The on-screen boost button (UI.OnBoostButton) sets touchBoost.
      if(touchBoost)
      {
        touchBoost = false;
        carController.StartBoost();
      }
    }

    if(controlType == ControlType.Gamepad){
      carController.steeringInput = Input.GetAxis("Horizontal");

      if(Input.GetKeyDown(KeyCode.Joystick1Button0)) {
        carController.StartBoost();
      }
    }

    if (controlType == ControlType.AI)
    {
      // bot control
      Spline spline = AISplines[currentSpline];
      // A remote bot that is not online follows the default spline from the car's own spline
      // index.
      if(GameManager.Instance.Settings.IsMultiplayer && !multiplayerCar.IsOnline && !carController.IsLocal())
      {
        spline = SceneReferences.Instance.DefaultSpline;
        lastSplineIndex = carController.lastSplineIndex;
      }
      // Searches near the previous index, with 100 divided by the spline's point interval as the
      // third argument.
      lastSplineIndex = spline.GetClosestIndex(transform.position, lastSplineIndex, (int)(100 / spline.PointInterval));

      //Dynamic offset depending on speed
      int offset = (int)Mathf.Clamp(carController.carRigidBody.velocity.magnitude * (carController.carRigidBody.velocity.magnitude / (80 + botDifficultyModifier)) + velocityMagnitudeModifier, MinSplineOffset * minOffsetModifier, MaxSplineOffset * maxOffsetModifier);
      // Converts units to points; at an interval of 2 the 9 units become 4 points, and an interval
      // larger than the distance gives 0.
      offset = (int)(offset / spline.PointInterval);

      //Position based on offset
      closestPoint = spline.GetPointWithIndex(spline.NextRealPoint(lastSplineIndex, offset), false);
      closestPoint.pos += transform.TransformDirection(splinePositionOffset);


      Vector3 currentPos = spline.GetPosition(lastSplineIndex, false);
      var guideVector = (closestPoint.pos - transform.position).normalized;
      // SplineDirectionScalar blends from heading straight at the aim point (0) to following the
      // spline's direction there (1).
      var forwardVector = Vector3.Lerp(guideVector, closestPoint.dir, SplineDirectionScalar);

      //Distance to closest spline point
      var distToSpline = currentPos - transform.position;
      var sqrMag = distToSpline.sqrMagnitude;
      // Only past 5 units from the nearest spline point; at 20 units t is 400/1600 = 0.25, and
      // from 40 units on the bot heads straight back to the line.
      if(sqrMag > 25)
      {
        var t = Mathf.Clamp01(sqrMag / 40 / 40);
        forwardVector = Vector3.Lerp(forwardVector, distToSpline.normalized, t);
      }

      var steeringDir = Vector3.Dot(transform.right, forwardVector);

      // Positive means the aim lies to the car's right; the curve shapes the size but keeps the
      // sign.
      float target = steeringDir != 0 ? Mathf.Sign(steeringDir) * AISteeringCurve.Evaluate(Mathf.Abs(steeringDir)) : 0;

      if(steeringReaction != 0){
        if(steeringReaction > 0)
        {
          target = Mathf.Clamp(target, -1f, 0f);
        }else{
          target = Mathf.Clamp(target, 0, 1f);
        }
        steeringReaction = Mathf.Lerp(steeringReaction, 0, Time.deltaTime * 5);
        if(Mathf.Abs(steeringReaction) < 0.01f){
          steeringReaction = 0;
        }
      }

      if(carController.IsDrifting())
      {
        target = Mathf.Clamp(target * 2, -1f, 1f);
      }

      // Steering is reduced to full left, none or full right, so only the sign of target reaches
      // the car.
      if(target > 0)
      {
        carController.steeringInput = 1;
      }else if(target < 0)
      {
        carController.steeringInput = -1;
      }else{
        carController.steeringInput = 0;
      }

      if(timeCounter <= ignoreInputTime)
      {
        if(timeCounter < 0){
          carController.steeringInput = 0;
        }else{
          // Halfway through ignoreInputTime the bot steers at half strength.
          carController.steeringInput = Mathf.Lerp(0, carController.steeringInput, timeCounter / ignoreInputTime);
        }
      }

      //boost if on straight line
      botBoostTimer += Time.deltaTime;
      // With difficulty 0.6 and distanceToPlayer 0.5 this is 0.4 times 35, so 14 seconds; the
      // timer keeps running until a boost actually starts.
      float MAX_TIME = (1 - difficulty) * (45 - (20 * carController.distanceToPlayer));

      if(difficulty > 0.25f && !carController.boosting && carController.boostAmount >= carController.boostBar && botBoostTimer >= MAX_TIME){
        if(!useBoostPoints && IsStraight()){
          botBoostTimer = 0;
          carController.StartBoost();
        }else if(useBoostPoints && SceneReferences.Instance.DefaultSpline.CheckForBoostPoint(carController.lastSplineIndex)){
          botBoostTimer = 0;
          carController.StartBoost();
        }
      }
    }
	}

  private Spline.SplinePosition closestPoint;

	public void OnCollisionEnter (Collision col)
  {
    // Reacts only to cars tagged PlayerCar hit on the CarCollider layer, and only to side hits
    // where the normal is more than 0.3 along the car's right.
    if(col.gameObject.tag == "PlayerCar" && col.contacts[0].otherCollider.gameObject.layer == LayerMask.NameToLayer("CarCollider"))
    {
      var steeringDir = Vector3.Dot(transform.right, col.contacts[0].normal);
      if(Mathf.Abs(steeringDir) > 0.3)
      {
        // A relative speed of 35 gives a scale of 1; the reaction pushes against the side the
        // contact normal points to.
        float scale = col.relativeVelocity.magnitude / 35;
        steeringReaction = carController.carProperties.reactionTime * scale * -Mathf.Sign(steeringDir);
      }
    }
  }

  private bool IsStraight()
  {
    var lookDist = 50;
    // Looks 50 units ahead, expressed as a number of default spline points.
    var pointCount = (int)(lookDist / SceneReferences.Instance.DefaultSpline.PointInterval);
    var index = lastSplineIndex;
    while (pointCount > 0)
    {
      // Wraps past the last point back to the start so laps are followed around the loop.
      if (index >= SceneReferences.Instance.DefaultSpline.RealPoints.Count)
      {
        index -= SceneReferences.Instance.DefaultSpline.RealPoints.Count;
      }

      var dir = SceneReferences.Instance.DefaultSpline.GetDirection(index, false);
      // Copying z into y lets the Vector2 comparison use the horizontal x and z; any point 10
      // degrees or more off the car's heading makes the stretch not straight.
      dir.y = dir.z;

      var myDir = transform.forward;
      myDir.y = myDir.z;

      if (Vector2.Angle(myDir, dir) >= 10)
      {
        return false;
      }
      pointCount--;
      index++;
    }

    return true;
  }

  
  public enum InputType { None, Left, Right, Boost}

  public class MyInput {
    public InputType inputType;
    public bool keyDown, keyUp;
    public MyInput(InputType type, bool down, bool up)
    {
      this.inputType = type;
      this.keyDown = down;
      this.keyUp = up;
    }
  }
}
