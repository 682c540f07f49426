/*
 * Shows a level's name, type, length, difficulty, icon and personal best, or placeholders for a
 * random track, and passes the chosen level to OnClick. When the button is enabled with
 * ShowSelectedLevel on, it fills itself from LevelManager's current selection.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LevelButton : MonoBehaviour {

    public TextMeshProUGUI FriendlyName;
    public Sprite randomLevelSprite;
    public TextMeshProUGUI type;
    public TextMeshProUGUI length;
    public TextMeshProUGUI difficulty;
    public TextMeshProUGUI personalBest;
    public Image levelIcon;

    public Action<Level> OnClick;

    public bool isRandomLevel { get; private set; }
    private Level level;

    public bool ShowSelectedLevel = true;

    void OnEnable() {
        if (ShowSelectedLevel) {
            if (LevelManager.Instance.IsSelectedLevelRandom) {
                SetRandomLevel();
            } else {
                SetContent(LevelManager.Instance.GetSelectedLevel());
            }
        }
    }

    public void SetContent(Level level) {
        isRandomLevel = false;
        this.level = level;

        FriendlyName.text = level.FriendlyName;

        float time = HighscoreHelper.GetBestTime(level.SceneName);

        // A negative best time is shown as zero.
        if (time < 0) {
            time = 0;
        }

        type.text = level.Type.ToString();
        length.text = level.Length.ToString();
        difficulty.text = level.Difficulty.ToString();
        personalBest.text = Utils.HumanTime(time);
        levelIcon.sprite = level.Sprite;
    }

    public void SetRandomLevel() {
        isRandomLevel = true;
        FriendlyName.text = "Random track";
        type.text = "-";
        length.text = "-";
        personalBest.text = "-";
        difficulty.text = "-";
        levelIcon.sprite = randomLevelSprite;
    }

    public void Click() {
        if (OnClick != null) {
            if (isRandomLevel) {
                // Null stands for the random track, the same value LevelManager.SetRandomLevel
                // sends with OnLevelSelected.
                OnClick(null);
            } else {
                OnClick(level);
            }
        }
    }
}
