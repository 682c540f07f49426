/*
 * Awards experience for race results and spent currency, and converts a total into a level. Race
 * and rank events reach handlers added in Start and removed in OnDestroy. Each award is rounded up
 * to a multiple of values.multiplier, added to the cloud-saved "totalExperience", mirrored to the
 * profile and remembered as the last award. GetExperienceLevel walks the cost curve from
 * ExperienceForLevel to find level and progress. Awarding does not raise onExperienceUpdate;
 * UpdateExperienceUI does that separately.
 */
using System;
using UnityEngine;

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
		// The first instance is kept and later ones do not replace it.
		if (Instance == null)
		{
			Instance = this;
		}
	}

	private void Start()
	{
		// These are static events, so OnDestroy has to unsubscribe or destroyed instances would
		// still be called.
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
		// Multiplayer finishes arrive through OnMultiplayerFinished instead, so they are not
		// counted here.
		if (car.IsPlayer() && !GameManager.Instance.Settings.IsMultiplayer)
		{
			int placement = Race.Instance.GetPlacement(GameManager.Instance.PlayerCar);
			// Forcing 4 makes the passed placement 5, which matches no bonus branch, so only
			// raceBase is earned.
			if (GameManager.Instance.IsTimeTrial() || DailyChallengeHelper.Instance.IsDailyChallenge)
			{
				placement = 4;
			}
			GiveRaceExperience(placement + 1, false);
		}
	}

	private void OnMultiplayerFinished(int placement)
	{
		// Adds one, as in single-player, before the placement is compared with 1, 2 and 3.
		GiveRaceExperience(placement + 1, true);
	}

	private void Update()
	{
	}

	public void GiveRaceExperience(int placement, bool multiplayer)
	{
		int experience = values.raceBase;
		if (placement == 1)
		{
			experience += values.firstPlace;
		}
		else if (placement == 2)
		{
			experience += values.secondPlace;
		}
		else if (placement == 3)
		{
			experience += values.thirdPlace;
		}
		if (multiplayer)
		{
			// The multiplier is applied before rounding, and the cast truncates.
			experience = (int)(experience * values.multiplayerMultiplier);
		}
		// Example: 130 experience with multiplier 50 gives 2.6, which rounds up to 3 and yields
		// 150.
		experience = (int)(Mathf.Ceil(experience / values.multiplier) * values.multiplier);
		UpdateExperience(experience);
	}

	public void GiveCoinExperience(int coinsUsed)
	{
		int experience = coinsUsed * values.experiencePerUsedCoins;
		experience = (int)(Mathf.Ceil(experience / values.multiplier) * values.multiplier);
		UpdateExperience(experience);
	}

	public void GivePremiumExperience(int premiumUsed)
	{
		int experience = premiumUsed * values.experiencePerUsedPremium;
		experience = (int)(Mathf.Ceil(experience / values.multiplier) * values.multiplier);
		UpdateExperience(experience);
	}

	private void UpdateExperience(int expAdd)
	{
		Debug.Log("give player experience: +" + expAdd);
		// Reads, adds and saves at once, so each award is persisted as it is given.
		int total = CloudPlayerPrefs.Instance.GetInt("totalExperience", 0);
		CloudPlayerPrefs.Instance.SetInt("totalExperience", total + expAdd);
		CloudPlayerPrefs.Instance.Save();
		ProfileHelper.SetObject("xp", total + expAdd, false);
		// Holds only the most recent award, not a running sum.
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

	public ExperienceLevel GetExperienceLevel(int totalXP)
	{
		ExperienceLevel experienceLevel = new ExperienceLevel();
		experienceLevel.totalExperience = totalXP;
		int remaining = experienceLevel.totalExperience;
		int currentLevel = 1;
		int level = 2;
		int levelCost = ExperienceForLevel(level);
		// Level 1 starts at 0, and each pass pays the cost of the next level. Example: 2500 XP
		// pays 1000 for level 2. The 1500 left is below level 3's cost of 2000, so the result is
		// level 2 with progress 0.75.
		while (remaining >= levelCost)
		{
			currentLevel++;
			remaining -= levelCost;
			level++;
			levelCost = ExperienceForLevel(level);
		}
		experienceLevel.currentExperience = remaining;
		experienceLevel.currentLevel = currentLevel;
		experienceLevel.nextLevelExperience = levelCost;
		// nextLevelExperience is at least 1000, so this never divides by zero.
		experienceLevel.progress = (float)experienceLevel.currentExperience / (float)experienceLevel.nextLevelExperience;
		experienceLevel.lastExpGiven = lastGivenExperience;
		return experienceLevel;
	}

	public int ExperienceForLevel(int level)
	{
		int minCost = 1000;
		int maxCost = 50000;
		int maxStep = 28;
		// From level 30 upward the step stays at 28, so the cost levels off at 50000.
		level = Mathf.Clamp(level - 2, 0, maxStep);
		float quadraticCost = (maxCost - minCost) / Mathf.Pow(maxStep, 2f) * Mathf.Pow(level, 2f) + minCost;
		// (maxCost - minCost) / maxStep is integer division and gives 1750.
		float linearCost = (maxCost - minCost) / maxStep * level + minCost;
		float cost = quadraticCost * 0.75f + linearCost * 0.25f;
		// Rounds up to whole thousands, so level 2 costs 1000 and level 3 costs 2000.
		return (int)Mathf.Ceil(cost / 1000f) * 1000;
	}
}
