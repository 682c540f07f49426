/*
 * Runs a race as a state machine that moves from WAITING to STARTING to STARTED to FINISHED, in
 * single-player or over Photon. Each client calls ImReady on start. The master client waits until
 * every room member has registered, then broadcasts an absolute start time through StartAt, which
 * each client turns into a countdown on Timer. Timer is reset at each phase change and at the
 * first finish, and Update compares it against the countdown, lap and finish limits. Lap times
 * reach Scores either directly or through the ReceiveTime RPC, are re-sorted after every change,
 * and drive the static events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Race : Photon.MonoBehaviour
{
	public float StartDelay = 5;
	public float FinishTimeLimit = 30;
	public float ShowScoresTime = 10f;
	public float TimeLimitPerLap = 60;
	public float IntroTime = 6;

	public static event Action<ArcadeCarController, float> OnPlayerFinished;
	public static event Action OnResetGame;
	public static event Action OnRaceStart;
	public static event Action OnRaceEnd;
	public static event Action<float> OnCountdownStart;    // time

	/// <summary>
	/// Set in Start; MultiplayerCar reads the race state and Timer through it.
	/// </summary>
	public static Race Instance { get; private set; }

	public enum State { WAITING, STARTING, STARTED, FINISHED }
	public State RaceState { get; private set; }
	/// <summary>
	/// Maps each car to its lap times; SortScores rebuilds it in ascending total order after each
	/// change, and GetPlacement relies on that order.
	/// </summary>
	public Dictionary<ArcadeCarController, List<float>> Scores { get; private set; }
	public bool IsSpectating { get; private set; }
	public bool AnyPlayerFinished { get; private set; }
	public bool PlayerFinished { get; private set; }
	public float Timer { get; private set; }
	public List<PhotonPlayer> Players { get; private set; }	// Players that are waiting to start. May differ from PhotonNetwork.playerList!
	/// <summary>
	/// Holds players who left during a race; GetPlayerCount still counts them.
	/// </summary>
	public List<PhotonPlayer> DisconnectedPlayers { get; private set; }
	public List<PhotonPlayer> Spectators { get; private set; }
	/// <summary>
	/// The countdown length, StartDelay + IntroTime, which Timer is compared against while
	/// STARTING.
	/// </summary>
	public float startAt { get; private set; }
	/// <summary>
	/// Counts fixed steps while STARTED; it is a ushort, so it wraps to 0 after 65535.
	/// </summary>
	public ushort FrameNumber { get; private set; }

	void Start()
    {
		Instance = this;
		Timer = 0;
		Scores = new Dictionary<ArcadeCarController, List<float>>();
		Players = new List<PhotonPlayer>();
		DisconnectedPlayers = new List<PhotonPlayer>();
		Spectators = new List<PhotonPlayer>();
		RaceState = State.WAITING;
		AnyPlayerFinished = false;
		PlayerFinished = false;
		IsSpectating = false;


		// Subscribe to events
		GameManager.OnCarInstantiated += OnCarInstantiated;
		LapCheck.OnFinishedLap += OnFinishedLap;
		ArcadeCarController.CarDestroyed += OnCarDestroyed;
		
		ImReady();	// Tell the Master client that you're ready to start the race
	}

	void OnDestroy()
	{
		// Unsubscribe from events
		LapCheck.OnFinishedLap -= OnFinishedLap;
		GameManager.OnCarInstantiated -= OnCarInstantiated;
		ArcadeCarController.CarDestroyed -= OnCarDestroyed;

		// Ranked games
		if (PhotonHelper.IsMatchmaking && IsRaceInProgress())
		{
			Profile profile = Profile.GetProfile();
			// Leaving a matchmade race while it is STARTING or STARTED costs 50 rank, floored at
			// 0.
			int rank = Math.Max(0, profile.root.GetInt("rank") - 50);
			profile.root["rank"] = rank;
		}

		if (PhotonNetwork.connected && !PhotonHelper.IsCustomRace)   // If you're connected without LoadBalancing to a custom race, let the higher power decide when to disconnect
		{
			PhotonNetwork.Disconnect();
		}

		CloudPlayerPrefs.Instance.Save();
	}

	void OnDisconnectedFromPhoton()
	{
		MenuStateController.NextPopupMessage = "You were disconnected.";
		Application.LoadLevel("mainmenu");
	}

	public bool HasCarFinished(ArcadeCarController car)
	{
		if (Scores.ContainsKey(car) &&
			Scores[car].Count >= GameManager.Instance.Settings.LapCount)
		{
			return true;
		}
		return false;
	}

	void FixedUpdate()
	{
		if (RaceState == State.STARTED)
		{
			FrameNumber++;
		}
	}

	void OnCarDestroyed(ArcadeCarController car)
	{
		Scores.Remove(car);
	}

	public bool IsRaceInProgress()
	{
		return (RaceState == State.STARTING || RaceState == State.STARTED);
	}

	void OnCarInstantiated(ArcadeCarController car)
	{
		// A car spawned mid-race belongs to a late joiner: the master sends it the current racers
		// to spectate, each client sends it its own lap list, and the car is hidden.
		if (car != GameManager.Instance.PlayerCar && IsRaceInProgress())
		{
			if(PhotonNetwork.isMasterClient)
			{
				photonView.RPC("Spectate", car.GetPhotonView().owner, Players.ToArray());
			}
			// Each client sends its own player car's laps, so the newcomer receives everyone's
			// laps.
			photonView.RPC("ReceiveTime", car.GetPhotonView().owner, Scores[GameManager.Instance.PlayerCar]);
			car.gameObject.SetActive(false);
			Spectators.Add(car.GetPhotonView().owner);
		}
	}

	public void SkipIntro()
	{
		// Applies only in single-player while the intro part of the countdown runs; jumping Timer
		// to IntroTime leaves StartDelay seconds to go.
		if (RaceState == State.STARTING && Timer < IntroTime && !GameManager.Instance.Settings.IsMultiplayer)
		{
			Timer = IntroTime;
		}
	}

	void Update()
	{
		if (Input.GetMouseButtonDown(0))
		{
			SkipIntro();
		}

		// Timer counts up every frame in every state; each phase resets it.
		Timer = Timer + Time.deltaTime;

		if (RaceState == State.WAITING)		// Waiting for start
		{
			// The master starts the race once as many players have sent ImReady as the room holds.
			if (GameManager.Instance.Settings.IsMultiplayer &&
				PhotonNetwork.isMasterClient &&
				Players.Count >= PhotonNetwork.room.playerCount)    // Start race
			{
				// An absolute time is sent so that clients receiving it late still start together;
				// see StartAt.
				photonView.RPC("StartAt", PhotonTargets.All, Utils.Time() + StartDelay + IntroTime);
			}
			else if (!GameManager.Instance.Settings.IsMultiplayer)          // Start right away
			{
				StartAt(Utils.Time() + StartDelay + IntroTime);
			}
		}
		else if (RaceState == State.STARTING &&     // Countdown started
				Timer >= startAt)
		{
			Debug.Log("Starting race at " + Timer);
			StartRace();
		}
		else if (RaceState == State.STARTED &&     // During the race
				!GameManager.Instance.Settings.GhostViewMode)

		{
			

			// Check if we need to finish race
			if (
				IsAllFinished() ||
				(
					AnyPlayerFinished &&
					Timer >= FinishTimeLimit
				) ||
				Timer >= TimeLimitPerLap * GameManager.Instance.Settings.LapCount
			)
			{
				// A finish is reached when everyone has finished, when FinishTimeLimit seconds
				// have passed since the first finish (Timer was reset then), or when Timer passes
				// TimeLimitPerLap × LapCount, e.g. 180 s for 3 laps at 60 s. In multiplayer only
				// the master ends the race, and it does so for everyone.
				if (GameManager.Instance.Settings.IsMultiplayer &&
					PhotonNetwork.isMasterClient)    // Warn other clients that the race is finished
				{
					photonView.RPC("FinishRace", PhotonTargets.All);
				}
				else if (!GameManager.Instance.Settings.IsMultiplayer)
				{
					FinishRace();
				}
			}
		}
	}

	public bool IsAllFinished()
	{
		if (Scores.Count < Players.Count)   // Someone has not registered as begin signed in
		{
			return false;
		}
		// Check if everyone has finished
		int count = GameManager.Instance.Cars.Count;
		for (int k = 0; k < count; k++)
		{
			ArcadeCarController car = GameManager.Instance.Cars[k];
			if (!Scores.ContainsKey(car) ||
				Scores[car].Count < GameManager.Instance.Settings.LapCount)
			{
				return false;   // Someone hasn't finished yet
			}
		}

		return true;
	}

	public float GetTotalTime(ArcadeCarController car)
	{
		// Sums the completed laps and adds the running lap until the car finishes; a car with no
		// entry gets the race Timer.
		float totalRaceTime = 0;

		if (Scores.ContainsKey(car))
		{
			for (int j = 0; j < Scores[car].Count; j++)
			{
				totalRaceTime = totalRaceTime + Scores[car][j];
			}

			// Add your current current lap time if you haven't finished
			if (Scores[car].Count < GameManager.Instance.Settings.LapCount)
			{
				totalRaceTime = totalRaceTime + car.lapCheck.LapTime;
			}
		}
		else
		{
			totalRaceTime = Timer;
		}

		return totalRaceTime;
	}

	void OnFinishedLap (ArcadeCarController car, int lapNumber, float lapTime)
	{
		// Ignores laps after the race has ended, further player laps once the player has finished,
		// and laps beyond LapCount.
		if (RaceState == State.FINISHED ||
			(car.IsPlayer() && PlayerFinished) ||
			lapNumber > GameManager.Instance.Settings.LapCount)
		{

			return;
		}

		if (GameManager.Instance.Settings.IsMultiplayer)
		{
			// Only the owning client reports a car's lap; the RPC to All records it through
			// ReceiveTime on every client, this one included.
			if (car.IsLocal())
			{
				photonView.RPC("ReceiveTime", PhotonTargets.All, lapTime);
			}
		}
		else
		{
			LapTime(car, lapTime);
		}

		if (lapNumber >= GameManager.Instance.Settings.LapCount)
		{
			if (!PlayerFinished && car.IsPlayer())
			{
				PlayerFinished = true;
			}

			// First one to finish the race
			if (!AnyPlayerFinished)
			{
				// Timer restarts here so Update can measure FinishTimeLimit from the first finish.
				Timer = 0;
				AnyPlayerFinished = true;
			}

			//Other bots follow suit
			if (car.IsPlayer() && !GameManager.Instance.Settings.IsMultiplayer)
			{
				// In single-player, the bots get estimated times as soon as the player finishes.
				FinishBots();
			}
		}
	}

	private void FinishBots()
    {
		Debug.Log("Finish Bots");
        // The keys are copied first, because LapTime replaces Scores with a re-sorted dictionary.
        List<ArcadeCarController> cars = new List<ArcadeCarController>(Scores.Keys);
        int count = cars.Count;
        for(int i = 0; i < count; i++)
        {
            ArcadeCarController car = cars[i];
            while(Scores[car].Count < GameManager.Instance.Settings.LapCount)    // Bot has not finished. Make them finish
            {
                // The lap time will be calculated based on their score
                int delta = SceneReferences.Instance.DefaultSpline.RealPoints.Count - car.lastSplineIndex;
                // Adds 0.2 s per remaining spline point to the current lap time; for example, 40
                // points left and 30 s elapsed gives 38 s, added for each missing lap.
                float time = car.lapCheck.LapTime + delta * 0.2f;
                LapTime(car, time); 
            }
        }       
    }

	void LapTime(ArcadeCarController car, float time)
	{	
		if(car == null)
        {
			Debug.LogError("Trying to add laptime to null car");
			return;
		}
		// A car with no list gets one instead of losing the time.
		if (!Scores.ContainsKey(car))
		{
			Debug.LogError("No scores for " + car.GetUsername());
			Scores[car] = new List<float>();
		}
		Scores[car].Add(time);

		Debug.Log("Laptime for " + car.GetUsername() + ": " + time.ToString("0.00") + ", total of " + Scores[car].Count + " laps");
		SortScores();

		// Fires once the car's laps reach LapCount, passing its summed time.
		if (Scores[car].Count >= GameManager.Instance.Settings.LapCount &&
			OnPlayerFinished != null)
		{
			OnPlayerFinished.Invoke(car, GetTotalTime(car));
		}
	}

	/// <summary>
	/// Returns the zero-based rank in Scores' sorted order, or -1 for an unknown car.
	/// </summary>
	public int GetPlacement(ArcadeCarController car)
	{
		int counter = 0;
		foreach(KeyValuePair<ArcadeCarController, List<float>> kv in Scores)
		{
			if(kv.Key == car)
			{
				return counter;
			}
			counter++;
		}

		return -1;
	}

	[PunRPC]
	void ReceiveTime(List<float> laps, PhotonMessageInfo info)
	{
		Debug.Log("Received " + laps.Count + " laps for " + info.sender.customProperties["username"].ToString());
		ArcadeCarController car = GameManager.Instance.MultiplayerCars[info.sender];
		Scores[car] = laps;
		SortScores();
	}

	[PunRPC]
	void ReceiveTime(float lap, PhotonMessageInfo info)
	{
		Debug.Log("Received " + lap.ToString("0.000") + " for " + info.sender.customProperties["username"].ToString());
		ArcadeCarController car = GameManager.Instance.MultiplayerCars[info.sender];
		LapTime(car, lap);
	}

	// Reset the race and make all players and cars start again
	[PunRPC]
	public void ResetGame()
	{
		// Only single-player races can be reset.
		if(GameManager.Instance.Settings.IsMultiplayer)
		{
			return;
		}

		{
			FrameNumber = 0;
			AnyPlayerFinished = false;
			RaceState = State.WAITING;
			PlayerFinished = false;
			IsSpectating = false;

			Scores.Clear();
			Timer = 0;
			Players.Clear();
			DisconnectedPlayers.Clear();
			Spectators.Clear();

			// Calling StartAt with only StartDelay ahead sets Timer to IntroTime, so the intro is
			// skipped: with the defaults Timer starts at 6 and the race begins 5 s later.
			StartAt(Utils.Time() + StartDelay);
			if (OnResetGame != null)
			{
				OnResetGame.Invoke();
			}
		}
	}

	[PunRPC]
	public void Spectate(PhotonPlayer player)
	{
		Spectate(new PhotonPlayer[] { player });
	}

	[PunRPC]
	public void Spectate(PhotonPlayer[] players)
	{
		// Add non spectators to player list
		Players.Clear();
		List<PhotonPlayer> racing = new List<PhotonPlayer>(players);
		foreach (PhotonPlayer player in PhotonNetwork.playerList)
		{
			if (racing.Contains(player))
			{
				Players.Add(player);
			}
			else
			{
				Spectators.Add(player);
			}
		}

		IsSpectating = true;
		List<ArcadeCarController> cars = new List<ArcadeCarController>(GameManager.Instance.Cars);
		foreach (PhotonPlayer player in players)
		{
			ArcadeCarController car = GameManager.Instance.MultiplayerCars[player];
			car.StartCar();
			cars.Remove(car);
		}
		// Hides the local car and every car that is not racing.
		GameManager.Instance.PlayerCar.gameObject.SetActive(false);
		foreach (ArcadeCarController car in cars)
		{
			car.gameObject.SetActive(false);
		}
		CameraController.Instance.SetTarget(GameManager.Instance.MultiplayerCars[players[0]], false);
	}

	public void StartRace()
	{
		Timer = 0;
		RaceState = State.STARTED;
		if (OnRaceStart != null)
		{
			OnRaceStart.Invoke();
		}
	}

	[PunRPC]
	void FinishRace()
	{
		// Guards against repeats, since both the RPC and the delayed Invoke can call this.
		if (RaceState != State.FINISHED)
		{
			RaceState = State.FINISHED;
			Timer = 0;
			if (OnRaceEnd != null)
			{
				OnRaceEnd.Invoke();
			}
		}
	}

	public void ImReady()
	{
		// Sent to All so every client, the sender included, adds the sender to Players.
		if (GameManager.Instance.Settings.IsMultiplayer)
		{
			photonView.RPC("ImReady", PhotonTargets.All);
		}
	}
	
	[PunRPC]
	void ImReady(PhotonMessageInfo info)
	{
		// Registrations count only while waiting, and only once per player.
		if (RaceState == State.WAITING &&
			!Players.Contains(info.sender))
		{
			Players.Add(info.sender);
		}
	}

	[PunRPC]
	public void StartAt(float time)
	{
		// The countdown length is fixed and the passed time only shifts Timer. With the defaults,
		// a message arriving 0.3 s after sending gives time - now = 10.7 and Timer = 0.3, so
		// STARTING ends exactly at the sent time.
		startAt = StartDelay + IntroTime;
		RaceState = State.STARTING;
		Timer = (StartDelay + IntroTime) - (time - Utils.Time());
		Debug.Log("Start in " + startAt.ToString("0.00") + ", Timer: " + Timer.ToString("0.00"));

		// Reset scores
		foreach (ArcadeCarController car in GameManager.Instance.Cars)
		{
			// Each car starts with an empty lap list, which IsAllFinished and FinishBots expect.
			Scores[car] = new List<float>();
		}

		if (OnCountdownStart != null)
		{
			OnCountdownStart.Invoke(startAt);
		}
	}

	public int GetPlayerCount()
	{
		// Includes players who left mid-race.
		return Players.Count + DisconnectedPlayers.Count;
	}

	public virtual void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer)
	{
		Debug.Log("OnPhotonPlayerDisconnected: " + otherPlayer.GetUsername());
		Players.Remove(otherPlayer);	// This is crucial! Player count is used for starting race
		if (IsRaceInProgress())
		{
			DisconnectedPlayers.Add(otherPlayer);
		}

		// We are the only race finisher. End race
		if (Players.Count <= 1)
		{
			// In matchmaking, the rank system ends the game first and the race finishes 10 s later
			// through a name-based Invoke.
			if (PhotonHelper.IsMatchmaking)
			{
				RankSystem.Instance.EndGame();
				Invoke("FinishRace", 10);
			}
			else
			{
				FinishRace();
			}
		}
	}

	void SortScores()
	{
		// Sort scores
		var items = from pair in Scores
					orderby FloatListSum(pair.Value) ascending
					select pair;
		// Fills a new dictionary in sorted order so that enumeration follows placement.
		var dict = new Dictionary<ArcadeCarController, List<float>>();
		foreach (KeyValuePair<ArcadeCarController, List<float>> kvp in items)
		{
			dict[kvp.Key] = kvp.Value;
		}
		Scores = dict;
	}

	float FloatListSum(List<float> list)
	{
		float sum = 0;
		foreach (float val in list)
		{
			sum += val;
		}
		// Ranks unfinished cars by 1000 plus the square of their sum; for example, 60 s over two
		// laps scores 4600.
		if (list.Count < GameManager.Instance.Settings.LapCount)
		{
			return 1000 + sum * sum;
		}
		return sum;
	}
}
