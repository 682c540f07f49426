/*
 * Synchronises a networked car over Photon. The owning client packs its pose, velocities and
 * steering sign into a 25-byte array on each serialize call. Other clients unpack it into a
 * SyncData, extrapolate a target position from the message's age, and steer the rigidbody toward
 * that target in FixedUpdate. Each float is packed as a 16-bit value in [-1, 1], so positions are
 * first mapped into the NetworkZone's local space and velocities are divided by 500. Update counts
 * the time since the last packet and marks a remote car offline after 0.6 s. FixedUpdate moves
 * nothing during the countdown or the first second of the race.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Holds the latest decoded state of a remote car plus the extrapolated target pose that
/// FixedUpdate moves toward.
/// </summary>
internal class SyncData
{
	public Vector3 position;
	public Vector3 velocity;
	public Quaternion rotation;
	public Vector3 angularVelocity;
	/// <summary>
	/// After decoding this is only -1, 0 or 1, because only the sign of steering is sent.
	/// </summary>
	public float steerInput;		// player input
	/// <summary>
	/// This is the Photon send time; it is compared with PhotonNetwork.time to get the message's
	/// age.
	/// </summary>
	public double timeStamp;

	public Vector3 positionFrom;
	public Quaternion rotationFrom;

	public Vector3 positionTo;
	public Quaternion rotationTo;
}

[RequireComponent(typeof(PhotonView))]
public class MultiplayerCar : Photon.MonoBehaviour, IPunObservable
{
	public TextMeshPro PlayerName;
	public SpriteRenderer arrowDown;
	private Rigidbody carRigidbody;
	private ArcadeCarController car;

	private SyncData latestMessage = new SyncData();
	private bool hasReceivedData;
	/// <summary>
	/// When the gap to the target is larger than this many world units, the car is teleported
	/// instead of interpolated.
	/// </summary>
	public float warpDistance = 25;
	public bool IsOnline;
	private float offlineTime = 0.6f;            // The time it takes after you stop receiving data before you consider this car to be offline
	public float offlineTimer { get; private set; }	//  Time since last message
	public float offlineTimerMax { get; private set; }	//  Max time since last message

	/// <summary>
	/// When true, the owner writes nothing to the stream, so no state is sent for this view.
	/// </summary>
	public bool stopSendingData;
	/// <summary>
	/// Set on the first FixedUpdate after data has arrived and the start gate is open, so the
	/// stored velocities and steering are applied once at that point.
	/// </summary>
	private bool StartSync;

	/// <summary>
	/// Four six-byte blocks plus one steering byte make 25 bytes; the same array is reused for
	/// every send.
	/// </summary>
	private byte[] carData = new byte[(6 * 4)+1]; // position, rotation, velocity, angularVelocity and steering in bytes
	private Color nameColor = Color.white;

	/// <summary>
	/// The name label and the arrow share one color, white with the given alpha.
	/// </summary>
	public void SetAlpha(float a)
	{
		nameColor.a = a;
		PlayerName.color = nameColor;
		arrowDown.color = nameColor;
	}

	public void Awake()
	{
		carRigidbody = GetComponent<Rigidbody>();
		car = GetComponent<ArcadeCarController>();
	}

	/// <summary>
	/// Only the sign is encoded: positive gives 1, negative gives 2 and zero gives 0, so inputs of
	/// 0.3 and 1 both arrive as 1.
	/// </summary>
	private byte GetSteeringByte(float steering)
	{
		byte data = 0;
		if (steering != 0)
		{
			if (steering > 0)
			{
				data = 1;
			}
			else
			{
				data = 2;
			}
		}
		return data;
	}

	/// <summary>
	/// Reverses GetSteeringByte; any other byte value decodes to 0.
	/// </summary>
	private float GetSteering(byte data)
	{
		float val = 0;
		if (data == 0)
		{
			val = 0;
		}
		else if (data == 1)
		{
			val = 1;
		}
		else if (data == 2)
		{
			val = -1;
		}
		return val;
	}

	/// <summary>
	/// The writing branch runs on the owner and the reading branch runs on every other client.
	/// </summary>
	public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
	{
		if (stream.isWriting)
		{
			if (!stopSendingData)
			{
				// The block order must match DeserializeData: position, rotation, velocity,
				// angular velocity, then steering.
				byte[] position = CompressedVector.Serialize(CompressedVector.GetRelativePosition(transform.position));
				byte[] rotation = CompressedQuaternion.Serialize(transform.rotation);
				// Linear and angular velocity are both divided by 500, so any component beyond
				// ±500 is clamped when it is packed.
				byte[] velocity = CompressedVector.Serialize(CompressedVector.GetRelativeVelocity(carRigidbody.velocity));
				byte[] angularVelocity = CompressedVector.Serialize(CompressedVector.GetRelativeVelocity(carRigidbody.angularVelocity));
				byte steering = GetSteeringByte(car.steeringInput);

				int c = 0;
				for (int i = 0; i < 6; i++)
				{
					carData[c++] = position[i];
				}

				for (int i = 0; i < 6; i++)
				{
					carData[c++] = rotation[i];
				}

				for (int i = 0; i < 6; i++)
				{
					carData[c++] = velocity[i];
				}

				for (int i = 0; i < 6; i++)
				{
					carData[c++] = angularVelocity[i];
				}

				carData[c++] = steering;


				stream.SendNext(carData);
			}
		}
		else // Receive
		{
			// Any received packet marks the car online and restarts the offline countdown that
			// Update advances.
			IsOnline = true;
			offlineTimer = 0;

			DeserializeData(stream, info);

			// Targets are recomputed on every packet, using that packet's timestamp.
			ApplyPrediction();
		}
	}
	private void DeserializeData(PhotonStream stream, PhotonMessageInfo info)
	{
		int c = 0;
		// The reads below expect the 25-byte layout written by the owner.
		byte[] received = (byte[])stream.ReceiveNext();

		byte[] position = new byte[6];
		for (int i = 0; i < 6; i++)
		{
			position[i] = received[c++];
		}

		byte[] rotation = new byte[6];
		for (int i = 0; i < 6; i++)
		{
			rotation[i] = received[c++];
		}

		byte[] velocity = new byte[6];
		for (int i = 0; i < 6; i++)
		{
			velocity[i] = received[c++];
		}

		byte[] angularVelocity = new byte[6];
		for (int i = 0; i < 6; i++)
		{
			angularVelocity[i] = received[c++];
		}

		byte steering = received[c++];

		// Each block was copied into its own array, so every decode starts again at offset 0.
		c = 0;
		latestMessage.position = CompressedVector.GetWorldPosition(CompressedVector.DeSerialize(position, ref c));
		c = 0;
		latestMessage.rotation = CompressedQuaternion.DeSerialize(rotation, ref c);
		c = 0;
		latestMessage.velocity = CompressedVector.GetWorldVelocity(CompressedVector.DeSerialize(velocity, ref c));
		c = 0;
		latestMessage.angularVelocity = CompressedVector.GetWorldVelocity(CompressedVector.DeSerialize(angularVelocity, ref c));
		c = 0;
		latestMessage.steerInput = GetSteering(steering);

		latestMessage.timeStamp = info.timestamp;
		hasReceivedData = true;

		// Start sync all velocity and steering data when the car begins
		if (Race.Instance.RaceState != Race.State.STARTING &&
			(Race.Instance.RaceState != Race.State.STARTED || Race.Instance.Timer > 1))
		{
			// This uses the same race-state gate as FixedUpdate; while the gate is closed,
			// StartSync applies the stored values on the first step after it opens.
			SyncVelocityAndSteering();
		}
	}

	private void SyncVelocityAndSteering()
	{
		carRigidbody.velocity = latestMessage.velocity;
		carRigidbody.angularVelocity = latestMessage.angularVelocity;
		// Steering is copied only while the engine runs.
		if (car.EngineRunning())
		{
			car.steeringInput = latestMessage.steerInput;
		}
	}

	private void ApplyPrediction()
	{
		// Gives the message age in seconds. For example, a packet stamped 0.1 s ago with velocity
		// (0,0,20) puts positionTo 2 units ahead of the received position.
		float lag = (float)(PhotonNetwork.time - latestMessage.timeStamp);

		// PREDICTION
		float a = 1f / latestMessage.angularVelocity.magnitude;
		Vector3 crvec = (latestMessage.angularVelocity / a).normalized;
		Quaternion q = Quaternion.AngleAxis(a, crvec);

		// To					 
		latestMessage.positionTo = latestMessage.position + latestMessage.velocity * lag;
		// Rotation is not extrapolated; the received rotation is used as the target.
		latestMessage.rotationTo = latestMessage.rotation;

		// Set from the current position to make it smoothish from here
		latestMessage.positionFrom = transform.position;
		latestMessage.rotationFrom = transform.rotation;
	}

	public void FixedUpdate()
	{
		// Don't move until race starts
		if (Race.Instance.RaceState == Race.State.STARTING ||
			(Race.Instance.RaceState == Race.State.STARTED && Race.Instance.Timer <= 1))
		{
			return;
		}

		if (hasReceivedData)
		{
			if (!StartSync)
			{
				// Runs once, applying data that arrived while the start gate was closed.
				StartSync = true;
				SyncVelocityAndSteering();
				ApplyPrediction();
			}

			if (IsOnline)
			{
				Vector3 diff = latestMessage.positionTo - transform.position;
				float distance = diff.magnitude;
				float check = Vector3.Dot(
					carRigidbody.velocity + transform.forward * 0.1f,
					diff);

				// If this car is just created or it is too far away
				if (distance > warpDistance || !car.engineRunning)
				{
					// Snaps the car when the gap exceeds warpDistance or when car.engineRunning is
					// false.
					transform.position = latestMessage.positionTo;
				}
				else
				{
					// Each step covers a fixedDeltaTime fraction of the remaining gap, for example
					// 2% at a 0.02 s step, so the car eases toward its target.
					Vector3 lerp = Vector3.Lerp(transform.position, latestMessage.positionTo, Time.fixedDeltaTime * 1);
					carRigidbody.MovePosition(lerp);
				}
				// Rotation closes 8 × fixedDeltaTime of its gap per step, which is 16% at 0.02 s,
				// much faster than position.
				Quaternion slerp = Quaternion.Slerp(transform.rotation, latestMessage.rotationTo, Time.fixedDeltaTime * 8);
				carRigidbody.MoveRotation(slerp);
			}
			else
			{
				// While offline, the targets track the car's own state so nothing pulls it; once
				// packets resume, ApplyPrediction replaces them.
				latestMessage.positionTo = transform.position;
				latestMessage.rotationTo = transform.rotation;
				latestMessage.angularVelocity = carRigidbody.angularVelocity;
				latestMessage.velocity = carRigidbody.velocity;
			}
		}
	}

	private void Update()
	{
		// offlineTimerMax keeps the longest gap seen so far.
		offlineTimer += Time.deltaTime;
		if(offlineTimer > offlineTimerMax)
        {
			offlineTimerMax = offlineTimer;
        }
		// A local car is never marked offline.
		if(car.IsLocal())
        {
			IsOnline = true;
			offlineTimer = 0;
		}
		else if (offlineTimer >= offlineTime)
		{
			IsOnline = false;
		}
	}

	/// <summary>
	/// Maps a float clamped to [-1, 1] onto a 16-bit short. For example, 0.5 becomes 16383 and
	/// decodes to about 0.49998, so precision is about 1/32767.
	/// </summary>
	public static class CompressedFloat
	{
		public static void Serialize(float val, out byte byte1, out byte byte2)
		{
			val = Mathf.Clamp(val, -1, 1);	// In case anything goes outside the bounds
			// Converts a float in the range (-1, 1) to a short over the range (-32767, 32767)
			// Received value is 16 bit, the first bit is the sign and the other 15 bits
			// are divided to give accurate and bounded values.
			short compressedVal = 0;

			compressedVal = (short)(32767 * val);

			// DeSerialize must read these two bytes back with Utils.BytesToShort.
			Utils.ShortToBytes(compressedVal, out byte1, out byte2);
		}

		/// <summary>
		/// GetVector reads three values in a row through the same offset.
		/// </summary>
		public static float DeSerialize(byte[] bytes, ref int offset)
		{
			short s = Utils.BytesToShort(bytes, ref offset);
			return s / 32767f;
		}

		public static float DeSerialize(object obj, ref int offset)
		{
			return DeSerialize((byte[])obj, ref offset);
		}
	}

	public static class CompressedVector
	{
		/// <summary>
		/// This is the velocity scale: world speeds within ±500 map onto the ±1 range that
		/// CompressedFloat accepts.
		/// </summary>
		private static float speedRange = 500;

		/// <summary>
		/// Produces six bytes, two per axis, in the order x, y, z.
		/// </summary>
		public static byte[] GetBytes(Vector3 vec)
		{
			byte[] bytes = new byte[6];
			CompressedFloat.Serialize(vec.x, out bytes[0], out bytes[1]);
			CompressedFloat.Serialize(vec.y, out bytes[2], out bytes[3]);
			CompressedFloat.Serialize(vec.z, out bytes[4], out bytes[5]);

			return bytes;
		}

		public static Vector3 GetVector(byte[] bytes, ref int offset)
		{
			float x = CompressedFloat.DeSerialize(bytes, ref offset);
			float y = CompressedFloat.DeSerialize(bytes, ref offset);
			float z = CompressedFloat.DeSerialize(bytes, ref offset);

			return new Vector3(x, y, z);
		}

		public static Vector3 GetVector(object obj, ref int offset)
		{
			return GetVector((byte[])obj, ref offset);
		}

		public static byte[] Serialize(Vector3 vec)
		{
			return GetBytes(vec);
		}

		public static Vector3 DeSerialize(byte[] bytes, ref int offset)
		{
			return GetVector(bytes, ref offset);
		}

		public static Vector3 DeSerialize(object obj, ref int offset)
		{
			return DeSerialize((byte[])obj, ref offset);
		}

		/// <summary>
		/// Converts the point to the NetworkZone's local space and doubles it, so points inside the
		/// zone's local -0.5..0.5 box fill the ±1 range; a local 0.25 is sent as 0.5.
		/// </summary>
		public static Vector3 GetRelativePosition(Vector3 pos)
		{
			if (SceneReferences.Instance.NetworkZone != null)
			{
				return SceneReferences.Instance.NetworkZone.InverseTransformPoint(pos) * 2;
			}
			return pos;
		}

		/// <summary>
		/// Undoes GetRelativePosition by halving and transforming back; when there is no
		/// NetworkZone, values pass through unchanged on both ends.
		/// </summary>
		public static Vector3 GetWorldPosition(Vector3 pos)
		{
			if(SceneReferences.Instance.NetworkZone != null)
			{
				return SceneReferences.Instance.NetworkZone.TransformPoint(pos * 0.5f);
			}
			return pos;
		}

		public static Vector3 GetRelativeVelocity(Vector3 vel)
		{
			return vel / speedRange;
		}

		public static Vector3 GetWorldVelocity(Vector3 vel)
		{
			return vel * speedRange;
		}
	}

	public static class CompressedQuaternion
	{
		/// <summary>
		/// Euler angles are sent rather than quaternion components; see CompressEuler.
		/// </summary>
		public static byte[] Serialize(Quaternion orientation)
		{
			return CompressedVector.GetBytes(CompressEuler(orientation.eulerAngles));
		}

		public static Quaternion DeSerialize(byte[] bytes, ref int offset)
		{
			Vector3 euler = CompressedVector.GetVector(bytes, ref offset);
			return Quaternion.Euler(DeCompressEuler(euler));
		}

		public static Quaternion DeSerialize(object obj, ref int offset)
		{
			return DeSerialize((byte[])obj, ref offset);
		}

		/// <summary>
		/// Unity's eulerAngles lie in [0, 360), so dividing by 180 and subtracting 1 lands in [-1,
		/// 1); for example, 90° becomes -0.5.
		/// </summary>
		private static Vector3 CompressEuler(Vector3 euler)
		{
			euler /= 180;
			euler.x--;
			euler.y--;
			euler.z--;
			return euler;
		}

		/// <summary>
		/// Reverses CompressEuler: -0.5 becomes 0.5 and then 90°.
		/// </summary>
		private static Vector3 DeCompressEuler(Vector3 euler)
		{
			euler.x++;
			euler.y++;
			euler.z++;
			euler *= 180;
			return euler;
		}
	}
}
