/*
 * Plays the race's on-screen sequence: the level-name intro, a 3-2-1-GO countdown, a finish
 * banner, and a placement or time result with trophy, chest and confetti. Race and RankSystem
 * events drive the end of the race, and Update starts the countdown from the race timer. Flags let
 * each stage run once per race until OnResetGame clears them. All tweens share one ActionHandler,
 * and each stage clears queued actions before scheduling its own.
 */
using UnityEngine;

using VallaNex;

public class RaceIntro : MonoBehaviour {

	public GameObject stripe;
	public GameObject text;
	public GameObject startStripe;
	public GameObject countDown;

	public TMPro.TextMeshProUGUI levelText;

	public CameraController cameraController;
	public CameraPathController cameraPathController;

	public GameObject placementStripe;
	public GameObject placementRoot;
	public TMPro.TextMeshProUGUI raceText;
	public TMPro.TextMeshProUGUI placementText;
	public TMPro.TextMeshProUGUI titleText;
    public TMPro.TextMeshProUGUI personalBest;

	public GameObject trophyRenderImage;

	public ParticleSystem confettiParticles;

	public ChestController chestController;

	private ActionHandler handler;

	/// <summary>
	/// Set once the countdown begins, so Update calls LevelStart only once per race.
	/// </summary>
	private bool countdownStarted = false;

	private bool finishAnimationStarted = false;
	private bool finishAnimationFinished = false;
	private bool placementAnimationShown = false;
	private bool receivedScores = false;

	// Use this for initialization
	void Awake () {
		handler = GetComponent<ActionHandler> ();
	}

	void Start() {
		levelText.text = "-" + LevelManager.Instance.GetLevel (Application.loadedLevelName).FriendlyName + "-";

		// Subscribed here and removed in OnDestroy, so events stop reaching this object once it is
		// gone.
		Race.OnResetGame += OnResetGame;
		Race.OnPlayerFinished += OnPlayerFinished;
		Race.OnRaceEnd += OnRaceEnd;

		RankSystem.OnPlacementConfirmed += OnPlacementConfirmed;
		RankSystem.OnHighscorePosted += OnHighscorePosted;
	}

	void OnDestroy() {
		Race.OnResetGame -= OnResetGame;
		Race.OnPlayerFinished -= OnPlayerFinished;
		Race.OnRaceEnd -= OnRaceEnd;

		RankSystem.OnPlacementConfirmed -= OnPlacementConfirmed;
		RankSystem.OnHighscorePosted -= OnHighscorePosted;
	}

	private void OnRaceEnd() {
		// Under matchmaking only the finish banner plays here; the placement view is left to
		// OnPlacementConfirmed.
		if (PhotonHelper.IsMatchmaking) {
			RaceFinishedAnimation ();
		} else {
			int placement = Race.Instance.GetPlacement (GameManager.Instance.PlayerCar);
			// The race placement is shifted by one for display, so a value of 0 is shown as 1 with
			// its suffix.
			PlacementAnimation (placement + 1);
		}
	}

	private void OnPlayerFinished(ArcadeCarController car, float time) {
		if (car.IsPlayer()) {
			// In multiplayer the player's own finish only shows the banner, and the placement is
			// left to a later event.
			if (GameManager.Instance.Settings.IsMultiplayer) {
				RaceFinishedAnimation ();
			} else {
				int placement = Race.Instance.GetPlacement (GameManager.Instance.PlayerCar);
				PlacementAnimation (placement + 1);
			}
		}
	}

	private void OnPlacementConfirmed(int placement) {
		PlacementAnimation (placement + 1);
	}

	private void OnHighscorePosted() {
        // If the result view is not up yet, PlacementAnimation reads the record flags itself when
        // it runs.
        if (placementAnimationShown) {
            UpdateTimePlacement();
        }
    }

