/*
 * Records a car's driving as sparse input changes plus a physics snapshot every frameInterval+1
 * fixed frames, packs them into bytes, and replays them on another car as a ghost. Race events
 * drive the shared counters: OnRaceStart arms recording or playback, OnPlayerFinished stops
 * recording, and OnResetGame rewinds frameNumber, timer and the read indexes. In playback,
 * FixedUpdate applies each stored input on its exact frame and, during the last lerpDistance
 * frames of each cycle, blends the car toward the next snapshot. GetBytes and the static Get and
 * DeSerialize methods write and read the same byte layout, and LoadData catches up to the race's
 * current frame when the race is already running.
 */
using System.Collections.Generic;
using UnityEngine;

public class GhostRecorder : MonoBehaviour {

    public GhostMode mode = GhostMode.None;

    public bool useLerp = true;

    /// <summary>
    /// Sets the snapshot spacing: timer runs 0..frameInterval, so 15 gives one snapshot every 16
    /// fixed frames. It is also the first byte of the serialized data, where 0 marks an empty
    /// ghost.
    /// </summary>
    public byte frameInterval = 15;
    /// <summary>
    /// Number of fixed frames before each snapshot over which playback blends toward it.
    /// </summary>
    public int lerpDistance = 3;

    /// <summary>
    /// Counts fixed frames since race start; as a ushort it wraps to 0 after 65535, the same width
    /// that FrameData.frame is stored in.
    /// </summary>
    ushort frameNumber = 0;
    bool started = false;

    /// <summary>
    /// The last input byte added to data; only changes against it are recorded.
    /// </summary>
    byte previousInput;
    float steering;
    int timer;
    /// <summary>
    /// Index in data of the next input to apply during playback.
    /// </summary>
    int latestInputIndex;
    /// <summary>
    /// Index in positionData of the next snapshot to blend toward.
    /// </summary>
    int currentPosition;

    public List<FrameData> data { get; private set; }
    public List<Position> positionData { get; private set; }
    ArcadeCarController car;

    /// <summary>
    /// Blend start captured during playback; null means it is captured on the next frame.
    /// </summary>
    Position startLerpPosition;

    public enum GhostMode {
        None,
        Record,
        Playback,
    }

    void Awake() {
        data = new List<FrameData>();
        positionData = new List<Position>();
        car = GetComponent<ArcadeCarController>();
        Race.OnRaceStart += OnRaceStart;
        Race.OnPlayerFinished += OnRaceEnd;
        Race.OnResetGame += OnRaceReset;
    }

    void Start() {
        // Only the player's car in a time trial becomes a recorder, and only when no mode was set
        // beforehand.
        if (mode == GhostMode.None && car == GameManager.Instance.PlayerCar && GameManager.Instance.IsTimeTrial()) {
            mode = GhostMode.Record;
        }
    }

    void Update() {
        if (GameManager.Instance.PlayerCar != null) {
            if (mode == GhostMode.Playback && car != null) {
                // Fades the ghost with its distance to the player. Alpha is the squared distance
                // over 100, so 5 units gives 0.25 and 10 units or more gives full opacity.
                float alpha = Mathf.Clamp01((car.transform.position - GameManager.Instance.PlayerCar.transform.position).sqrMagnitude / 100f);

                car.SetAlpha(alpha);
            }
        }
    }

    void OnDestroy() {
        Race.OnRaceStart -= OnRaceStart;
        Race.OnPlayerFinished -= OnRaceEnd;
        Race.OnResetGame -= OnRaceReset;
     }

    public void OnRaceStart() {
        started = true;
        // Recording starts from empty lists, so each race start discards the previous run.
        if (mode == GhostMode.Record) {
            data.Clear();
            positionData.Clear();
        } else if (mode == GhostMode.Playback) {
            car.StartCar();
        }
    }

    void OnRaceReset() {
        latestInputIndex = 0;
        previousInput = 0;
        frameNumber = 0;
        timer = 0;
        currentPosition = 0;
        started = false;
        finished = false;

        if (mode == GhostMode.Playback) {
            // A ghost is placed back at child 0 of SpawnPoints before its car is reset.
            transform.position = SceneReferences.Instance.SpawnPoints.GetChild(0).position;
            transform.rotation = SceneReferences.Instance.SpawnPoints.GetChild(0).rotation;

            car.Reset();
        }
    }

    void SetLayer(GameObject go) {
        // Only objects on the Players layer move to Ghost; other layers in the hierarchy stay as
        // they are.
        if (go.layer == LayerMask.NameToLayer("Players")) {
            go.layer = LayerMask.NameToLayer("Ghost");
        }

        foreach (Transform child in go.transform) {
            SetLayer(child.gameObject);
        }
    }

