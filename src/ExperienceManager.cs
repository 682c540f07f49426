using System;
using UnityEngine;

/// <summary>
/// Awards experience and converts a running total into levels; the total lives in CloudPlayerPrefs
/// under "totalExperience".
/// </summary>
public class ExperienceManager : MonoBehaviour
{
	public enum ExperienceGainType
	{
		RACE,
		COIN,
		PREMIUM
	}

	[Serializable]
	public class ExperienceGainValues
	{
		public int raceBase;

		public int firstPlace;

		public int secondPlace;

		public int thirdPlace;

		public float multiplayerMultiplier;

		public int experiencePerUsedCoins;

		public int experiencePerUsedPremium;

		public float multiplier;
	}

	[Serializable]
	public class ExperienceLevel
	{
		public int totalExperience;

		public int currentExperience;

		public int currentLevel;

		public int nextLevelExperience;

		public float progress;

		public int lastExpGiven;
	}

	private int totalExperience;

	private int lastGivenExperience;

	public ExperienceGainValues values = new ExperienceGainValues();

	public static ExperienceManager Instance = null;

	public static event Action onExperienceUpdate;

	private void Awake()
	{
		if (Instance == null)
		{
			Instance = this;
		}
	}

	private void Start()
	{
		Race.OnRaceStart += ResetGivenExp;
		Race.OnPlayerFinished += OnPlayerFinished;
		RankSystem.OnPlacementConfirmed += OnMultiplayerFinished;
	}

	private void OnDestroy()
	{
		Race.OnRaceStart -= ResetGivenExp;
		Race.OnPlayerFinished -= OnPlayerFinished;
		RankSystem.OnPlacementConfirmed -= OnMultiplayerFinished;
	}

	public void ResetGivenExp()
	{
		lastGivenExperience = 0;
	}

	private void OnPlayerFinished(ArcadeCarController car, float time)
	{
		if (car.IsPlayer() && !GameManager.Instance.Settings.IsMultiplayer)
		{
			int placement = Race.Instance.GetPlacement(GameManager.Instance.PlayerCar);
			if (GameManager.Instance.IsTimeTrial() || DailyChallengeHelper.Instance.IsDailyChallenge)
			{
				// Time trials and daily challenges get placement 5 after the +1 below, so only the
				// base award applies.
				placement = 4;
			}
			GiveRaceExperience(placement + 1, false);
		}
	}

	private void OnMultiplayerFinished(int placement)
	{
		GiveRaceExperience(placement + 1, true);
	}

	private void Update()
	{
	}

	public void GiveRaceExperience(int placement, bool multiplayer)
	{
		int num = values.raceBase;
		if (placement == 1)
		{
			num += values.firstPlace;
		}
		else if (placement == 2)
		{
			num += values.secondPlace;
		}
		else if (placement == 3)
		{
			num += values.thirdPlace;
		}
		if (multiplayer)
		{
			// Multiplayer scaling happens before rounding, and the int cast truncates.
			num = (int)((float)num * values.multiplayerMultiplier);
		}
		// Rounds up to a multiple of multiplier; e.g. 1230 with multiplier 50 becomes 1250. A
		// multiplier of 0 gives NaN.
		num = (int)(Mathf.Ceil((float)num / values.multiplier) * values.multiplier);
		UpdateExperience(num);
	}

	public void GiveCoinExperience(int coinsUsed)
	{
		int num = coinsUsed * values.experiencePerUsedCoins;
		num = (int)(Mathf.Ceil((float)num / values.multiplier) * values.multiplier);
		UpdateExperience(num);
	}

	public void GivePremiumExperience(int premiumUsed)
	{
		int num = premiumUsed * values.experiencePerUsedPremium;
		num = (int)(Mathf.Ceil((float)num / values.multiplier) * values.multiplier);
		UpdateExperience(num);
	}

	/// <summary>
	/// Reads, adds and saves the total each call, and also mirrors it to the profile under "xp".
	/// </summary>
	private void UpdateExperience(int expAdd)
	{
		Debug.Log("give player experience: +" + expAdd);
		int @int = CloudPlayerPrefs.Instance.GetInt("totalExperience", 0);
		CloudPlayerPrefs.Instance.SetInt("totalExperience", @int + expAdd);
		CloudPlayerPrefs.Instance.Save();
		ProfileHelper.SetObject("xp", @int + expAdd, false);
		lastGivenExperience = expAdd;
	}

	public int GetLastGivenXP()
	{
		return lastGivenExperience;
	}

	public void UpdateExperienceUI()
	{
		if (ExperienceManager.onExperienceUpdate != null)
		{
			ExperienceManager.onExperienceUpdate();
		}
	}

	public ExperienceLevel GetExperienceLevel()
	{
		return GetExperienceLevel(CloudPlayerPrefs.Instance.GetInt("totalExperience", 0));
	}

	/// <summary>
	/// Level 1 starts at zero; each level's cost is subtracted until the remainder can't pay for
	/// the next one.
	/// </summary>
	public ExperienceLevel GetExperienceLevel(int totalXP)
	{
		ExperienceLevel experienceLevel = new ExperienceLevel();
		experienceLevel.totalExperience = totalXP;
		int num = experienceLevel.totalExperience;
		int num2 = 1;
		int level = 2;
		int num3 = ExperienceForLevel(level);
		while (num >= num3)
		{
			num2++;
			num -= num3;
			level++;
			num3 = ExperienceForLevel(level);
		}
		experienceLevel.currentExperience = num;
		experienceLevel.currentLevel = num2;
		experienceLevel.nextLevelExperience = num3;
		// progress is the fraction of the way to the next level, 0 up to below 1.
		experienceLevel.progress = (float)experienceLevel.currentExperience / (float)experienceLevel.nextLevelExperience;
		experienceLevel.lastExpGiven = lastGivenExperience;
		return experienceLevel;
	}

	public int ExperienceForLevel(int level)
	{
		int num = 1000;
		int num2 = 50000;
		int num3 = 28;
		// Level 2 costs 1000 and the cost grows to 50000 at level 30, then stays flat.
		level = Mathf.Clamp(level - 2, 0, num3);
		float num4 = (float)(num2 - num) / Mathf.Pow(num3, 2f) * Mathf.Pow(level, 2f) + (float)num;
		float num5 = (float)((num2 - num) / num3 * level + num);
		// Mixes 75% quadratic and 25% linear growth, rounded up to a whole thousand; e.g. level 3
		// gives 1264 then 2000.
		float num6 = num4 * 0.75f + num5 * 0.25f;
		int num7 = (int)Mathf.Ceil(num6 / 1000f) * 1000;
		return num7;
	}
}
