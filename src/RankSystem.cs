/*
 * Tracks the result of a race, either ranked through matchmaking or a solo time trial. It
 * subscribes to Race events in Awake. In a matchmaking room, the countdown registers a ranked game
 * with the backend. When the player finishes, EndGame asks the backend for results, and Update
 * repeats that request until a rank arrives. OnRankedGameEnded either broadcasts the final score
 * list to all clients by RPC or confirms the placement early, and ReceiveScore applies the score
 * to the stored rank once and raises events. A finished time trial instead posts a highscore and
 * flags new records.
 */
using System;
using ExitGames.Client.Photon;
using SimpleJson;
using UnityEngine;

public class RankSystem : Photon.MonoBehaviour
{
	/// <summary>
	/// Set in Awake, so the most recently awakened component wins.
	/// </summary>
	public static RankSystem Instance;

	public bool RankReceived { get; private set; }

	public bool IsNewWorldRecord { get; private set; }
	public bool IsNewLocalRecord { get; private set; }

	/// <summary>
	/// Seconds between repeated EndGame requests while no rank has been received after finishing.
	/// </summary>
	public float WaitForRankTime = 2.0f;
	/// <summary>
	/// Compared with the "seconds" value in the backend response before an early placement is
	/// confirmed.
	/// </summary>
	public float WaitForPlacementTime = 2.0f;

	/// <summary>
	/// The player's finish time, sent with each EndRankedGame request.
	/// </summary>
	private float TotalTime;
	private float WaitedForRank;

	public bool HighscorePosted { get; private set; }

	/// <summary>
	/// Set before OnPlacementConfirmed is raised on either path, so the event fires at most once.
	/// </summary>
	public bool placementConfirmed = false;

	public static event Action<int, int> OnRankUpdate;
	public static event Action<int> OnPlacementConfirmed;
	public static event Action OnHighscorePosted;

	private void Awake()
	{
		Instance = this;
		Race.OnCountdownStart += OnCountdownStarted;
		Race.OnPlayerFinished += OnPlayerFinished;
	}

	private void OnDestroy()
	{
		// Detaches from the static Race events so they no longer call into a destroyed component.
		Race.OnCountdownStart -= OnCountdownStarted;
		Race.OnPlayerFinished -= OnPlayerFinished;
	}

	private void OnCountdownStarted(float time)
	{
		if (PhotonHelper.IsMatchmaking && PhotonNetwork.room != null)
		{
			Backend.Instance.StartRankedGame(PhotonNetwork.room.name, delegate(Backend.JsonResponse json)
			{
				Debug.Log("StartRankedGame: " + json.success);
				if (!json.success)
				{
					Debug.LogError(json.json.ToString());
				}
			});
		}
	}

	void Update()
	{
		if (PhotonHelper.IsMatchmaking)
		{
			// Each frame after finishing adds deltaTime; with the default of 2, EndGame is called
			// about every two seconds until RankReceived is set.
			if (Race.Instance.PlayerFinished || Race.Instance.RaceState == Race.State.FINISHED)
			{
				if (!RankReceived)
				{
					WaitedForRank += Time.deltaTime;

					if (WaitedForRank >= WaitForRankTime)
					{
						WaitedForRank = 0;
						EndGame();
					}
				}
			}
		}
	}

	public void EndGame()
	{
		if (!RankReceived)
		{
			Debug.Log("RankSystem: Endgame");
			// The reply is handled by OnRankedGameEnded.
			Backend.Instance.EndRankedGame(PhotonNetwork.room.name, TotalTime, OnRankedGameEnded);
		}
	}

	private void OnPlayerFinished(ArcadeCarController car, float totalTime)
	{
		if (car.IsPlayer())
		{
			TotalTime = totalTime;

			if (PhotonHelper.IsMatchmaking && PhotonNetwork.room != null)
			{
				EndGame();
			}
			else if (GameManager.Instance.IsTimeTrial())
			{
				// time trial (Solo), submit to highscore
				JsonObject carInfo = car.GetMetadata();
				// A 1-based index into the car name list; a name that is not found gives 0 because
				// IndexOf returns -1.
				int carId = CarManager.Instance.GetCarNames().IndexOf(GameManager.Instance.Settings.CarName) + 1;
				HighscoreHelper.PostScoreCacheItem cachedScore = new HighscoreHelper.PostScoreCacheItem(Application.loadedLevelName, totalTime, carInfo, carId);

				HighscoreHelper.PostScore(cachedScore, delegate(Backend.JsonResponse json)
				{
					if (json.success)
					{
						HighscorePosted = true;

						JsonObject highscore = json.json.GetJson("score");

						// A missing field defaults to infinity, so any finite time counts as a
						// record.
						float worldRecord = highscore.GetFloat("worldRecord", float.PositiveInfinity);
						if (totalTime < worldRecord)
						{
							IsNewWorldRecord = true;
						}

						float localRecord = highscore.GetFloat("localRecord", float.PositiveInfinity);
						if (totalTime < localRecord)
						{
							IsNewLocalRecord = true;
						}

						Debug.Log("Current world record: " + worldRecord.ToString("0.000") + ", current local record: " + localRecord.ToString("0.000"));
						Debug.Log("Successfully posted score: " + cachedScore.Time.ToString("0.000") + ", WR: " + IsNewWorldRecord + ", LR: " + IsNewLocalRecord);

						if (OnHighscorePosted != null)
						{
							OnHighscorePosted();
						}
					}
				});
			}
		}
	}