    public void LoadData(byte[] ghostData, byte[] upgradeData) {

        gameObject.name = "Ghost";
        // Byte 0 is frameInterval; an empty array or a zero first byte skips loading and leaves
        // the mode unchanged.
        if (ghostData != null && ghostData.Length > 0 && ghostData[0] > 0) {
            Debug.Log("ghost len: " + ghostData.Length);
            frameInterval = ghostData[0];
            int offset = 1;
            List<FrameData> frames;
            List<Position> positions;
            try {
                // GetFrames advances offset past the input table, so GetPositions reads from where
                // it ended.
                frames = GetFrames(ghostData, ref offset);
                positions = GetPositions(ghostData, ref offset);
            } catch (System.ArgumentException) {
                frames = new List<FrameData>();
                positions = new List<Position>();
            }
            data = frames;
            positionData = positions;

            // Playback needs at least one snapshot; inputs alone do not switch the car into it.
            if (positionData.Count > 0) {
                mode = GhostMode.Playback;
                SetLayer(gameObject);
                // The ghost raises no lap or checkpoint events and takes no player input.
                car.lapCheck.DisableEvents = true;
                car.input.enabled = false;
                Debug.Log("Loaded " + data.Count + " frames and " + positionData.Count + " positions");
                car.InitMaterials();

                //Start ghost from where race is.
                if (Race.Instance != null && Race.Instance.RaceState == Race.State.STARTED) {
                    // Joining a race already underway: snapshots fall every frameInterval+1 frames
                    // because timer runs 0..frameInterval.
                    frameNumber = Race.Instance.FrameNumber;
                    // With frameInterval 15 and race frame 100, currentPosition is 100 / 16 = 6
                    // and timer is 100 % 16 = 4.
                    currentPosition = frameNumber / (frameInterval + 1);
                    timer = frameNumber % (frameInterval + 1);

                    // Applies every input that is already due, so steering matches the current
                    // frame, and stops at the first input still ahead.
                    for (int i = 0; i < data.Count; i++) {
                        if (data[i].frame > frameNumber) {
                            latestInputIndex = i;
                            break;
                        } else {
                            DeCompress(data[i].input);
                        }
                    }

                    // Called directly because the race start event has already fired.
                    OnRaceStart();
                }

            } else {
                Debug.LogError("Position data count: " + positionData.Count + ", input data count: " + data.Count);
            }
        }

        if (upgradeData != null) {
            // Upgrades are applied even when the ghost data was empty or rejected.
            car.SetUpgrades((CarProperties.Values) CarProperties.Values.DeSerialize(upgradeData));
        }
    }

    void OnRaceEnd(ArcadeCarController car, float totalTime) {
        // The event fires for any car; only this recorder's own car stops recording.
        if (this.car == car) {
            started = false;
        }
    }

    public void SetData(List<FrameData> data) {
        // Replaces only the input list; positionData and frameInterval stay as they were.
        this.data = data;
    }

    /// <summary>
    /// Packs the input into bit flags: 128 for steering left (negative), 64 for steering right, 32
    /// for boosting. Steering -0.3 while boosting gives 128 + 32 = 160; the amount of steering is
    /// lost.
    /// </summary>
    byte Compress() {
        byte b = 0;
        if (car.steeringInput < 0.0f) {
            b += 128;
        } else if (car.steeringInput > 0.0f) {
            b += 64;
        }
        if (car.IsBoosting()) {
            b += 32;
        }

        return b;
    }

    void DeCompress(byte input) {
        // Bit 128 wins if both steering bits are set, so replayed steering is always -1, 0 or 1.
        if ((input & 128) > 0) {
            steering = -1f;
        } else if ((input & 64) > 0) {
            steering = 1f;
        } else {
            steering = 0f;
        }
        // A boost starts only on an entry with this bit; DeCompress never stops one.
        if ((input & 32) > 0) {
            car.StartBoost();
        }
        car.steeringInput = steering;
    }

    void OnGhostFinished() {
        finished = true;
        car.input.enabled = true;
        // Hands the car from replayed input to AI once the recording is used up.
        car.SwitchToAI();
        if (GameManager.Instance.Settings.GhostViewMode) {
            // Invoke looks BackToMenu up by name, so renaming that method breaks this call without
            // a compile error.
            Invoke("BackToMenu", 2);
        }
    }

    // After a ghost view, back to the menu as UI.Exit does.
    void BackToMenu() {
        Time.timeScale = 1.0f;
        Application.LoadLevel("mainmenu");
    }

