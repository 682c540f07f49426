/*
 * Keeps one persistent test client that can drive the menus by itself, switch spawned cars to AI,
 * count started races and record each rank score. Awake keeps the first instance and subscribes it
 * to static game events. Later duplicates are destroyed. When AutoPlayEnabled is set, Start begins
 * a chain of timed presses: splash play, then multiplayer, then find match.
 */
using UnityEngine;
using System.Collections.Generic;

public class MultiplayerTestClient : MonoBehaviour
{
    public static MultiplayerTestClient client = null;

    public MultiplayerMenuController mpMenuController;
    public MainMenuController mmController;
    public SplashMenuController smController;
    /// <summary>
    /// Delay in seconds before each automated press in the chain.
    /// </summary>
    float buttonPress = 4f;
    static bool created = false;


    public bool AutoPlayEnabled = false;
    public bool AIEnabled = false;
    public List<int> scores = new List<int>();
    public int gamesStarted = 0;

    private void Awake()
    {
        // Ensure only one instance is running
        if (!created)
        {
            client = this;

            // Surviving scene loads keeps the event subscriptions alive for the whole session.
            DontDestroyOnLoad(this);
            created = true;

            GameManager.OnCarInstantiated += OnCarInstantiated;
            RankSystem.OnRankUpdate += OnRankUpdated;
            Race.OnRaceStart += OnRaceStart;
        }
        else
        {
            // The whole GameObject of a duplicate is removed, so only the first instance handles
            // events.
            Destroy(gameObject);
        }
    }

    /*
     * 
     * Auto play game stuff
     * 
     */

    void OnRaceStart()
    {
        gamesStarted++;
    }

    void OnRankUpdated(int score, int placement)
    {
        scores.Add(score);
    }

    void Start()
    {
        smController = FindObjectOfType<SplashMenuController>();

        if (AutoPlayEnabled)
            Invoke("SplashButtonPress", buttonPress);
    }

    void OnDestroy()
    {
        GameManager.OnCarInstantiated -= OnCarInstantiated;
        RankSystem.OnRankUpdate -= OnRankUpdated;
        Race.OnRaceStart -= OnRaceStart;
    }

    void OnCarInstantiated(ArcadeCarController car)
    {
        if (AIEnabled)
        {
            car.input.controlType = ControlType.AI;
        }
    }

    void OnLevelWasLoaded(int level)
    {
        if (level == 0)
        {
            // Unity runs Start only once on this persistent object, so it is called here to find
            // the new scene's splash controller and restart the press chain.
            Start();
        }
    }

    void SplashButtonPress()
    {
        smController.OnPlayButton();
        // Each step schedules the next one, so the three presses are buttonPress seconds apart.
        Invoke("MultiPlayerMenuButtonPress", buttonPress);
    }

    void MultiPlayerMenuButtonPress()
    {
        mmController = FindObjectOfType<MainMenuController>();
        mmController.OnMultiplayerButton();
        Invoke("FindMatchButtonPress", buttonPress);
    }

    void FindMatchButtonPress()
    {
        mpMenuController = FindObjectOfType<MultiplayerMenuController>();
        mpMenuController.OnFindMatchButton();
    }

}