	private void OnResetGame() {
		countdownStarted = false;
		finishAnimationStarted = false;
		placementAnimationShown = false;
		finishAnimationFinished = false;
	}

	public void LevelIntro() {
		Debug.Log ("level intro");
		handler.ClearActions();

		stripe.SetActive (true);
		startStripe.SetActive (false);

		text.GetComponent<TMPro.TextMeshProUGUI>().color = new Color (1, 1, 1, 0);

		// The stripe slides in from x 2000 over 0.7 s. The level name follows 0.4 s later while
		// fading in. At 1.8 s the stripe slides out to -2000 and is disabled.
		handler.MoveTo(stripe, new Vector3(2000, 0, 0), Vector3.zero, 0.7f, Easing.EasingType.SINE_OUT);
		handler.Delay (0.4f).MoveTo (text, new Vector3(1000, 0, 0), Vector3.zero, 0.6f, Easing.EasingType.SINE_OUT);
		handler.Delay (0.4f).FadeTo (text, 0, 1, 0.6f, Easing.EasingType.SINE_OUT);

		handler.Delay (1.8f).MoveTo (stripe, Vector3.zero, new Vector3(-2000, stripe.GetComponent<RectTransform> ().anchoredPosition.y, 0), 0.7f, Easing.EasingType.SINE_IN).Disable(stripe);

		// The camera path runs during the intro; LevelStart switches back to the normal camera.
		cameraController.enabled = false;
		cameraPathController.enabled = true;
	}

	public void LevelStart() {
		Debug.Log ("counter intro: 3-2-1-GO");
		stripe.SetActive (false);

		handler.ClearActions();

		startStripe.SetActive (true);
		handler.MoveTo (startStripe, new Vector2(2000, startStripe.GetComponent<RectTransform> ().anchoredPosition.y), new Vector3(0, startStripe.GetComponent<RectTransform> ().anchoredPosition.y, 0), 0.7f, Easing.EasingType.SINE_OUT);

		// The countdown text starts transparent, and StartCounter fades in each number.
		countDown.GetComponent<TMPro.TextMeshProUGUI> ().color = new Color (1, 1, 1, 0);

		countdownStarted = true;

		cameraController.enabled = true;
		cameraPathController.enabled = false;
	}

	public void RaceFinishedAnimation() {
		// Both race events can request the banner, so later calls are ignored until OnResetGame.
		if (finishAnimationStarted) {
			Debug.Log ("RaceFinishedAnimation: already called!");

			return;
		}

		finishAnimationStarted = true;

		UI.Instance.EnableHUD (false, 0.5f);

		Debug.Log (Time.realtimeSinceStartup + "\tRace Finished");

		handler.ClearActions ();

		placementRoot.SetActive (false);

		placementStripe.SetActive (true);

		// Placed off-screen right before the tween so the slide starts from there.
		placementStripe.transform.localPosition = new Vector3 (2000, placementStripe.GetComponent<RectTransform> ().anchoredPosition.y, 0);

		handler.MoveTo (placementStripe, new Vector2(2000, placementStripe.GetComponent<RectTransform> ().anchoredPosition.y), new Vector3(0, placementStripe.GetComponent<RectTransform> ().anchoredPosition.y, 0), 0.35f, Easing.EasingType.SINE_OUT);

		raceText.GetComponent<TMPro.TextMeshProUGUI>().color = new Color (1, 1, 1, 0);
		handler.Delay (0.2f).MoveTo (raceText.gameObject, new Vector3(1000, 0, 0), Vector3.zero, 0.4f, Easing.EasingType.SINE_OUT);
		// finishAnimationFinished becomes true only when the race-text fade ends, about 0.6 s
		// after the call. PlacementAnimation waits on it.
		handler.Delay (0.2f).FadeTo (raceText.gameObject, 0, 1, 0.4f, Easing.EasingType.SINE_OUT).Func (gameObject, (GameObject go) => {
			finishAnimationFinished = true;
		});
	}

