/*
 * Runs the options menu as three tabs (gameplay, graphics and audio). Each tab activates its own
 * root object, hides the other two and highlights its label in the top bar. Leaving the menu saves
 * the cloud prefs, reloads the settings and returns to the previous menu.
 */
using UnityEngine;

public class OptionsController : BaseMenuController {

	public Transform topBar;
	public GameObject gameplayRoot;
	public GameObject graphicsRoot;
	public GameObject audioRoot;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	public void OnEnable() {
		// The menu reopens on the gameplay tab every time it is enabled.
		OnGameplayButton();
	}

	public void OnBackButton() {
		AnimateOut();
		CloudPlayerPrefs.Instance.Save();
		SettingsManager.Instance.LoadSettings();
		MenuStateController.Instance.PreviousMenu();
	}

	public void OnGameplayButton() {
		SelectTab(0);

		gameplayRoot.SetActive(true);
		graphicsRoot.SetActive(false);
		audioRoot.SetActive(false);
	}

	public void OnGraphicsButton() {
		SelectTab(1);

		gameplayRoot.SetActive(false);
		graphicsRoot.SetActive(true);
		audioRoot.SetActive(false);
	}

	public void OnAudioButton() {
		SelectTab(2);

		gameplayRoot.SetActive(false);
		graphicsRoot.SetActive(false);
		audioRoot.SetActive(true);
	}

	private void SelectTab(int index) {
		// Tab indices follow the child order of topBar. The selected label turns white and the
		// others 50% gray, then each button helper refreshes its colors.
		for (int i = 0; i < topBar.childCount; i++) {
			bool selected = index == i;
			ButtonHelper buttonHelper = topBar.GetChild(i).GetComponent<ButtonHelper>();

			topBar.GetChild(i).GetComponent<TMPro.TextMeshProUGUI>().color = selected ? new Color(1, 1, 1) : new Color(0.5f, 0.5f, 0.5f);
			buttonHelper.UpdateColors();
		}
	}
}
