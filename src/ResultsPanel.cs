using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class ResultsPanel : MonoBehaviour
{
	public TextMeshProUGUI Names;
	public TextMeshProUGUI BestLaps;
	public TextMeshProUGUI TotalTimes;
	public TextMeshProUGUI RankText;

	public void SetContent(Dictionary<ArcadeCarController, List<float>> items, int lapCount)
	{
		string names = "\n";
		string bestLaps = "Best lap\n";
		string totalTimes = "Time\n";

		float sum, smallest;
		int counter = 1;
		foreach (KeyValuePair<ArcadeCarController, List<float>> kv in items)
		{
			GetValues(kv.Value, out sum, out smallest);
			bool dnf = kv.Value.Count < lapCount;
			names += counter + ". " + kv.Key.GetUsername() + "\n";
			bestLaps += (dnf ? "DNF" : smallest.ToString("0.00")) + "\n";
			totalTimes += (dnf ? "DNF" : sum.ToString("0.00")) + "\n";
			counter++;
		}

		Names.text = names;
		BestLaps.text = bestLaps;
		TotalTimes.text = totalTimes;
	}

	void GetValues(List<float> list, out float sum, out float smallest)
	{
		sum = 0;
		smallest = 0;
		foreach (float val in list)
		{
			sum += val;
			if(smallest == 0 || val < smallest)
			{
				smallest = val;
			}
		}
	}
}
