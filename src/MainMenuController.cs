/*
 * Main menu that shows the selected car, the daily challenge's state and countdown, and sends each
 * button to its menu through MenuStateController. The challenge display refreshes once now and
 * again on each OnFetchCompleted event.
 */
using UnityEngine;
using UnityEngine.UI;
using VallaNex;
using static VallaNex.Easing;
using SimpleJson;

public class MainMenuController : BaseMenuController
{
	public CarPreviewController carPreview;

	public Button ChallengeMenuButton;
	public TMPro.TextMeshProUGUI NextChallengeText;
	public TMPro.TextMeshProUGUI PriceClaimedText;

	public Image PriceImage;

	private int previousSecondsLeft;

	// Use this for initialization
	void Awake()
	{
		// The handler is removed in OnDestroy, so the event never calls into a destroyed menu.
		DailyChallengeHelper.OnFetchCompleted += DailyChallengeFetchCompleted;
		UpdateDailyChallenge();
	}

	private void OnDestroy()
	{
		DailyChallengeHelper.OnFetchCompleted -= DailyChallengeFetchCompleted;
	}

	void DailyChallengeFetchCompleted()
	{
		UpdateDailyChallenge();
	}

	/// <summary>
	/// The challenge button works only once a fetch has completed. A completed challenge shows its
	/// prize greyed out, with the claimed label visible.
	/// </summary>
	void UpdateDailyChallenge()
	{
		ChallengeMenuButton.interactable = DailyChallengeHelper.Instance.FetchCompleted;

		if (!DailyChallengeHelper.Instance.HasCompleted())
		{
			PriceClaimedText.transform.parent.gameObject.SetActive(false);
			PriceImage.color = Color.white;
		}
		else
		{
			PriceClaimedText.transform.parent.gameObject.SetActive(true);
			PriceImage.color = Color.gray;
		}
	}

	void Update()
	{
		// Seconds until EndsOn on the realtime clock, plus 2. For example, EndsOn 100.4 at time 40
		// gives (int)60.4 + 2 = 62. Negative results are clamped to 0.
		int secondsLeft = (int)(DailyChallengeHelper.Instance.EndsOn - Time.realtimeSinceStartup) + 2;
		if (secondsLeft < 0)
		{
			secondsLeft = 0;
		}

		// The text is rewritten only when the whole-second value changes. On reaching 0, a new
		// fetch starts once, since previousSecondsLeft then stays 0.
		if (DailyChallengeHelper.Instance.FetchCompleted && previousSecondsLeft != secondsLeft)
		{
			previousSecondsLeft = secondsLeft;
			NextChallengeText.text = "Next challenge in:\n" + Utils.HumanTime(secondsLeft);

			if (secondsLeft == 0)
			{
				DailyChallengeHelper.Instance.Fetch();
			}
		}
	}

	public void OnEnable()
	{
		carPreview.UpdateCar(CarManager.Instance.GetSelectedCar().prefabName, CarManager.Instance.GetSelectedCar().GetSelectedSkinIndex());

		MenuStateController.Instance.OpenTopBar();
	}

	public void OnMultiplayerButton()
	{
		AnimateOut();
		MenuStateController.Instance.InvokeMenu(MenuState.MULTI);
	}

	public void OnSingleplayerButton()
	{
		AnimateOut();
		MenuStateController.Instance.InvokeMenu(MenuState.SINGLE);
	}

	public void OnDailyChallengeButton()
	{
		AnimateOut();
		MenuStateController.Instance.InvokeMenu(MenuState.DAILY_CHALLENGE);
	}

	public void OnOptionsButton()
	{
		AnimateOut();
		MenuStateController.Instance.InvokeMenu(MenuState.OPTIONS);
	}

	public void OnGarageButton()
	{
		AnimateOut();
		MenuStateController.Instance.InvokeMenu(MenuState.GARAGE);
	}
}
