/*
 * Runs the race HUD as a single Instance. Each frame it refreshes the lap count, boost bar, race
 * time and ping, switches the spectated car on taps or arrow keys, opens results and shows a final
 * ten-second warning. Pause and reset handlers are hooked up in Start and removed in OnDestroy.
 * The position label refreshes itself every 0.1 s through Invoke.
 */
using System.Text;
using TMPro;
using UnityEngine;
using VallaNex;
using static VallaNex.Easing;

public class UI : MonoBehaviour {
	public enum ControlScheme {
		HIDDEN,
		BUTTONS
	}


    public UIColorController leftButton;
    public UIColorController rightButton;
    public UIColorController leftBoost;
    public UIColorController rightBoost;

    public static UI Instance;
	public TextMeshProUGUI LapNumber;
	public TextMeshProUGUI LapTime;
	public BoostHelper boostHelper;
	public TextMeshProUGUI PhotonMaster;
	public TextMeshProUGUI PingText;
	public TextMeshProUGUI PlayerList;
	public TextMeshProUGUI Position;
	public ResultsScreen Results;
	public CanvasGroup hud;
	public CanvasGroup buttons;
	public RaceIntro raceIntro;
	public TextMeshProUGUI WarningText;
	public bool CanShowResults;

    [System.NonSerialized]
    public float buttonBorder;
	private  ActionHandler actionHandler;

	private readonly StringBuilder playersString = new StringBuilder(256);
	/// <summary>
	/// Reused for each position refresh and emptied by setting Length to 0.
	/// </summary>
	private readonly StringBuilder positionString = new StringBuilder(64);

	void Awake () {
		Instance = this;
	}

	void Start () 
    {
        // The HUD starts hidden, and EnableHUD fades it in.
        hud.alpha = 0;
        actionHandler = GetComponent<ActionHandler> ();

		PauseMenu.OnRestart += Restart;
		PauseMenu.OnExit += Exit;
		PauseMenu.OnShow += OnPause;
		PauseMenu.OnHide += OnResume;
		Race.OnResetGame += Race_OnResetGame;
        UpdatePosition();

        raceIntro.LevelIntro();

    }

    /// <summary>
    /// Each flag animates its own control in or out, independently of the others.
    /// </summary>
    public void SetButtons(bool left, bool right, bool lBoost, bool rBoost)
    {
        if (left)
        {
            leftButton.AnimateIn();
        }
        else
        {
            leftButton.AnimateOut();
        }

        if (right)
        {
            rightButton.AnimateIn();
        }
        else
        {
            rightButton.AnimateOut();
        }

        if (lBoost)
        {
            leftBoost.AnimateIn();
        }
        else
        {
            leftBoost.AnimateOut();
        }

        if (rBoost)
        {
            rightBoost.AnimateIn();
        }
        else
        {
            rightBoost.AnimateOut();
        }
    }

	void Race_OnResetGame() {
		// A zero duration hides the HUD at once before the intro replays.
		this.EnableHUD (false, 0.0f);
		raceIntro.LevelIntro();
		CanShowResults = false;
	}

	void OnDestroy() {
		PauseMenu.OnRestart -= Restart;
		PauseMenu.OnExit -= Exit;
		PauseMenu.OnShow -= OnPause;
		PauseMenu.OnHide -= OnResume;
		Race.OnResetGame -= Race_OnResetGame;
	}

	void OnResume() {
		// Resuming always restores normal speed, while OnPause freezes time only outside a Photon
		// room, so a networked race keeps running behind the menu.
		Time.timeScale = 1;
        hud.gameObject.SetActive(true);
        buttons.gameObject.SetActive(true);
	}

	void OnPause() {
        
        hud.gameObject.SetActive(false);
        buttons.gameObject.SetActive(false);

		if (PhotonNetwork.room == null) {
			Time.timeScale = 0;
		}
	}

    public void OnBoostButton()
    {
        GameManager.Instance.PlayerCar.GetComponent<CarInputController>().SetTouchBoost();
    }

	/// <summary>
	/// Steps from the watched car's owner through Race.Instance.Players, wrapping at both ends.
	/// With 4 players, index 0 and side -1 gives -1, which wraps to 3. An owner not in the list
	/// gives -1, so side +1 lands on 0.
	/// </summary>
	private void NextSpectator(int side) {
		
		var car = CameraController.Instance.target.GetComponent<ArcadeCarController>();
		var index = Race.Instance.Players.IndexOf(car.GetPhotonView().owner);
		index += side;
		if (index < 0) {
			index = Race.Instance.Players.Count - 1;
		} else if (index >= Race.Instance.Players.Count) {
			index = 0;
		}
		CameraController.Instance.SetTarget (GameManager.Instance.MultiplayerCars[Race.Instance.Players[index]], false);
	}

