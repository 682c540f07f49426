/*
 * Lists the tracks of the selected cup and unlocks them in order. The first track is always
 * playable, and each later one opens only when the track before it is completed. Completion is
 * stored per track name in cloud preferences. SelectedCup is a static index that other menus set
 * before this one opens.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CupMenuController : BaseMenuController {
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI contentText;
    public GameObject levelItemPrefab;
    public Transform levelItemRoot;
    public List<CupDef> cups = new List<CupDef>();
    private List<CupLevelItem> levelItems = new List<CupLevelItem>();

    public static int SelectedCup = 0;

    public void OnBackButton() {
        AnimateOut();
        MenuStateController.Instance.PreviousMenu();
    }
    public void OnGarageButton() {
        AnimateOut();
        MenuStateController.Instance.InvokeMenu(MenuState.GARAGE);
    }

    private void OnEnable() {
        // Clamps an index set by another menu into the range of the cups list.
        SelectedCup = Mathf.Clamp(SelectedCup, 0, cups.Count-1);
        CreateLevelItems();
    }

    private void CreateLevelItems() {
        // Old items are destroyed before rebuilding, so re-enabling the menu does not duplicate
        // rows.
        foreach(CupLevelItem item in levelItems) {
            Destroy(item.gameObject);
        }
        levelItems.Clear();

        CupDef cup = cups[SelectedCup];

        bool clickable = true;

        for(int i=0; i < cup.tracks.Count; i++) {
            TrackDef track = cup.tracks[i];

            GameObject item = Instantiate(levelItemPrefab, levelItemRoot, false);
            CupLevelItem levelItem = item.GetComponent<CupLevelItem>();
            levelItem.SetLevel(track, !clickable);
            levelItem.GetComponent<Button>().interactable = clickable;

            // For example, with A completed and B not, A and B are clickable and C is locked,
            // because the flag turns false only after an uncompleted track is placed.
            if(clickable) {
                if(!IsTrackCompleted(track)) {
                    clickable = false;
                }
            }

            levelItems.Add(levelItem);
        }

        titleText.text = cup.cupName;
        contentText.text = cup.description;
    }

    public static bool IsTrackCompleted(TrackDef track) {
        // Keyed by track name, so two tracks sharing a name share completion.
        return CloudPlayerPrefs.Instance.GetInt("cupTrack" + track.name, 0) > 0;
    }

    public static void CompleteTrack(TrackDef track) {
        CloudPlayerPrefs.Instance.SetInt("cupTrack" + track.name, 1);
    }
    
}