    private void UpdateTimePlacement() {
        float time = Race.Instance.GetTotalTime(GameManager.Instance.PlayerCar);
        // A time equal to the stored best also counts as a personal best.
        bool personalBestAchieved = time <= HighscoreHelper.GetBestTime(Application.loadedLevelName);

        titleText.text = "Your time";
        placementText.text = Utils.HumanTime(time);
        placementText.fontSize = 50;
        
        // Only the highest achievement is shown: world record first, then local record, then
        // personal best. Otherwise the label is hidden.
        if(RankSystem.Instance.IsNewWorldRecord) {
            personalBest.text = "New world record!";
            personalBest.gameObject.SetActive(true);
        } else
        if (RankSystem.Instance.IsNewLocalRecord) {
            personalBest.text = "New local record!";
            personalBest.gameObject.SetActive(true);
        } else if (personalBestAchieved) {
            personalBest.text = "Personal best!";
            personalBest.gameObject.SetActive(true);
        } else {
            personalBest.gameObject.SetActive(false);
        }
    }

	public void PlacementAnimation(int placement) {
		if (placementAnimationShown) {
			Debug.Log ("PlacementAnimation: already called!");

			return;
		}

		// If the banner has not finished, start it (a no-op when it is already running) and retry
		// in 2 s. The retry is queued after the banner's ClearActions, so it survives and keeps
		// retrying until finishAnimationFinished is set.
		if (!finishAnimationStarted || !finishAnimationFinished) {
			Debug.Log ("PlacementAnimation: showing race finished first!");

			RaceFinishedAnimation ();

			GetComponent<VallaNex.ActionHandler> ().Delay (2).Func (gameObject, (GameObject go) => {
				PlacementAnimation(placement);
			});

			return;
		}

		// The chest type is 3 minus the placement: 1st gives type 2 and 3rd gives type 0.
		chestController.ShowChest ((ChestController.ChestType)(3 - placement), false);

		placementAnimationShown = true;

		Debug.Log (Time.realtimeSinceStartup + "\tPlacement Animation");

		handler.ClearActions ();

		placementStripe.SetActive (true);
		placementRoot.SetActive (true);

        // Time trials and daily challenges show the finish time and the record label instead of a
        // position.
        if (GameManager.Instance.IsTimeTrial() || DailyChallengeHelper.Instance.IsDailyChallenge) {
            UpdateTimePlacement();
        } else {
            titleText.text = "You placed";
            placementText.text = placement.ToString() + Utils.PositionSuffix(placement);
            placementText.fontSize = 110;

            personalBest.gameObject.SetActive(false);
        }

        // The title and placement texts start off-screen left and transparent. They slide to about
        // x -272 and -276 and fade in at staggered delays between 0.35 s and 0.7 s.
        placementText.transform.localPosition = new Vector3 (-1000, -25, 0);
		placementText.color = new Color (1, 1, 1, 0);


		handler.Delay (0.5f).MoveTo (placementText.gameObject, new Vector3(-1000, -25, 0), new Vector3(-276, -25, 0), 0.6f, Easing.EasingType.SINE_OUT);
		handler.Delay (0.7f).FadeTo (placementText.gameObject, 0, 1, 0.5f, Easing.EasingType.SINE_OUT);

		titleText.transform.localPosition = new Vector3 (-1000, 51, 0);
		titleText.color = new Color (1, 1, 1, 0);
		handler.Delay (0.35f).MoveTo (titleText.gameObject, new Vector3(-1000, 51, 0), new Vector3(-272, 51, 0), 0.7f, Easing.EasingType.SINE_OUT);
		handler.Delay (0.55f).FadeTo (titleText.gameObject, 0, 1, 0.7f, Easing.EasingType.SINE_OUT);

		// After 0.7 s the trophy fades in over 0.4 s while scaling from 1.25 down to 1.
		trophyRenderImage.GetComponent<CanvasGroup> ().alpha = 0;
		trophyRenderImage.transform.localScale = Vector3.one * 1.6f;
		handler.Delay (0.7f).FadeTo (trophyRenderImage, 0, 1, 0.4f, Easing.EasingType.SINE_OUT);
		handler.Delay (0.7f).ScaleTo (trophyRenderImage,  Vector3.one * 1.25f, Vector3.one, 0.4f, Easing.EasingType.SINE_OUT);

		handler.Delay (1.0f).Func (gameObject, (GameObject go) => {
			if (confettiParticles != null) {
				// Emits 40 to 59 particles, since the integer Random.Range excludes its maximum.
				confettiParticles.Emit (Random.Range (40, 60));
			}
		});

		float delay = 4.5f;

		// After 4.5 s the stripe is snapped to x 0, slid out to -2000 over 0.4 s and disabled.
		// After that the results screen is allowed to show.
		handler.Delay (delay).Func (gameObject, (GameObject go) => {
			placementStripe.transform.localPosition = new Vector3 (0, placementStripe.GetComponent<RectTransform> ().anchoredPosition.y, 0);
		});
		handler.Delay (delay).MoveTo (placementStripe, new Vector3(0, placementStripe.GetComponent<RectTransform> ().anchoredPosition.y, 0), new Vector2(-2000, placementStripe.GetComponent<RectTransform> ().anchoredPosition.y), 0.4f, Easing.EasingType.SINE_OUT).Disable (placementStripe).Func(gameObject, (GameObject go) => {
			UI.Instance.CanShowResults = true;
		});

		// Unlike the delayed steps, the race text starts fading out right away.
		handler.FadeTo (raceText.gameObject, 1, 0, 0.3f, Easing.EasingType.SINE_OUT);
	}

