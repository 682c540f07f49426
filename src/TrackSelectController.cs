/*
 * Track selection menu. It fills Selectors with one LevelButton per level plus a random-level
 * button. A choice is stored in LevelManager, and then the menu returns to the previous one.
 */
using UnityEngine;

public class TrackSelectController : BaseMenuController
{
    public GameObject TrackSelectorPrefab;
    public Transform Selectors;
    private LevelButton randomLevelButton;

    // Use this for initialization
    void Awake()
    {
        // Buttons are generated only when Selectors is empty. If it already has children, nothing
        // is built and randomLevelButton stays null.
        if (Selectors.childCount < 1)
        {
            foreach (var level in LevelManager.Instance.levels)
            {
                var newLevel = Instantiate(TrackSelectorPrefab).GetComponent<LevelButton>();
                newLevel.ShowSelectedLevel = false;
                newLevel.transform.SetParent(Selectors, false);
                newLevel.SetContent(level);
                newLevel.OnClick += (_level) => {
                    OnTrackSelect(_level);
                };
            }

            randomLevelButton = Instantiate(TrackSelectorPrefab).GetComponent<LevelButton>();
            randomLevelButton.ShowSelectedLevel = false;
            randomLevelButton.transform.SetParent(Selectors, false);
            randomLevelButton.SetRandomLevel();
            randomLevelButton.OnClick += (Level level) =>
            {
                // The random button passes null, which OnTrackSelect takes as a request for a
                // random level.
                OnTrackSelect(null);
            };
        }
    }

    void OnEnable()
    {
        if (randomLevelButton != null)
        {
            // The random choice is hidden when the previous menu was the leaderboards, so only
            // real tracks can be picked from there.
            randomLevelButton.gameObject.SetActive(MenuStateController.Instance.GetMenu().prev.state != MenuState.LEADERBOARDS);
        }
    }

    public void OnTrackSelect(Level level)
    {
        if (level != null)
        {
            LevelManager.Instance.SetSelectedLevel(level);
        }
        else
        {
            LevelManager.Instance.SetRandomLevel();
        }

        OnBackButton();
    }

    public void OnBackButton()
    {
        AnimateOut();
        MenuStateController.Instance.PreviousMenu();
    }
}
