using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The profile screen's view of one player: my own profile when ProfileToShow is null, otherwise
/// the player LeaderboardController fetched.
/// </summary>
public class ProfileData : MonoBehaviour {
    public static Profile ProfileToShow;

    public TextMeshProUGUI nameText;
    public TextMeshProUGUI levelText;
    public TextMeshProUGUI rankText;
    public TextMeshProUGUI winsText;
    public Image picture;
    public Sprite defaultPicture;

    Profile shown;

    public bool IsMyProfile {
        get { return ProfileToShow == null; }
    }

    void OnEnable () {
        // ProfileToShow is set before the menu opens, so enabling shows the right player.
        UpdateInfo ();
    }

    void OnDisable () {
        // Leaving the screen goes back to my own profile, which the header's profile button opens.
        ProfileToShow = null;
    }

    public void UpdateInfo () {
        shown = IsMyProfile ? Profile.GetProfile () : ProfileToShow;
        Profile profile = shown;

        nameText.text = profile.GetUsername ();
        levelText.text = "Level " + ExperienceManager.Instance.GetExperienceLevel (profile.profile.GetInt ("xp", 0)).currentLevel;
        rankText.text = "Rank: " + profile.root.GetInt ("rank", 0);
        winsText.text = "Wins: " + profile.root.GetInt ("wins", 0);

        // The picture may arrive later; it is dropped if another profile is shown by then.
        picture.sprite = defaultPicture;
        Profile.GetProfilePic (profile.root.GetString ("facebook", string.Empty), profile.root.GetString ("social", string.Empty), (sprite) => {
            if (sprite != null && shown == profile) {
                picture.sprite = sprite;
            }
        });
    }
}
