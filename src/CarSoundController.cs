/*
 * Drives a car's looping drift, offroad and engine audio and its one-shot effect sounds. Init must
 * run before play: it loads the asphalt drift clip, mutes both loops and subscribes PlayNitro to
 * the car's boost start. On each physics step FixedUpdate keeps the loops playing, fades drift
 * volume by slip speed, fades offroad volume by the surfaces under the car, and builds a smoothed
 * pseudo-speed that it passes to the engine controller as a fraction of a boosted top speed.
 */
using UnityEngine;
using System.Collections.Generic;

public class CarSoundController : MonoBehaviour {

	public EngineSoundController engine;

	public AudioSource driftSource;
	public AudioSource effectSource;
	public AudioSource offroadSource;

	public AudioClip driftLoop;
	public AudioClip driftGravel;

	private float driftVolume;

	private float volumeFactor = 1f;

	public ArcadeCarController car;

	public float pitchFactor = 1f;

	private float engineRPM = 0f;

    private TrackType currentType;
	

	void Start () {

	}

	public void Init(){
		driftSource.clip = driftLoop;
		driftSource.volume = 0f;
		offroadSource.volume = 0f;

		car.OnBoostStart += PlayNitro;
	}

	public void SetDrift(float value){

        // The first asphalt or gravel entry decides the clip; if neither appears, the previous
        // clip is kept.
        List<TrackType> trackList = car.GetTrackTypes();

        for (int i = 0; i < trackList.Count; i++)
        {
            if (trackList[i] == TrackType.ASPHALT)
            {
                driftSource.clip = driftLoop;
                break;
            }
            else if (trackList[i] == TrackType.GRAVEL)
            {
                driftSource.clip = driftGravel;
                break;
            }
        }

        // Exponential smoothing: with a fixedDeltaTime of 0.02 the factor is 0.1, so going from 0
        // toward 1 gives 0.1 after one step, and pitch then moves from 0.35 toward 0.85.
        driftVolume = Mathf.Lerp (driftVolume, value, Time.fixedDeltaTime * 5f);
		driftSource.pitch = 0.35f + (driftVolume * 0.5f);
		driftSource.volume = driftVolume * volumeFactor;
	}

    public void CheckAndPlayOffroad()
    {
        List<TrackType> trackList = car.GetTrackTypes();

        bool found = false;

        for (int i = 0; i < trackList.Count; i++)
        {
            if (trackList[i] == TrackType.OFFROAD)
            {
                found = true;
                break;
            }
        }

        // Rises toward its target when any reported surface is offroad and fades toward silence
        // otherwise, at twice the drift fade rate.
        if (found)
        {
            offroadSource.volume = Mathf.Lerp(offroadSource.volume, 1.7f, Time.fixedDeltaTime * 10f);
        }
        else
        {
            offroadSource.volume = Mathf.Lerp(offroadSource.volume, 0f, Time.fixedDeltaTime * 10f);
        }
    }

	public void PlayNitro(){
		// Every one-shot sound resets volume and pitch first, because the four play methods share
		// effectSource.
		effectSource.volume = 0.5f * volumeFactor;
		effectSource.pitch = 1f;

        CarSoundsShared soundsShared = car.GetComponent<CarSoundsShared>();
        effectSource.PlayOneShot(soundsShared.GetRandomClip(soundsShared.boost));
	}

	public void PlayCarHit(float impactForce){
		effectSource.volume = 0.5f * volumeFactor;
		effectSource.pitch = 1f;

        CarSoundsShared soundsShared = car.GetComponent<CarSoundsShared>();
        effectSource.PlayOneShot(soundsShared.GetRandomClip(soundsShared.carHit));
	}

	public void PlayWorldHit(float impactForce){
		effectSource.volume = 0.5f * volumeFactor;
		effectSource.pitch = 1f;

        CarSoundsShared soundsShared = car.GetComponent<CarSoundsShared>();
        effectSource.PlayOneShot(soundsShared.GetRandomClip(soundsShared.worldHit));
	}

	public void PlayLandingHit(float impactForce){
		effectSource.volume = 0.5f * volumeFactor;
		effectSource.pitch = 1f;

        CarSoundsShared soundsShared = car.GetComponent<CarSoundsShared>();
        effectSource.PlayOneShot(soundsShared.GetRandomClip(soundsShared.landingHit));
	}

	public void FixedUpdate() {
		// Does nothing until the car, the engine and GameManager all exist.
		if(car == null || engine == null || GameManager.Instance == null)
			return;

		if (!car.IsPlayer()) {
			// Lowers the mix for non-player cars; the factor also scales drift, effects and engine
			// volume.
			volumeFactor = 0.6f;
		}

		if(!driftSource.isPlaying)
			driftSource.Play();

		if(!offroadSource.isPlaying)
			offroadSource.Play();

		if (car.IsGrounded() && car.IsDrifting()) {
			// Slip intensity is the car's speed as a fraction of its max speed.
			SetDrift(car.carRigidBody.velocity.magnitude / car.GetMaxSpeed());
		} else {
			SetDrift(0f);
		}

        if (car.IsGrounded())
        {
            CheckAndPlayOffroad();
        }

		// Averages total speed and forward speed, so sliding sideways at 10 with no forward motion
		// reads as 5.
		float kmH = Mathf.Lerp (car.carRigidBody.velocity.magnitude, Vector3.Dot (car.carRigidBody.velocity, car.transform.forward), 0.5f);
		float maxKmH = car.GetMaxSpeed () * car.GetBoostMaxSpeed () * 3f;

		if (car.IsDrifting ()) {
			
			// Drifting pins the revs to 35% of the top value plus 40% of speed: with maxKmH 100
			// and speed 20 this gives 35 + 8 = 43.
			kmH = (maxKmH * 0.35f) + (kmH * 0.4f);
		} else if (!car.IsBoosting ()) {
			kmH *= 1.2f;
		}

		// Boosting and being airborne multiply together, so boosting in the air raises the value
		// by 1.5 * 1.5 = 2.25.
		if(car.IsBoosting()){
			kmH *= 1.5f;
		}

		if (!car.IsGrounded ()) {
			kmH *= 1.5f;
		}

		engineRPM = Mathf.Lerp (engineRPM, kmH, Time.fixedDeltaTime * 10f);

		if(engine != null){
			engine.SetPitchFactor (pitchFactor);
			// The ratio can go above 1 once boost and air multipliers push engineRPM past maxKmH.
			engine.SetRPMFactor (engineRPM / maxKmH);
			engine.SetVolumeFactor (volumeFactor);
		}

	}

	public void LateUpdate () {
	}
}
