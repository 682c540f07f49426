/*
 * Drives engine audio by turning a smoothed throttle value into an RPM within the current gear and
 * choosing which looped sample is heard. SetRPMFactor eases gearTimer toward a 0–1 factor. Each
 * Update turns gearTimer into rpm, gives each sample whose range holds that rpm a pitch relative
 * to its recorded rpm and a volume that fades near the range edges, and mutes the rest.
 * engineSources and engineSamples are paired by index, and the loops in Start and Update need
 * their counts to match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class EngineSoundController : MonoBehaviour
{
	[Serializable]
	public class GearData
	{
		public float time;

		public float lowRPM;

		public float highRPM;
	}

	[Serializable]
	public class EngineSoundSample
	{
		public AudioClip sound;

		public float rpm;

		public float rpmStart;

		public float rpmEnd;
	}

	private float rpm;

	public List<AudioSource> engineSources = new List<AudioSource>();

	public List<EngineSoundSample> engineSamples = new List<EngineSoundSample>();

	public List<GearData> gears = new List<GearData>();

	private int currentGear;

	private float gearTimer;

	private float gearTimerPrevious;

	private float defaultRPM = 800f;

	private int previousID = -1;

	private int currentID;

	private float crossFadeTimer;

	private float crossFadeTime = 0.1f;

	private float engineStartVolume;

	private float previousStartVolume;

	private int currentSample = -1;

	private int previousSample = -1;

	private int firstID;

	private int secondID;

	private float volumeFactor = 1f;

	private float pitchFactor = 1f;

	private float randomTimer;

	public void SetVolumeFactor(float factor)
	{
		volumeFactor = factor;
	}

	public void SetPitchFactor(float factor)
	{
		pitchFactor = factor;
	}

	private void Start()
	{
		for (int i = 0; i < engineSources.Count; i++)
		{
			engineSources[i].volume = 0f;
			engineSources[i].clip = engineSamples[i].sound;
		}
	}

	public void SetRPMFactor(float factor)
	{
		// Moves a fraction deltaTime*10 of the gap toward factor on each call, about a sixth at 60
		// fps, and keeps the result within 0..1.
		gearTimer = Mathf.Clamp01(Mathf.Lerp(gearTimer, factor, Time.deltaTime * 10f));
	}

	private void Update()
	{
		// Nothing plays until a GameManager exists.
		if (GameManager.Instance == null)
		{
			return;
		}
		for (int i = 0; i < engineSources.Count; i++)
		{
			// Every source is kept playing, and volume alone decides what is heard.
			if (!engineSources[i].isPlaying)
			{
				engineSources[i].Play();
			}
		}
		randomTimer += Time.deltaTime * 10f;
		float wobble = 1f + Mathf.Sin(randomTimer) * 0.01f;
		// Only gears[currentGear] is read, and nothing in this class changes currentGear from 0.
		GearData gearData = gears[currentGear];
		bool revvingUp = false;
		// Comparing with last frame's value sets the fade direction near the top of a sample's
		// range.
		if (gearTimer > gearTimerPrevious)
		{
			revvingUp = true;
		}
		gearTimerPrevious = gearTimer;
		gearTimer = Mathf.Clamp(gearTimer, 0f, gearData.time);
		// Example: time 1, lowRPM 800, highRPM 6000 and gearTimer 0.5 give rpm 3400.
		rpm = Mathf.Lerp(gearData.lowRPM, gearData.highRPM, Mathf.Clamp01(gearTimer / gearData.time));
		for (int j = 0; j < engineSamples.Count; j++)
		{
			if (rpm >= engineSamples[j].rpmStart && rpm < engineSamples[j].rpmEnd)
			{
				// Pitch is 1 at the sample's recorded rpm and endPitch at rpmEnd. For rpm 3000 and
				// end 4000, endPitch is 1.333, and rpm 3500 gives 1.167. LerpUnclamped
				// extrapolates below 1 under the recorded rpm.
				float endPitch = engineSamples[j].rpmEnd / engineSamples[j].rpm;
				float sampleToEnd = engineSamples[j].rpmEnd - engineSamples[j].rpm;
				float sampleToRpm = rpm - engineSamples[j].rpm;
				engineSources[j].pitch = Mathf.LerpUnclamped(1f, endPitch, sampleToRpm / sampleToEnd) * wobble * pitchFactor;
				float volume = 0.5f;
				float fadeRange = 1000f;
				// The first sample skips the fade-in so idle is never silent. Other samples rise
				// from 0 at rpmStart to 0.5 at rpmStart+1000.
				if (rpm < engineSamples[j].rpmStart + fadeRange && j > 0)
				{
					volume = Mathf.Lerp(0f, volume, (rpm - engineSamples[j].rpmStart) / fadeRange);
				}
				// This applies in the last 250 rpm before rpmEnd. While revving up, volume is 0 at
				// rpmEnd-250 and climbs toward the base value near rpmEnd. Otherwise it falls from
				// the base value to 0 over the same window.
				if (rpm > engineSamples[j].rpmEnd - fadeRange * 0.25f && j < engineSamples.Count - 1)
				{
					if (revvingUp)
					{
						volume = Mathf.Lerp(volume, 0f, (engineSamples[j].rpmEnd - rpm) / (fadeRange * 0.25f));
					}
					else
					{
						volume = Mathf.Lerp(0f, volume, (engineSamples[j].rpmEnd - rpm) / (fadeRange * 0.25f));
					}
				}
				engineSources[j].volume = volume * volumeFactor;
			}
			else
			{
				// Out-of-range samples are muted but keep playing, so changing ranges needs no
				// restart.
				engineSources[j].volume = 0f;
			}
		}
	}
}
