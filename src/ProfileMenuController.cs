/*
 * Drives the profile screen, which lists play stats and swaps between a display view and a
 * name-editing view. Login buttons appear only on the player's own profile and only for services
 * not yet used. A confirmed name change updates the label, the stored profile, its upload and the
 * multiplayer username.
 */
using UnityEngine;
using System.Collections.Generic;

public class ProfileMenuController : BaseMenuController {
	
	public GameObject normalRoot;
	public GameObject editRoot;
	public UnityEngine.UI.InputField nameInput;
	public TMPro.TextMeshProUGUI name;

	public GameObject FacebookButton;
	public GameObject SocialButton;

	public ProfileData profileData;

	public GameObject nameEditButton;

	public List<TMPro.TextMeshProUGUI> statsItems = new List<TMPro.TextMeshProUGUI>();

	// Use this for initialization
	void Start () {
		normalRoot.SetActive (true);
		editRoot.SetActive (false);
	}

	public void OnEnable() {
		UpdateStats();
	}

	public void OnFacebookButton() {
		StartupHelper.Instance.FacebookLogin(null);
	}

	public void OnSocialButton() {
		StartupHelper.Instance.SocialLogin(null);
	}

	// Update is called once per frame
	void Update () {
		// Re-evaluated every frame, so the buttons follow the profile and login state as it
		// changes.
		FacebookButton.SetActive(profileData.IsMyProfile && !StartupHelper.Instance.HasUsedFacebook);
		SocialButton.SetActive(profileData.IsMyProfile && !StartupHelper.Instance.HasUsedSocial);
		
		nameEditButton.SetActive(profileData.IsMyProfile);
	}

	public void OnBackButton() {
		AnimateOut();

		MenuStateController.Instance.PreviousMenu();
	}

	public void OnEditButton() {
		normalRoot.SetActive (false);
		editRoot.SetActive (true);
	}

	public void OnNameChange() {
		// Confirming returns to the display view before the new name is stored and sent on.
		normalRoot.SetActive (true);
		editRoot.SetActive (false);

		name.text = nameInput.text;
		ProfileHelper.SetObject ("username", nameInput.text, true);
		ProfileHelper.Upload (null);
		PhotonHelper.UpdateUsername (nameInput.text);
	}

	public void UpdateStats() {
		List<string> stats = new List<string>();

		Profile profile = Profile.GetProfile();

        // Time played
		stats.Add("Time played: ");
        // A missing wins entry reads as 0.
        stats.Add("Wins: " + MyExtensions.GetInt(profile.root, "wins", 0));
        stats.Add("Total experience: " + ExperienceManager.Instance.GetExperienceLevel().totalExperience);
        stats.Add("Cars unlocked: " + CarManager.Instance.GetUnlockedCarCount() + "/11");

		// Labels beyond the stats list are hidden and stats beyond the labels are dropped. With
		// four stats and six labels, the last two labels are hidden.
		for (int i = 0; i < statsItems.Count; i++) {
			if(i < stats.Count) {
				statsItems[i].gameObject.SetActive(true);
				statsItems[i].text = stats[i];
			} else {
				statsItems[i].gameObject.SetActive(false);
			}
		}
	}

}