	void Update () {
		if (GameManager.Instance != null) {
            var player = GameManager.Instance.PlayerCar;
            // Falls back to the ghost car when there is no player car.
            if (player == null)
                player = GameManager.Instance.ghostCar;

			if (player != null)
			{
					// The lap shown is capped at the lap count, so lap 4 of 3 reads 3/3 after
					// finishing.
					LapNumber.text =
						Mathf.Min(GameManager.Instance.Settings.LapCount, player.lapCheck.CurrentLap) + "/" + (GameManager.Instance.Settings.LapCount).ToString();
                    SetBoostBar(player.boostAmount);
				
			}

			if (Race.Instance.RaceState == Race.State.STARTED) {
				LapTime.text = Utils.HumanTime (Race.Instance.GetTotalTime (player));
			}
		}

		if (PhotonMaster != null) {
			PhotonMaster.gameObject.SetActive(PhotonNetwork.room != null && PhotonNetwork.isMasterClient);
		}
		if (PingText != null) {
			PingText.gameObject.SetActive (PhotonNetwork.room != null);
			if (PhotonNetwork.room != null) {
				PingText.text = "Ping: " + PhotonNetwork.GetPing ();
			}
		}

		// The player list is hidden again every frame.
		PlayerList.transform.parent.gameObject.SetActive(false);
		
		if (Race.Instance.IsSpectating) {
			var tapLeft = false;
			var tapRight = false;
			
			// Tap zones are the lower 60% of each screen half. On 1920x1080, a touch at (400, 500)
			// is left of 960 and below 648, so it taps left. Only touches that began this frame
			// count, and left wins when both sides are tapped.
			const float buttonHeight = 0.6f;
			for(var i = 0; i<Input.touchCount; ++i) {
				var touch = Input.touches[i];
				
				if (touch.phase == TouchPhase.Began) {
					
					if(touch.position.x < Screen.width / 2f) {
						if(touch.position.y < Screen.height * buttonHeight) {
							tapLeft = true;
						}
					}
					if(touch.position.x > Screen.width / 2f) {
						if(touch.position.y < Screen.height * buttonHeight) {
							tapRight = true;
						}
					}
				}
			}
			
			if (tapLeft || Input.GetKeyDown (KeyCode.LeftArrow)) {
				NextSpectator (-1);
			} else if (tapRight || Input.GetKeyDown (KeyCode.RightArrow)) {
				NextSpectator (1);
			}
		} else {
			if (Race.Instance.RaceState == Race.State.FINISHED) {
				if (CanShowResults) {
					if (!Results.gameObject.activeInHierarchy) {
						Results.Show();
					}
				}
			}

			if (Race.Instance.RaceState == Race.State.STARTED && !Race.Instance.PlayerFinished) {
				// Before anyone finishes, the time left is laps times the per-lap limit minus the
				// timer; for example, 3 x 60 - 172 = 8, which shows the warning. Once any player
				// finishes, FinishTimeLimit replaces that total.
				var timeLeft = GameManager.Instance.Settings.LapCount * Race.Instance.TimeLimitPerLap - Race.Instance.Timer;
				if (Race.Instance.AnyPlayerFinished) {
					timeLeft = Race.Instance.FinishTimeLimit - Race.Instance.Timer;
				}
				if (timeLeft <= 10.0f && timeLeft > 0) {
					WarningText.transform.parent.gameObject.SetActive (true);
					WarningText.text = "Race ends in " + timeLeft.ToString ("0.00") + " seconds!";
				} else {
					WarningText.transform.parent.gameObject.SetActive (false);
				}
			
			}

			else {
				WarningText.transform.parent.gameObject.SetActive (false);
			}
		}
	}

	public void SetBoostBar(float boost)
    {
		boostHelper.SetValue (boost);
	}

	public void HidePlayerList() {
		PlayerList.transform.parent.gameObject.SetActive (false);
	}

	public void Restart() {
		// In single player the whole race restarts. In multiplayer only this car returns to the
		// road, and only while its engine runs.
		if (!GameManager.Instance.Settings.IsMultiplayer) {
			Race.Instance.ResetGame ();
		} else {
			if (GameManager.Instance.PlayerCar.EngineRunning()) {
				GameManager.Instance.PlayerCar.ResetToRoad ();
			}
		}

		if (PauseMenu.Instance != null)
			PauseMenu.Instance.Hide ();
	}

	public void Exit() {
        Debug.Log("UI: Exit");
		// Restores the time scale so a paused value of 0 does not carry into the menu scene.
		Time.timeScale = 1.0f;
		Application.LoadLevel("mainmenu");
	}

	void UpdatePosition() {
		// The rank text gets the suffix from Utils.PositionSuffix inside a smaller rich-text size
		// tag. The label does not change while spectating or when there is no Race.
		var position = 1;
		if (Race.Instance != null && !Race.Instance.IsSpectating) {
			position = GameManager.Instance.GetPosition (GameManager.Instance.PlayerCar);
			positionString.Length = 0;
			positionString.Append (position);
			positionString.Append("<size=30>");
			positionString.Append (Utils.PositionSuffix (position));
			positionString.Append("</size>");

            this.Position.text = positionString.ToString();
		}

		// Reschedules itself every 0.1 s whether or not the label was updated, so the single call
		// from Start keeps it running.
		this.Invoke ("UpdatePosition", 0.1f);
	}

    public void EnableHUD(bool enable, float fadeDuration = 0.5f) {

	    // The alpha is set to the fade's start value first, so the fade covers its full range
	    // whatever the current alpha is.
	    if (enable)
	    {
		    hud.alpha = 0.0f;
		    actionHandler.FadeTo(hud.gameObject, 0.0f, 1.0f, fadeDuration, EasingType.LINEAR);
	    }
	    else
	    {
		    hud.alpha = 1.0f;
		    actionHandler.FadeTo(hud.gameObject, 1.0f, 0.0f, fadeDuration, EasingType.LINEAR);
	    }
    }
}
