/*
 * Fills one grand-prix track tile from the level data for its track and switches between the
 * locked and open visuals. It also shows whether the prize has been claimed, and a click starts a
 * grand prix on the stored track.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CupLevelItem : MonoBehaviour {

    public Image LevelImage;
    public Image PrizeClaimedIcon;
    public TextMeshProUGUI PriceClaimedText;
    public TextMeshProUGUI LevelName;
    public TextMeshProUGUI LevelDifficulty;
    public TextMeshProUGUI prizeText;
    public GameObject openRoot, lockRoot;

    TrackDef track;

    public void OnClick () {
        // Until SetLevel has run, track is null and a click does nothing.
        if (track != null) {
            GameManager.GrandPrix (track);
        }
    }

    public void SetLevel (TrackDef track, bool locked = false) {
        this.track = track;
        openRoot.SetActive (!locked);
        lockRoot.SetActive (locked);
        Level level = LevelManager.Instance.GetLevel (track.trackName);
        LevelImage.sprite = level.CupSprite;
        LevelName.text = level.FriendlyName;
        LevelDifficulty.text = level.Difficulty.ToString ();
        SetPriceClaimed (CupMenuController.IsTrackCompleted (track));
    }

    void SetPriceClaimed (bool claimed) {
        // The claimed label is toggled through its parent object. When claimed, the icon is greyed
        // and the prize text is hidden.
        PriceClaimedText.transform.parent.gameObject.SetActive (claimed);
        PrizeClaimedIcon.color = claimed ? Color.gray : Color.white;
        prizeText.gameObject.SetActive (!claimed);
    }
}
