/*
 * Holds the level list, looks levels up by scene name, and stores the menu's choice in PlayerPrefs
 * as an index into levels plus a random flag. Selecting a level raises OnLevelSelected with that
 * level, or with null for random. The last non-menu scene loaded is kept as LastPlayedLevel.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

[Serializable]
public class Level {
    public string SceneName;
    public string FriendlyName;
    public string Difficulty;
    public string Length;
    public string Type;
    public Sprite Sprite;
    public Sprite CupSprite;
}

public class LevelManager : MonoBehaviour {

    public static event Action<Level> OnLevelSelected;
    public static LevelManager Instance;

    public List<Level> levels = new List<Level>();
    private Dictionary<string, Level> levelsDict = new Dictionary<string, Level>();

    public bool IsSelectedLevelRandom { get; private set; }
    public Level LastPlayedLevel { get; private set; }

    void Awake() {
        Instance = this;
        IsSelectedLevelRandom = PlayerPrefs.GetInt("selected_level_is_random", 0) == 1;

        foreach (var level in levels) {
            // A repeated SceneName keeps the last entry.
            levelsDict[level.SceneName] = level;
        }
    }

    void OnLevelWasLoaded(int level) {
        if (Application.loadedLevelName != "mainmenu") {
            // GetLevel throws KeyNotFoundException for a loaded scene that is missing from levels.
            LastPlayedLevel = GetLevel(Application.loadedLevelName);
        }
    }

    public Level GetLevel(string sceneName) {
        return levelsDict[sceneName];
    }

    public Level GetSelectedLevel() {
        if (IsSelectedLevelRandom) {
            // Each call picks again, so two calls can return different levels.
            return GetRandomLevel();
        }
        int selectedLevel = PlayerPrefs.GetInt("selected_level", 0);
        // The stored index points into levels, so reordering the list changes which level a saved
        // choice restores.
        return levels[selectedLevel];
    }

    public void SetSelectedLevel(string levelName) {
        SetSelectedLevel(levelsDict[levelName]);
    }

    public void SetSelectedLevel(Level level) {
        IsSelectedLevelRandom = false;
        int index = levels.IndexOf(level);
        // A level not in the list is stored as index 0, but the event still carries the level that
        // was passed in.
        if (index < 0) {
            index = 0;
        }
        PlayerPrefs.SetInt("selected_level", index);
        PlayerPrefs.SetInt("selected_level_is_random", 0);
        if (OnLevelSelected != null) OnLevelSelected(level);
    }

    public void SetRandomLevel() {
        IsSelectedLevelRandom = true;
        PlayerPrefs.SetInt("selected_level_is_random", 1);
        if (OnLevelSelected != null) OnLevelSelected(null);
    }

    public Level GetRandomLevel() {
        // Needs at least one level, since the int Range excludes levels.Count.
        return levels[UnityEngine.Random.Range(0, levels.Count)];
    }

    public void ClearRandom() {
        PlayerPrefs.SetInt("selected_level_is_random", 0);
        IsSelectedLevelRandom = false;
    }

    public List<string> GetLevelNames() {
        List<string> names = new List<string>();
        foreach (var level in levels) {
            names.Add(level.SceneName);
        }
        return names;
    }
}
