/*
 * Shows a full-width message stripe over a fade background and an input-blocking layer. The stripe
 * slides in from the right and out to the left. A single instance is published in Awake for global
 * access. Update closes the popup on a click or after 1.5 seconds, depending on the flags given to
 * Show, and a normal close returns to the previous menu.
 */
using UnityEngine;

using VallaNex;

public class PopupController : MonoBehaviour {

	public static PopupController Instance;

	public GameObject stripe;
	public TMPro.TextMeshProUGUI text;
	public GameObject InputEater;
	public GameObject FadeBackground;

	private ActionHandler actionHandler;

	private bool showing = false;

	private float autoCloseTimer = 0.0f;
	private bool useAutoCloseTimer = true;

	private bool clickToClose = true;

	// Use this for initialization
	void Awake () {
		Instance = this;

		actionHandler = GetComponent<ActionHandler>();
    }

	public void Show(string message, bool autoClose=true, bool clickToClose=true, bool animate=true) {
		// Reset here so the 1.5 s auto-close counts from this call, because the timer keeps
		// running while the popup is hidden.
		autoCloseTimer = 0.0f;

		showing = true;
		text.text = message;

		// Drops any queued slide-out from Hide so it cannot disable the stripe this call is
		// showing.
		actionHandler.ClearActions();

		stripe.SetActive (true);

		Vector3 endPosition = new Vector3 (0, stripe.GetComponent<RectTransform>().anchoredPosition.y, 0);

		if (animate) {
			stripe.transform.localPosition = new Vector3 (1500, stripe.GetComponent<RectTransform>().anchoredPosition.y, 0);
			actionHandler.Delay (0.1f).MoveTo (stripe, endPosition, 0.4f, Easing.EasingType.SINE_OUT);
		} else {
			stripe.transform.localPosition = endPosition;
		}

		useAutoCloseTimer = autoClose;
		this.clickToClose = clickToClose;

		InputEater.SetActive(true);
		FadeBackground.SetActive(true);
    }

	public void Hide(bool returnToPreviousMenu = true) {
		InputEater.SetActive(false);
		FadeBackground.SetActive(false);
        
        showing = false;

        actionHandler.ClearActions();

		actionHandler
			.MoveTo (stripe, new Vector3 (-1500, stripe.GetComponent<RectTransform>().anchoredPosition.y, 0), 0.4f, Easing.EasingType.SINE_OUT)
            .Disable (stripe);

		if (returnToPreviousMenu) {
			MenuStateController.Instance.ReturnToPrevious();
		}
	}

	// Update is called once per frame
	void Update () {
		// With autoClose on and a 1.5 s limit, the popup closes on the first frame where the
		// accumulated time reaches 1.5.
		autoCloseTimer += Time.deltaTime;

		if (showing) {
			if ((Input.GetMouseButtonDown(0) && clickToClose) || (useAutoCloseTimer && autoCloseTimer >= 1.5f)) {
				Hide(true);
			}
		}
	}
}