	/// <summary>
	/// Runs on every client, and each client picks out its own entry by device.
	/// </summary>
	[PunRPC]
	public void ReceiveScoreJson(string json)
	{
		if (!RankReceived)
		{
			try
			{
				JsonArray array = SimpleJson.SimpleJson.DeserializeObject<JsonArray>(json);
				// The placement is each entry's 0-based position in the array.
				int placement = 0;

				foreach (JsonObject data in array)
				{
					int score = int.Parse(data["score"].ToString());
					string device = data["device"].ToString();

					if (device == Backend.Instance.myDevice)
					{
						ReceiveScore(score, placement);
					}

					// Every entry is passed to the results screen, not only the local player's.
					ResultsScreen.Instance.SetScore(device, score);


					placement++;
				}
			}
			catch (Exception e)
			{
				Debug.LogError(e.Message);
				Debug.LogError(json);
			}
		}
		else
		{
			Debug.Log("ReceiveScoreJson: already received");
		}
	}

	public void ReceiveScore(int score, int placement)
	{
		if (!RankReceived)
		{
			RankReceived = true;

			Profile profile = Profile.GetProfile();
			// The total is clamped at zero; for example, rank 10 with score -15 gives 0. Only the
			// cached profile changes here, because Save is not called.
			int rank = Math.Max(0, profile.root.GetInt("rank", 0) + score);
			profile.root["rank"] = rank;

			// The player's property table is updated and sent back, so other clients can read the
			// new rank and its change.
			Hashtable prop = PhotonNetwork.player.customProperties;
			prop["rank"] = rank;
			prop["rankDelta"] = score;
			PhotonNetwork.player.SetCustomProperties(prop);

			// Skipped when polling in OnRankedGameEnded has already confirmed the placement.
			if (!placementConfirmed)
			{
				placementConfirmed = true;

				// initial callback after first place is confirmed
				if (OnPlacementConfirmed != null)
				{
					OnPlacementConfirmed(placement);
				}
			}

			// callback for rank update
			if (OnRankUpdate != null)
			{
				OnRankUpdate(score, placement);
			}

			Debug.Log(string.Format("received score {0}, new rank: {1}", score, rank));
		}
		else
		{
			Debug.Log("ReceiveScore: already received");
		}
	}

	private void OnRankedGameEnded(Backend.JsonResponse json)
	{
		if (!json.success)
		{
			Debug.LogError(json.json.ToString());
		}
		else
		{
			try
			{
				JsonObject room = (JsonObject)json.json["players"];
				JsonArray array = (JsonArray)room["data"];

				// A "done" status means the final results are sent as a JSON string to
				// ReceiveScoreJson on all clients.
				if (room["status"].ToString() == "done")
				{
					photonView.RPC("ReceiveScoreJson", PhotonTargets.All, array.ToString());
				}
				else
				{
					// While results are still pending, placement is confirmed early once the first
					// entry has a score and its "seconds" reaches WaitForPlacementTime. For
					// example, 3 ≥ 2 confirms it, and the local device's array index becomes the
					// placement.
					if (!placementConfirmed)
					{
						// is placement confirmed?
						JsonObject data = (JsonObject)array[0];
						object score = data["score"];

						if (score != null)
						{
							int seconds = data.GetInt("seconds", 0);

							if (seconds >= WaitForPlacementTime)
							{
								for (int i = 0; i < array.Count; i++)
								{
									JsonObject entry = (JsonObject)array[i];
									string device = entry.GetString("device", string.Empty);

									if (device == Backend.Instance.myDevice)
									{
										placementConfirmed = true;

										if (OnPlacementConfirmed != null)
										{
											OnPlacementConfirmed(i);
										}

										break;
									}
								}
							}
						}
					}
				}

			}
			catch (Exception e)
			{
				// Failed casts or missing keys in the response end up here.
				Debug.LogError(e.Message);
				Debug.LogError(json.json.ToString());
			}
		}
	}
}
