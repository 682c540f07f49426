/*
 * Exercises the backend after login. Once the login callback reports success, Init fires a batch
 * of leaderboard and cloud-preference requests, and each callback stores its result text under a
 * fixed key. OnGUI draws every stored key and value as a pair of labels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BackendTests : MonoBehaviour
{
	public string leaderboardName = "demoScene2";

	/// <summary>
	/// Keyed by request name, so a repeated callback overwrites the earlier entry and each key
	/// shows only the latest result.
	/// </summary>
	Dictionary<string, string> log = new Dictionary<string, string>();
	void Start()
	{
		Backend.Instance.Login((success) => {
			log["login"] = success + "";
			if (success)
			{
				Init();
			}
		});
	}

	void Init()
	{
		Backend.Instance.GetPlayerHighscore(leaderboardName, SystemInfo.deviceUniqueIdentifier, (json) => { log["playerscore"] = json.json + ""; });
		// Posts a random score from 100 to 199, since the int overload of Random.Range excludes
		// its upper bound.
		Backend.Instance.PostHighScore(leaderboardName, UnityEngine.Random.Range(100, 200), null, 0, (success) => { log["postscore"] = success + ""; });
		Backend.Instance.GetHighscores(leaderboardName, "ALL", 1, 10, 0, (json) => { log["highscores"] = json.success + ""; });
		HighscoreHelper.FetchHighscores(leaderboardName, "ALL", 1, 10, 0, (scores) => { foreach (Highscore score in scores) { Debug.Log(score.player + ": " + score.score); score.FetchMetadata((meta) => { Debug.Log("Metadata: " + meta.Json); }); } });

		Backend.Instance.GetGhostScore(leaderboardName, (json) => { log["ghostscore"] = json.success + ""; Debug.Log(json.json + ""); });
		CloudPlayerPrefs.Instance.LoadFromBackend((ok) => { log["load"] = ok + ""; });
		CloudPlayerPrefs.Instance.SaveToBackend((ok) => { log["save"] = ok + ""; });

		CloudPlayerPrefs.SharedInstance.LoadFromBackend((ok) => { log["shared load"] = ok + ""; });

	}

	void OnGUI()
	{
		GUI.color = Color.black;

		foreach(var row in log)
		{
			GUILayout.Label(row.Key);
			GUILayout.Label(row.Value);
		}

	}
}
