using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// The end-of-race results: names, best laps, times and, in ranked games, each player's rank
/// change. RankSystem hands the rank changes in, also before the screen shows.
/// </summary>
public class ResultsScreen : MonoBehaviour
{
	public static ResultsScreen Instance { get { return UI.Instance.Results; } }

	public TextMeshProUGUI Names;
	public TextMeshProUGUI BestLaps;
	public TextMeshProUGUI TotalTimes;
	public TextMeshProUGUI RankText;

	public void SetContent(Dictionary<ArcadeCarController, List<float>> items, int lapCount)
	{
		string names = "\n";
		string bestLaps = "Best lap\n";
		string totalTimes = "Time\n";
		string ranks = "Rank\n";

		float sum, smallest;
		int counter = 1;
		foreach (KeyValuePair<ArcadeCarController, List<float>> kv in items)
		{
			GetValues(kv.Value, out sum, out smallest);
			bool dnf = kv.Value.Count < lapCount;
			names += counter + ". " + kv.Key.GetUsername() + "\n";
			bestLaps += (dnf ? "DNF" : smallest.ToString("0.00")) + "\n";
			totalTimes += (dnf ? "DNF" : sum.ToString("0.00")) + "\n";
			int change;
			ranks += (rankChanges.TryGetValue(GetDevice(kv.Key), out change) ? change.ToString("+0;-0;0") : "") + "\n";
			counter++;
		}

		Names.text = names;
		BestLaps.text = bestLaps;
		TotalTimes.text = totalTimes;
		RankText.text = rankChanges.Count > 0 ? ranks : "";
	}

	public void Show()
	{
		gameObject.SetActive(true);
		SetContent(Race.Instance.Scores, GameManager.Instance.Settings.LapCount);
	}

	public void SetScore(string device, int score)
	{
		rankChanges[device] = score;
		if (gameObject.activeInHierarchy)
		{
			Show();
		}
	}

	// Continue button: back to the menu, which then runs the rewards.
	public void OnContinue()
	{
		UI.Instance.Exit();
	}

	Dictionary<string, int> rankChanges = new Dictionary<string, int>();

	// Photon players are named after their device (PhotonHelper.ConnectPhoton); bots have none.
	string GetDevice(ArcadeCarController car)
	{
		if (car.IsBot())
			return "";
		return car.IsLocal() ? Backend.Instance.myDevice : car.GetPhotonView().owner.name;
	}

	void GetValues(List<float> lapTimes, out float sum, out float smallest)
	{
		sum = 0;
		smallest = 0;
		foreach (float lapTime in lapTimes)
		{
			sum += lapTime;
			if(smallest == 0 || lapTime < smallest)
			{
				smallest = lapTime;
			}
		}
	}
}