    bool finished = false;
    void FixedUpdate() {
        if (mode == GhostMode.None) {
            return;
        }

        // Nothing is recorded or played until the engine runs and the race has started; once the
        // ghost finishes, the counters stop advancing.
        if (car.EngineRunning() && started && !finished) {
            if (mode == GhostMode.Record) {

                byte input = Compress();

                if (previousInput != input) {
                    // A leading all-off entry could appear when data was cleared at race start
                    // while previousInput still held the last input of the previous run. This
                    // check keeps the first stored entry non-zero.
                    if (input > 0 || data.Count > 0) {
                        //Make sure first frame is "off"
                        var newData = new FrameData();
                        newData.frame = frameNumber;
                        newData.input = input;
                        data.Add(newData);
                        previousInput = input;
                    }
                }

                // With frameInterval 15, snapshots are taken at frames 15, 31, 47 and so on, one
                // per cycle.
                if (timer == frameInterval) {
                    var pos = new Position();
                    pos.pos = transform.position;
                    pos.rot = transform.rotation;
                    pos.vel = car.carRigidBody.velocity;
                    pos.angularVel = car.carRigidBody.angularVelocity;
                    pos.friction = car.frictionMultiplier;
                    pos.sidewaysFriction = car.sideWaysFrictionMult;
                    pos.sidewaysFrictionTo = car.sideWaysFrictionMultTo;
                    positionData.Add(pos);
                }
            } else if (mode == GhostMode.Playback) {
                // Inputs apply only on an exact frame match, at most one per fixed frame, which
                // matches recording, since it stores at most one per frame.
                if (latestInputIndex < data.Count && data[latestInputIndex].frame == frameNumber) {
                    DeCompress(data[latestInputIndex].input);
                    latestInputIndex++;
                }

                if (currentPosition < positionData.Count) {
                    // Captures the ghost's own state lerpDistance frames before the snapshot as
                    // the start of the blend; with 15 and 3 that is timer 12. A ghost loaded later
                    // in the blend starts it from where it is.
                    if (timer == frameInterval - lerpDistance || startLerpPosition == null) {
                        startLerpPosition = new Position();
                        startLerpPosition.pos = transform.position;
                        startLerpPosition.rot = transform.rotation;
                        startLerpPosition.vel = car.carRigidBody.velocity;
                        startLerpPosition.angularVel = car.carRigidBody.angularVelocity;
                        startLerpPosition.friction = car.frictionMultiplier;
                        startLerpPosition.sidewaysFriction = car.sideWaysFrictionMult;
                        startLerpPosition.sidewaysFrictionTo = car.sideWaysFrictionMultTo;
                    }

                    if (timer >= frameInterval - lerpDistance) {
                        Position pos = positionData[currentPosition];
                        // With frameInterval 15 and lerpDistance 3, t is 0 at timer 12, about 0.33
                        // at 13, about 0.67 at 14 and 1 at 15, so the car lands exactly on the
                        // snapshot.
                        float t = 1f - (float)(frameInterval - timer) / (float)(lerpDistance);
                        // With useLerp off, only timer == frameInterval passes; there t is 1, so
                        // the car jumps straight to the snapshot.
                        if (useLerp || timer == frameInterval) {
                            transform.position = Vector3.Lerp(startLerpPosition.pos, pos.pos, t);
                            car.carRigidBody.velocity = Vector3.Lerp(startLerpPosition.vel, pos.vel, t);
                            car.carRigidBody.angularVelocity = Vector3.Lerp(startLerpPosition.angularVel, pos.angularVel, t);
                            transform.rotation = Quaternion.Slerp(startLerpPosition.rot, pos.rot, t);
                            // The friction values blend from the car's live value rather than the
                            // captured start, so they close the gap faster but still reach the
                            // snapshot at t = 1.
                            car.frictionMultiplier = Mathf.Lerp(car.frictionMultiplier, pos.friction, t);
                            car.sideWaysFrictionMult = Mathf.Lerp(car.sideWaysFrictionMult, pos.sidewaysFriction, t);
                            car.sideWaysFrictionMultTo = Mathf.Lerp(car.sideWaysFrictionMultTo, pos.sidewaysFrictionTo, t);
                        }

                        if (timer == frameInterval) {
                            currentPosition++;
                            // Clearing it makes the next cycle capture a fresh start.
                            startLerpPosition = null;
                        }
                    }
                } else {
                    // After the last snapshot, the ghost ends once no recorded input is still
                    // ahead.
                    if (data.Count == 0 || data[data.Count - 1].frame < frameNumber) {
                        OnGhostFinished();
                    }
                }
            }

            frameNumber++;
            timer++;
            // Wraps after frameInterval, so one cycle is frameInterval + 1 frames long.
            if (timer > frameInterval) {
                timer = 0;
            }
        }
    }

    /// <summary>
    /// One recorded input change: the packed flags from Compress and the frame on which they took
    /// effect.
    /// </summary>
    public class FrameData {
        public byte input;
        public ushort frame;
    }
    /// <summary>
    /// A physics snapshot restored during playback. GetBytes writes its 16 floats in the order pos,
    /// rot, vel, angularVel, friction, sidewaysFriction, sidewaysFrictionTo.
    /// </summary>
    public class Position {
        public Vector3 pos;
        public Quaternion rot;
        public Vector3 vel, angularVel;