	// Update is called once per frame
	void Update () {
		// Seconds left until the start. For example, IntroTime 5, StartDelay 3 and Timer 5 give 3,
		// so the countdown begins once the intro time has passed.
		float countdown = Race.Instance.IntroTime + Race.Instance.StartDelay - Race.Instance.Timer;

		if (!countdownStarted && countdown <= Race.Instance.StartDelay) {
			LevelStart ();

			// Rounded to the nearest second. With 2.98, start is 3, and the first call after 1 s
			// shows 2, then 1, then GO! one second apart.
			int start = (int)(countdown + 0.5f);

			handler.Delay (1).Func (gameObject, (GameObject go) => {
				StartCounter(start - 1, 1);
			});
		}
	}

	void StartCounter(int counter, float delay) {
		if (counter > 0) {
			SoundManager.Instance.PlayStartSound ();

			countDown.GetComponent<TMPro.TextMeshProUGUI> ().text = counter.ToString ();
		} else {
			SoundManager.Instance.PlayStart2Sound ();

			countDown.GetComponent<TMPro.TextMeshProUGUI> ().text = "GO!";
		}

		handler.ScaleTo (countDown,  Vector3.one * 3, Vector3.one * 1.5f, 0.5f, Easing.EasingType.SINE_OUT);
		handler.FadeTo (countDown, 0, 1, 0.5f, Easing.EasingType.SINE_OUT);

		// On GO! the start stripe leaves after 0.5 s and the HUD is enabled. Any earlier count
		// schedules the next one after the given delay.
		if (counter == 0) {
			handler.Delay (0.5f).MoveTo (startStripe, new Vector3(-2000, startStripe.GetComponent<RectTransform> ().anchoredPosition.y, 0), 0.5f, Easing.EasingType.SINE_IN).Disable(startStripe).Func(gameObject, (GameObject go) => {
				UI.Instance.EnableHUD(true, 0.5f);
			});
		} else if (counter > 0) {
			handler.Delay (delay).Func (countDown, (GameObject obj) => {
				StartCounter (counter - 1, 1);
			});
		}
	}
}
