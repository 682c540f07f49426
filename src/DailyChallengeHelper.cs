/*
 * Fetches the daily challenge from the backend after login. When a challenge race is finished
 * within the target time, it records completion in cloud prefs under a key that includes the
 * challenge ID. OpenGame marks the session as a daily challenge and starts it, and loading the
 * main menu scene clears that mark so other races do not count. Listeners learn that the data is
 * ready through OnFetchCompleted.
 */
using UnityEngine;
using SimpleJson;
using System;

public class DailyChallengeHelper : MonoBehaviour {

    public static DailyChallengeHelper Instance;

    public static event Action OnFetchCompleted;

    public bool FetchCompleted = false;
    public bool IsDailyChallenge = false;

    //challenge data
    public int ID = 0;
    public string CarName;
    public CarProperties.Values CarUpgrades;
    public string LevelName;
    public float TargetTime = 0;
    public float EndsOn = 0;

    void Awake () {
        // Only the first instance subscribes to race and login events.
        if (Instance == null) {
            Instance = this;
            Race.OnPlayerFinished += OnPlayerFinished;
            Backend.OnLogin += OnLogin;
        }
    }

    void OnDestroy () {
        Race.OnPlayerFinished -= OnPlayerFinished;
        Backend.OnLogin -= OnLogin;
    }

    void OnLogin (bool success) {
        // Login success is not checked; a fetch runs on every login until one succeeds.
        if (!FetchCompleted) {
            Fetch ();
        }
    }

    public void Fetch () {
        Debug.Log ("Fetching daily challenge");
        Backend.Instance.GetDailyChallenge (json => {
            if (json.success) {
                FetchCompleted = true;
                JsonObject challenge = json.json.GetJson ("challenge");
                JsonObject car = challenge.GetJson ("car");

                ID = challenge.GetInt ("id");

                CarName = car.GetString ("car");
                // The upgrades arrive as base64 text, which is decoded to bytes and deserialized
                // into upgrade values.
                CarUpgrades = (CarProperties.Values) CarProperties.Values.DeSerialize (System.Convert.FromBase64String (car.GetString ("upgrades")));

                LevelName = challenge.GetString ("track");
                TargetTime = challenge.GetFloat ("timetarget");

                float timeLeft = challenge.GetFloat ("timeleft");
                // Turns the relative seconds left into an absolute realtimeSinceStartup point; for
                // example, a timeleft of 3600 at startup time 100 gives an EndsOn of 3700.
                EndsOn = Time.realtimeSinceStartup + timeLeft;

                if (OnFetchCompleted != null) {
                    OnFetchCompleted ();
                }
            }
        });
    }

    public bool HasCompleted () {
        // The key includes the ID, so each challenge has its own flag. Before a fetch has
        // completed, this returns false.
        return FetchCompleted && CloudPlayerPrefs.Instance.GetInt ("dailychallenge_finished" + ID) == 1;
    }

    void Complete () {
        CloudPlayerPrefs.Instance.SetInt ("dailychallenge_finished" + ID, 1);
        CloudPlayerPrefs.Instance.Save ();
    }

    void OnPlayerFinished (ArcadeCarController car, float totalTime) {
        // A finish exactly at the target time counts.
        if (IsDailyChallenge && !HasCompleted () && totalTime <= TargetTime) {
            Complete ();
        }
    }

    void OnLevelWasLoaded (int level) {
        if (Application.loadedLevelName == "mainmenu") {
            IsDailyChallenge = false;
        }
    }

    public void OpenGame () {
        if (FetchCompleted) {
            IsDailyChallenge = true;
            GameManager.DailyChallenge ();
        }
    }
}