        public float sidewaysFriction;
        public float sidewaysFrictionTo;
        public float friction;
    }

    /// <summary>
    /// Layout: 1 byte frameInterval, an int32 input count, 3 bytes per input (ushort frame, then
    /// the input byte), an int32 snapshot count, then 64 bytes per snapshot. Two inputs and one
    /// snapshot give 1 + 4 + 6 + 4 + 64 = 79 bytes. BitConverter uses the machine's byte order.
    /// </summary>
    public byte[] GetBytes() {
        List<byte> tmpData = new List<byte>();
        tmpData.Add(frameInterval);

        tmpData.AddRange(System.BitConverter.GetBytes(data.Count));
        foreach (var entry in data) {
            tmpData.AddRange(System.BitConverter.GetBytes(entry.frame));
            tmpData.Add(entry.input);
        }
        tmpData.AddRange(System.BitConverter.GetBytes(positionData.Count));
        foreach (var pos in positionData) {
            tmpData.AddRange(System.BitConverter.GetBytes(pos.pos.x));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.pos.y));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.pos.z));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.rot.x));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.rot.y));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.rot.z));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.rot.w));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.vel.x));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.vel.y));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.vel.z));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.angularVel.x));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.angularVel.y));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.angularVel.z));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.friction));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.sidewaysFriction));
            tmpData.AddRange(System.BitConverter.GetBytes(pos.sidewaysFrictionTo));
        }
        return tmpData.ToArray();
    }

    public static List<FrameData> GetFrames(byte[] bytes, ref int byteOffset) {
        var output = new List<FrameData>();

        int count = System.BitConverter.ToInt32(bytes, byteOffset);
        byteOffset += 4;

        int frameSize = 2;
        // Rejects counts the remaining bytes cannot hold: 10 bytes left after the count allows at
        // most 10 / 3 = 3 frames.
        if (count < 0 || count > (bytes.Length - byteOffset) / (frameSize + 1)) {
            throw new System.ArgumentException("Frame count exceeds data length");
        }
        while (count > 0) {
            var data = new FrameData();
            data.frame = System.BitConverter.ToUInt16(bytes, byteOffset);
            byteOffset += frameSize;

            data.input = bytes[byteOffset];
            byteOffset += 1;
            output.Add(data);
            count--;
        }
        return output;
    }

    public static List<Position> GetPositions(byte[] bytes, ref int byteOffset) {
        var output = new List<Position>();

        int count = System.BitConverter.ToInt32(bytes, byteOffset);
        byteOffset += 4;

        // Three vectors, a quaternion and three floats make 16 floats of 4 bytes each.
        const int positionSize = 16 * 4;
        if (count < 0 || count > (bytes.Length - byteOffset) / positionSize) {
            throw new System.ArgumentException("Position count exceeds data length");
        }
        while (count > 0) {
            var newPosition = new Position();
            //This is used to pass the offset by reference
            newPosition.pos = DeSerializeVector(bytes, ref byteOffset);
            newPosition.rot = DeSerializeQuaternion(bytes, ref byteOffset);
            newPosition.vel = DeSerializeVector(bytes, ref byteOffset);
            newPosition.angularVel = DeSerializeVector(bytes, ref byteOffset);
            newPosition.friction = DeSerializeFloat(bytes, ref byteOffset);
            newPosition.sidewaysFriction = DeSerializeFloat(bytes, ref byteOffset);
            newPosition.sidewaysFrictionTo = DeSerializeFloat(bytes, ref byteOffset);
            output.Add(newPosition);
            count--;
        }
        return output;
    }

    /// <summary>
    /// Reads one float at i and moves i past it; the Vector and Quaternion readers chain through
    /// this.
    /// </summary>
    public static float DeSerializeFloat(byte[] bytes, ref int i) {
        float data = System.BitConverter.ToSingle(bytes, i);
        i += 4;
        return data;
    }

    public static Vector3 DeSerializeVector(byte[] bytes, ref int i) {
        float x = DeSerializeFloat(bytes, ref i);
        float y = DeSerializeFloat(bytes, ref i);
        float z = DeSerializeFloat(bytes, ref i);

        return new Vector3(x, y, z);
    }

    public static Quaternion DeSerializeQuaternion(byte[] bytes, ref int i) {
        float x = DeSerializeFloat(bytes, ref i);
        float y = DeSerializeFloat(bytes, ref i);
        float z = DeSerializeFloat(bytes, ref i);
        float w = DeSerializeFloat(bytes, ref i);

        return new Quaternion(x, y, z, w);
    }

}
