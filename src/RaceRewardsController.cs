/*
 * Runs the post-race rewards sequence. A stripe slides in, then after one second either the chest
 * screen opens or, when there is no chest, the experience step runs directly. Closing the chest
 * leads to the same experience step. That step slides in the experience-gain and next-reward
 * panels, and after three seconds hides everything and returns to the previous menu.
 */
using VallaNex;
using UnityEngine;

public class RaceRewardsController : MonoBehaviour {

	public ParticleSystem particles;

	public Transform stripe;

	public GameObject experienceGain;
	public GameObject nextReward;

	public GameObject chestRoot;

	private ActionHandler actionHandler;

	// Use this for initialization
	void Awake () {
		actionHandler = GetComponent<ActionHandler> ();
	}

	void Start () {
		// Subscribed here and removed in OnDestroy, so the chest's close event resumes the
		// sequence.
		chestRoot.GetComponent<ChestOpenController> ().onClose += OnChestClosed;
	}

	void OnDestroy() {
		chestRoot.GetComponent<ChestOpenController> ().onClose -= OnChestClosed;
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	public void StartRewards() {
		actionHandler.ClearActions ();

		experienceGain.SetActive (false);
		nextReward.SetActive (false);
		stripe.gameObject.SetActive (false);

		ShowStripe ();

		// Both branches wait 1 s, which is after the 0.35 s stripe slide has ended.
		if (chestRoot.GetComponent<ChestOpenController> ().CheckChest ()) {
			actionHandler.Delay (1.0f).Func (gameObject, (GameObject go) => {
				ShowChest();
			});
		} else {
			actionHandler.Delay (1.0f).Func (gameObject, (GameObject go) => {
				OnChestClosed();
			});
		}
	}

	public void ExperienceAnimation() {
		// Clearing here cancels any queued step from StartRewards before the 3 s timer to the menu
		// is scheduled.
		actionHandler.ClearActions ();

		experienceGain.SetActive(false);
		nextReward.SetActive(false);

		ShowExperienceGain ();

		actionHandler.Delay (3.0f).Func (gameObject, (GameObject go) => {
			ShowMenu();
		});
	}

	public void ShowMenu() {
		experienceGain.SetActive(false);
		nextReward.SetActive(false);
		stripe.gameObject.SetActive(false);
		chestRoot.SetActive (false);

		MenuStateController.Instance.ReturnToPrevious();
	}

	private void ShowStripe() {
		stripe.localPosition = new Vector3 (1500, stripe.GetComponent<RectTransform> ().anchoredPosition.y, 0);

		stripe.gameObject.SetActive (true);
		actionHandler.MoveTo (stripe.gameObject, new Vector3(0, stripe.GetComponent<RectTransform> ().anchoredPosition.y, 0), 0.35f, Easing.EasingType.SINE_OUT);
	}

	private void ShowExperienceGain() {
		experienceGain.GetComponent<RectTransform> ().anchoredPosition = new Vector3 (1500, 0, 0);
		nextReward.GetComponent<RectTransform> ().anchoredPosition = new Vector3 (600, 0, 0);

		experienceGain.SetActive (true);
		actionHandler.MoveTo (experienceGain, new Vector3(0, experienceGain.GetComponent<RectTransform> ().anchoredPosition.y, 0), 0.6f, Easing.EasingType.SINE_OUT);

		// nextReward starts at x 600. It is enabled and slid in 0.5 s after the experience panel
		// begins its 0.6 s slide.
		actionHandler.Delay (0.5f).Enable (nextReward).MoveTo (nextReward, new Vector3(0, nextReward.GetComponent<RectTransform> ().anchoredPosition.y, 0), 0.35f, Easing.EasingType.SINE_OUT);
	}

	private void HideExperienceGain() {
		experienceGain.SetActive(false);
		nextReward.SetActive(false);
	}

	private void ShowChest() {
		chestRoot.SetActive (true);
		chestRoot.GetComponent<ChestOpenController> ().AnimateIn ();
	}

	private void OnChestClosed() {
		Debug.Log ("return to menu");

        ExperienceAnimation();
	}

	private void ShowParticles() {
		// Emits 20 to 29 particles, as the integer Random.Range excludes its maximum.
		particles.Emit(Random.Range(20, 30));
	}
}
