/*
 * Holds two sets of tuning multipliers for a car, a minimum and a maximum, and turns a 0..1
 * parameter t into physics values by interpolating between them and scaling each stat by its own
 * constant. The nested Values class also packs its eight floats into a byte array with Photon's
 * Protocol helpers and unpacks them again. Serialize and DeSerialize must walk the fields in the
 * same order, or every value after a mismatch lands in the wrong field.
 */
using UnityEngine;
using ExitGames.Client.Photon;
using System;

public class CarProperties : MonoBehaviour {

	[Serializable]
	public class Values{

		[Range(0.5f,2f)]
		public float acceleration = 1f;

		[Range(0.5f,2f)]
		public float normalMaxSpeed = 1f;

		[Range(0.5f,2f)]
		public float boostMaxSpeed = 1f;

		[Range(0.5f,2f)]
		public float turnSpeed = 1f;

		[Range(0.5f,2f)]
		public float normalfriction = 1f;

		[Range(0.5f,2f)]
		public float driftFriction = 1f;

		[Range(0f,2f)]
		public float boostPerSecond = 0.1f;

		[Range(0f, 1f)]
		public float offroad = 0f;

		public static byte[] Serialize(object values){
			Values val = (Values)values;
			// Eight floats at four bytes each gives 32 bytes, so adding a field means growing this
			// size and extending both Serialize and DeSerialize.
			byte[] bytes = new byte[8*4];

			int index = 0;

			Protocol.Serialize(val.acceleration, bytes, ref index);
			Protocol.Serialize(val.normalMaxSpeed, bytes, ref index);
			Protocol.Serialize(val.boostMaxSpeed, bytes, ref index);
			Protocol.Serialize(val.turnSpeed, bytes, ref index);
			Protocol.Serialize(val.normalfriction, bytes, ref index);
			Protocol.Serialize(val.driftFriction, bytes, ref index);
			Protocol.Serialize(val.boostPerSecond, bytes, ref index);
			Protocol.Serialize(val.offroad, bytes, ref index);

			return bytes;
		}

		public static object DeSerialize(byte[] bytes){
			Values values = new Values();

			int index = 0;

			// Reads fields back in exactly the order Serialize wrote them, with index advancing
			// past each float.
			Protocol.Deserialize(out values.acceleration, bytes, ref index);
			Protocol.Deserialize(out values.normalMaxSpeed, bytes, ref index);
			Protocol.Deserialize(out values.boostMaxSpeed, bytes, ref index);
			Protocol.Deserialize(out values.turnSpeed, bytes, ref index);
			Protocol.Deserialize(out values.normalfriction, bytes, ref index);
			Protocol.Deserialize(out values.driftFriction, bytes, ref index);
			Protocol.Deserialize(out values.boostPerSecond, bytes, ref index);
			Protocol.Deserialize(out values.offroad, bytes, ref index);

			return values;
		}

		public byte[] Serialize(){
			return Serialize(this);
		}

		/// <summary>
		/// Sets every field to the same value, including boostPerSecond and offroad, whose Range
		/// attributes only limit the Inspector and are not enforced here.
		/// </summary>
		public void SetValues(float val){
			this.acceleration = val;
			this.normalMaxSpeed = val;
			this.boostMaxSpeed = val;
			this.turnSpeed = val;
			this.normalfriction = val;
			this.driftFriction = val;
			this.boostPerSecond = val;
			this.offroad = val;
		}

		public override string ToString ()
		{
			return string.Format ("acceleration: {0}, normalMaxSpeed: {1}, boostMaxSpeed: {2}, turnSpeed: {3}, normalfriction: {4}, driftFriction: {5}, boostPerSecond: {6}, offroad: {7}", acceleration, normalMaxSpeed, boostMaxSpeed, turnSpeed, normalfriction, driftFriction, boostPerSecond, offroad);
		}
	}

	public Values minValues = new Values();
	public Values maxValues = new Values();

	public float reactionTime = 1f;

	/// <summary>
	/// Mathf.Lerp clamps t to 0..1; for example, min 0.5, max 1.5 and t 0.5 give 1.0, which times
	/// 38.4 is 38.4.
	/// </summary>
	public float GetNormalMaxSpeed(float t){
		return Mathf.Lerp (minValues.normalMaxSpeed, maxValues.normalMaxSpeed, t) * 38.4f;
	}

	public float GetBoostMaxSpeed(float t){
		return Mathf.Lerp (minValues.boostMaxSpeed, maxValues.boostMaxSpeed, t) * 1.3f;
	}

	public float GetAcceleration(float t){
		return Mathf.Lerp (minValues.acceleration, maxValues.acceleration, t) * 18f;
	}

	public float GetTurnSpeed(float t){
		return Mathf.Lerp (minValues.turnSpeed, maxValues.turnSpeed, t) * 1.6f;
	}

	public float GetNormalFriction(float t){
		return Mathf.Lerp (minValues.normalfriction, maxValues.normalfriction, t) * 4.3f;
	}

	public float GetDriftFriction(float t){
		return Mathf.Lerp (minValues.driftFriction, maxValues.driftFriction, t) * 1.9f;
	}

	/// <summary>
	/// Unlike the getters above, this and GetOffroad return the interpolated value without a scale
	/// constant.
	/// </summary>
	public float GetBoostPerSecond(float t){
		return Mathf.Lerp (minValues.boostPerSecond, maxValues.boostPerSecond, t);
	}

	public float GetOffroad(float t){
		return Mathf.Lerp (minValues.offroad, maxValues.offroad, t);
	}
}
