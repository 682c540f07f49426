/*
 * Carries race setup from the menus into a race scene and then runs that race's cars. Static start
 * functions fill one shared GameManagerSettings, and all but MultiplayerSettings then load a
 * scene. The scene's GameManager adopts those settings in Awake and subscribes to car, race and
 * highscore events. In Start it spawns a ghost and the player and bot cars. The Cars list is the
 * roster that start, stop, reset, sorting and positions work on. In multiplayer, a networked car
 * and the RemoteSpawn RPC describing its model can arrive in either order, so CarsToSpawn buffers
 * the RPC data until the car exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SimpleJson;
using UnityEngine;
using UnityEngine.Analytics;

public class GameManager : Photon.MonoBehaviour
{
    /// <summary>
    /// Race configuration, held statically in GlobalSettings between scenes and adopted by the
    /// scene's GameManager in Awake.
    /// </summary>
    [Serializable]
    public class GameManagerSettings
    {
        [HideInInspector]
        public string CarName;

        [HideInInspector]
        public List<AIDef> BotCars;

        [Range(1, 99)]
        public int LapCount = 3;

        [NonSerialized]
        public CarProperties.Values CarUpgrades;

        [NonSerialized]
        public bool IsMultiplayer;

        [NonSerialized]
        public Highscore Ghost;

        public bool GhostViewMode;

        public bool ShowGhost;

        public ChestRequirement ChestRequirements;

        public int GetBotCount()
        {
            // A null BotCars counts as zero bots, so modes that clear BotCars are treated as races
            // without bots by IsTimeTrial and OnRaceEnd.
            return BotCars != null ? BotCars.Count : 0;
        }
        
        /// <summary>
        /// Generate a list of AI racers who use the same car and similar skins
        /// </summary>
        /// <param name="count"></param>
        /// <param name="car"></param>
        /// <param name="difficulty"></param>
        public void CreateBots(int count, string car, float difficulty)
        {
            // BotCars gets one entry per car returned here, so the number of bots follows this
            // list rather than count directly.
            List<StoredCar> cars = CarManager.Instance.SimilarCars(car, count, difficulty);

            // Maps each distinct car to the skin indices no bot has taken yet, with the player's
            // current skin left out.
            Dictionary<StoredCar, List<int>> unusedTextures = GetSkinDictionary(cars);

            BotCars = new List<AIDef>();

            for (int i = 0; i < cars.Count; i++)
            {
                int texId = 0;
                // A random unused skin is taken and removed, so bots sharing a car get different
                // skins while any remain. Example: 3 textures and the player on index 1 leaves
                // {0,2}, so two bots get 0 and 2 and a third draws from all of 0..2.
                if (unusedTextures[cars[i]].Count > 0)
                {
                    int index = UnityEngine.Random.Range(0, unusedTextures[cars[i]].Count);
                    texId = unusedTextures[cars[i]][index];
                    unusedTextures[cars[i]].RemoveAt(index);
                }
                else
                {
                    // Once the unused skins run out, any skin may be chosen, including repeats and
                    // the player's own.
                    texId = UnityEngine.Random.Range(0, cars[i].Textures.Count);
                }

                AIDef bot = new AIDef();
                bot.car = cars[i].prefabName;
                bot.skin = cars[i].Textures[texId].textureName;
                bot.difficulty = difficulty;

                BotCars.Add(bot);
            }
        }

        /// <summary>
        /// Builds the unused-skin table used by CreateBots; duplicate cars in the list share one
        /// key and one index list.
        /// </summary>
        private Dictionary<StoredCar, List<int>> GetSkinDictionary(List<StoredCar> cars)
        {
            StoredCar playerCar = CarManager.Instance.GetSelectedCar();
            Dictionary<StoredCar, List<int>> skins = new Dictionary<StoredCar, List<int>>();

            foreach (StoredCar car in cars)
            {
                skins[car] = new List<int>();

                for (int i = 0; i < car.Textures.Count; i++)
                {
                    //ignore the skin currently used by the player
                    if (playerCar == car && playerCar.GetSelectedSkinIndex() == i)
                        continue;

                    skins[car].Add(i);
                }
            }

            return skins;
        }
    }

    /// <summary>
    /// A chest condition: either a good enough placement or a fast enough time earns it, and a
    /// value of zero or less switches that criterion off.
    /// </summary>
    public class ChestRequirement
    {
        public int RequiredPlacement;
        public float RequiredTime;

        public ChestRequirement(int placement, float time)
        {
            // Placement is capped at third, so new ChestRequirement(5, 0) accepts places 1 to 3.
            RequiredPlacement = Mathf.Min(3, placement);
            RequiredTime = time;
        }

        public bool Validate(int placement, float time)
        {
            // Example: (1, 0) passes only on first place because the time check is off; (0, 60)
            // passes on a time of 58. With both at zero it never passes.
            if ((RequiredPlacement > 0 && placement <= RequiredPlacement) ||
                (RequiredTime > 0 && time <= RequiredTime))
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Car model and skin from a RemoteSpawn that arrived before the sender's car existed.
    /// </summary>
    private class CarInfo
    {
        public string name;
        public int skin;
    }

    /// <summary>
    /// Backing field for GlobalSettings; stays null until a start function or another caller first
    /// reads GlobalSettings.
    /// </summary>
    private static GameManagerSettings _GlobalSettings;

    public TrackType OffroadTrackType = TrackType.GRAVEL;

    /// <summary>
    /// Inspector settings, used only when no start function has prepared GlobalSettings.
    /// </summary>
    public GameManagerSettings Settings = new GameManagerSettings();

    /// <summary>
    /// Set by GrandPrix and cleared in OnDestroy; a first-place player finish while it is set
    /// completes the cup track.
    /// </summary>
    public static TrackDef currentCupTrack { get; private set; }

    //start functions

    /// <summary>
    /// Start ghost mode
    /// </summary>
    public static void Ghost(Highscore ghost)
    {
        // Watch-only mode: CarName is empty and GhostViewMode stops Start from spawning any player
        // or bot cars.
        GlobalSettings.LapCount = 3;

        GlobalSettings.IsMultiplayer = false;
        GlobalSettings.CarName = string.Empty;
        GlobalSettings.Ghost = ghost;
        GlobalSettings.GhostViewMode = true;
        GlobalSettings.ShowGhost = true;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        GlobalSettings.ChestRequirements = null;

        // The settings must be complete before the load, because the next scene's GameManager
        // reads them in Awake.
        Application.LoadLevel(LevelManager.Instance.GetSelectedLevel().SceneName);
    }

    /// <summary>
    /// Start time trial
    /// </summary>
    public static void TimeTrial()
    {
        // ShowGhost with no preset Ghost makes Start fetch one through GetNewGhost.
        GlobalSettings.LapCount = 3;

        GlobalSettings.IsMultiplayer = false;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = true;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        GlobalSettings.ChestRequirements = null;

        Application.LoadLevel(LevelManager.Instance.GetSelectedLevel().SceneName);
    }

    /// <summary>
    /// Start Single Race
    /// </summary>
    public static void SingleRace()
    {
        GlobalSettings.LapCount = SettingsManager.GetInt("singleRaceLapCount");

        GlobalSettings.IsMultiplayer = false;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.CarUpgrades = null;
        // Must follow the CarName assignment, since the bots are chosen to match the player's car.
        GlobalSettings.CreateBots(SettingsManager.GetInt("singleRaceBotCount"), GlobalSettings.CarName, SettingsManager.GetFloat("singleRaceDifficulty"));
        GlobalSettings.ChestRequirements = null;

        Application.LoadLevel(LevelManager.Instance.GetSelectedLevel().SceneName);
    }

    /// <summary>
    /// Start gran prix/cup mode
    /// </summary>
    public static void GrandPrix(TrackDef track)
    {
        // Remembered so OnPlayerFinished can mark the track done on a win.
        currentCupTrack = track;

        GlobalSettings.LapCount = track.lapCount;

        GlobalSettings.IsMultiplayer = false;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.CarUpgrades = null;
        // The track's own opponent list is used as BotCars, not a generated one.
        GlobalSettings.BotCars = track.opponents;
        // A chest is offered only until the track is completed and needs first place.
        GlobalSettings.ChestRequirements = !CupMenuController.IsTrackCompleted(track) ? new ChestRequirement(1, 0) : null;

        Application.LoadLevel(track.trackName);
    }

    /// <summary>
    /// Start daily challenge
    /// </summary>
    public static void DailyChallenge()
    {
        // The car and upgrades come from the daily challenge helper rather than the player's
        // selection.
        GlobalSettings.LapCount = 3;

        GlobalSettings.IsMultiplayer = false;
        GlobalSettings.CarName = DailyChallengeHelper.Instance.CarName;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.CarUpgrades = DailyChallengeHelper.Instance.CarUpgrades;
        GlobalSettings.BotCars = null;
        // A chest is offered only until the challenge is completed and needs a time at or under
        // the target.
        GlobalSettings.ChestRequirements = !DailyChallengeHelper.Instance.HasCompleted() ? new ChestRequirement(0, DailyChallengeHelper.Instance.TargetTime) : null;

        Application.LoadLevel(DailyChallengeHelper.Instance.LevelName);
    }

    /// <summary>
    /// Start multiplayer
    /// Remember to call SettingsMenuController::LevelLoaded when done loading a multiplayer level
    /// </summary>
    public static void MultiplayerSettings()
    {
        // Unlike the other start functions this one loads no scene, so the caller must load the
        // level.
        GlobalSettings.LapCount = 3;

        GlobalSettings.IsMultiplayer = true;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        // Matchmade games offer a chest for a top-three finish.
        GlobalSettings.ChestRequirements = PhotonHelper.IsMatchmaking ? new ChestRequirement(3, 0) : null;
    }

    public static GameManager Instance
    {
        get; private set;
    }

    /// <summary>
    /// Created on first read, so the start functions never see null.
    /// </summary>
    public static GameManagerSettings GlobalSettings
    {
        get
        {
            if (_GlobalSettings == null)
            {
                _GlobalSettings = new GameManagerSettings();
            }

            return _GlobalSettings;
        }

        private set
        {
            _GlobalSettings = value;
        }
    }

    /// <summary>
    /// Raised for every car added through SpawnCar or dressed through RemoteSpawn.
    /// </summary>
    public static event System.Action<ArcadeCarController> OnCarInstantiated;

    public ArcadeCarController PlayerCar
    {
        get; private set;
    }

    public List<ArcadeCarController> Cars
    {
        get; private set;
    }

    /// <summary>
    /// Networked cars keyed by owning player, used to match RemoteSpawn messages to cars.
    /// </summary>
    public Dictionary<PhotonPlayer, ArcadeCarController> MultiplayerCars
    {
        get; private set;
    }

    public ArcadeCarController ghostCar
    {
        get;
        private set;
    }

    /// <summary>
    /// The Highscore behind the ghost that is currently spawned.
    /// </summary>
    private Highscore ghostData;

    /// <summary>
    /// Seconds of physics time while the race is started; reset in OnRaceStart and reported in
    /// OnRaceEnd.
    /// </summary>
    private float gameTimer;

    private void OnPostScore(HighscoreHelper.PostScoreCacheItem postedScore)
    {
        if (ghostCar != null)
        {
            if (ghostData != null && postedScore.Time < ghostData.score)
            {
            }
        }
    }

    // Use this for initialization
    private void Awake()
    {
        // Only a GameManager that wakes while Instance is null takes over; any later one keeps its
        // own fields and subscribes to nothing.
        if (Instance == null)
        {
            // Shares the prepared settings object itself, so later changes through GlobalSettings
            // show up in Settings.
            if (_GlobalSettings != null)
            {
                Settings = _GlobalSettings;
            }

            Instance = this;
            Cars = new List<ArcadeCarController>();
            MultiplayerCars = new Dictionary<PhotonPlayer, ArcadeCarController>();
            ArcadeCarController.CarDestroyed += OnCarDestroy;
            ArcadeCarController.MultiplayerCarInstantiated += OnMultiplayerCarInstantiate;

            Race.OnResetGame += OnResetGame;
            Race.OnRaceStart += OnRaceStart;
            Race.OnRaceEnd += OnRaceEnd;
            Race.OnPlayerFinished += OnPlayerFinished;
            HighscoreHelper.OnPostScoreSuccess += OnPostScore;
        }
    }

    private void OnPlayerFinished(ArcadeCarController car, float time)
    {
        if (car.IsPlayer())
        {
            // Race placement is zero-based, so one is added; only a player win in a cup completes
            // the track.
            int placement = Race.Instance.GetPlacement(car) + 1;
            if (currentCupTrack != null && placement == 1)
            {
                CupMenuController.CompleteTrack(currentCupTrack);
            }
        }
    }

    public bool IsTimeTrial()
    {
        // A time trial has no multiplayer, no bots and no daily challenge, and it also needs more
        // than one lap. Example: zero bots and 3 laps gives true, while 1 lap gives false.
        bool isTimeTrial = !Settings.IsMultiplayer && Settings.GetBotCount() == 0 && !DailyChallengeHelper.Instance.IsDailyChallenge;

        return isTimeTrial && Instance.Settings.LapCount > 1;
    }

    private void OnRaceStart()
    {
        StartCars();

        gameTimer = 0;
    }

    private void OnRaceEnd()
    {
        // Multiplayer outranks bots, and every other race without bots, including ghost and daily
        // challenge, is reported as "timetrial".
        string raceType = "timetrial";
        if (Settings.IsMultiplayer)
        {
            raceType = "multiplayer";
        }
        else if (Settings.GetBotCount() > 0)
        {
            raceType = "singleplayer";
        }

        Analytics.CustomEvent("GamePlayTime", new Dictionary<string, object> { { raceType, gameTimer } });
    }

    /// <summary>
    /// Cars are activated first so the stop and reset calls act on live objects.
    /// </summary>
    private void OnResetGame()
    {
        //active cars
        ActivateCars(true);

        //stop them
        StopCars(true);

        //reset transforms
        if (Settings.IsMultiplayer)
        {
            // In multiplayer only the local car is moved, to the slot given by its place in
            // player-ID order.
            Transform startPoint = GetMultiplayerStartPosition(PhotonNetwork.player);
            PlayerCar.Reset();
            PlayerCar.transform.position = startPoint.position;
            PlayerCar.transform.rotation = startPoint.rotation;
            PlayerCar.carRigidBody.velocity = Vector3.zero;
        }
        else
        {
            ResetCars();
        }

        // Ghost view mode follows the ghost; otherwise the camera goes back to the player car.
        CameraController.Instance.SetTarget(Settings.GhostViewMode ? ghostCar : PlayerCar, false);
    }

    /// <summary>
    /// Static events outlive the scene, so every handler is detached here; clearing the cup track
    /// keeps later non-cup races from completing it.
    /// </summary>
    private void OnDestroy()
    {
        ArcadeCarController.CarDestroyed -= OnCarDestroy;
        ArcadeCarController.MultiplayerCarInstantiated -= OnMultiplayerCarInstantiate;
        Race.OnResetGame -= OnResetGame;
        Race.OnRaceStart -= OnRaceStart;
        Race.OnRaceEnd -= OnRaceEnd;
        Race.OnPlayerFinished -= OnPlayerFinished;
        HighscoreHelper.OnPostScoreSuccess -= OnPostScore;

        currentCupTrack = null;
    }

    /// <summary>
    /// Removes a car from the race
    /// </summary>
    /// <param name="car"></param>
    private void OnCarDestroy(ArcadeCarController car)
    {
        // Drops the car from the roster and, when it has a network owner, from the per-player map.
        if (car != null)
        {
            Cars.Remove(car);

            if (car.GetPhotonView().owner != null)
            {
                MultiplayerCars.Remove(car.GetPhotonView().owner);
            }
        }
    }

    /// <summary>
    /// Spawns a car, adds it to the roster once, announces it, and when in a room asks other
    /// clients to dress the sender's networked car with this model and skin.
    /// </summary>
    public ArcadeCarController SpawnCar(string carName, int skin, Vector3 pos, Quaternion rot, ArcadeCarController.CarType carType, float difficulty)
    {
        ArcadeCarController car = CarManager.Instance.SpawnCar(carName, skin, pos, rot, carType, difficulty);

        if (!Cars.Contains(car))
        {
            Cars.Add(car);
        }

        if (OnCarInstantiated != null)
            OnCarInstantiated(car);


        if (PhotonNetwork.room != null)
        {
            photonView.RPC("RemoteSpawn", PhotonTargets.Others, carName, skin);
        }

        return car;
    }

    /// <summary>
    /// need to store the sender
    /// </summary>
    void OnMultiplayerCarInstantiate(PhotonPlayer player, ArcadeCarController car)
    {
        // Records each networked car by owner so RemoteSpawn can find it.
        Debug.Log("OnMultiplayerCarInstantiate");

        MultiplayerCars[player] = car;

        //sometimes the RPC remote spawn message will arrive too early, hence we keep track and call it when this function is called
        if (CarsToSpawn.ContainsKey(player))
        {
            // Replays buffered data with the player as sender, so RemoteSpawn finds the car just
            // stored under that player.
            RemoteSpawn(CarsToSpawn[player].name, CarsToSpawn[player].skin, new PhotonMessageInfo(player, 0, photonView));
            CarsToSpawn.Remove(player);
        }
        //deactivate player cars, they will be activated by remote spawn
        else if (player != PhotonNetwork.player)
        {
            // Remote cars stay hidden until RemoteSpawn gives them their model and skin.
            car.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Only the latest RemoteSpawn per player is kept; entries are removed once they are applied.
    /// </summary>
    private Dictionary<PhotonPlayer, CarInfo> CarsToSpawn = new Dictionary<PhotonPlayer, CarInfo>();

    /// <summary>
    /// If the sender's car exists, it is marked as multiplayer, added to the roster, given its
    /// model and skin, and shown; otherwise the data waits in CarsToSpawn.
    /// </summary>
    [PunRPC]
    public void RemoteSpawn(string carName, int skin, PhotonMessageInfo info)
    {
        Debug.Log("RemoteSpawn");

        if (MultiplayerCars.ContainsKey(info.sender))
        {
            ArcadeCarController car = MultiplayerCars[info.sender];
            car.carType = ArcadeCarController.CarType.MULTIPLAYER;

            if (!Cars.Contains(car))
            {
                Cars.Add(car);
            }

            // Puts the model and skin named by the sender onto the existing networked car.
            CarManager.Instance.AttachToCar(car, carName, skin, 0);

            if (OnCarInstantiated != null)
                OnCarInstantiated(car);

            // Removing a missing key does nothing, so this is harmless on the direct path.
            CarsToSpawn.Remove(info.sender);

            car.gameObject.SetActive(true);
        }
        else
        {
            // Replayed by OnMultiplayerCarInstantiate once this player's car appears.
            CarsToSpawn[info.sender] = new CarInfo()
            {
            	name = carName,
                skin = skin,
            };
        }
    }

    /// <summary>
    /// A player who joins later missed the RPC sent in SpawnCar, so the local car's model and skin
    /// are sent straight to them.
    /// </summary>
    public virtual void OnPhotonPlayerConnected(PhotonPlayer newPlayer)
    {
        if (newPlayer != PhotonNetwork.player)
        {
            photonView.RPC("RemoteSpawn", newPlayer, Settings.CarName, CarManager.Instance.GetSelectedCar().GetSelectedSkinIndex());
        }
    }

    public void StartCars()
    {
        foreach (ArcadeCarController car in Cars)
        {
            // Destroyed Unity objects compare equal to null, so such entries are skipped.
            if (car == null)
                continue;

            car.StartCar();
        }
    }

    /// <summary>
    /// Passes instant through to each car; a reset uses true.
    /// </summary>
    public void StopCars(bool instant = false)
    {
        foreach (ArcadeCarController car in Cars)
        {
            if (car == null)
                continue;

            car.StopCar(instant);
        }
    }

    public void GetNewGhost()
    {
        Debug.Log("get new ghost");

        // Asks the backend for this level's ghost, and the result is handled asynchronously in the
        // callback.
        Backend.Instance.GetGhostScore(Application.loadedLevelName, (Backend.JsonResponse json) =>
        {
            //load ghost from api
            if (json.success)
            {
                Highscore ghost = new Highscore((JsonObject)json.json["score"]);
                SpawnGhost(ghost);
            }
            //fallback load ghost from res
            else
            {
                Debug.LogError("fetch ghost error, trying to load from resources");
                // Fallback ghost data is a text asset under Ghosts named after the loaded level.
                TextAsset ghostFile = Resources.Load<TextAsset>("Ghosts/" + Application.loadedLevelName);
                if (ghostFile != null)
                {
                    // Parse or spawn failures are logged and the race continues without a ghost.
                    try
                    {
                        Highscore ghost = new Highscore(SimpleJson.SimpleJson.DeserializeObject<JsonObject>(ghostFile.text));
                        SpawnGhost(ghost);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("failed to load ghost from resources");
                        Debug.LogException(e);
                    }
                }
                else
                {
                    Debug.Log("ghost not found from resources");
                }
            }
        });
    }

    void Start()
    {
        // A preset ghost wins; otherwise one is fetched only in single player when ShowGhost is
        // set.
        if (GlobalSettings.Ghost != null)
        {
            SpawnGhost(GlobalSettings.Ghost);
        }
        else if (!Settings.IsMultiplayer && Settings.ShowGhost)
        {
            GetNewGhost();
        }

        if (!Settings.GhostViewMode)
        {
            if (!Settings.IsMultiplayer)
            {
                InitSingleplayer();
            }
            else if (PhotonNetwork.room != null)
            {
                InitMultiplayer();
            }
        }
    }

    /// <summary>
    /// Checks that the ghost's metadata holds recording and upgrades, replaces any existing ghost
    /// at the first spawn point, makes it transparent, labels it and starts its playback.
    /// </summary>
    private void SpawnGhost(Highscore h)
    {
        if (h.metadata == null)
        {
            Debug.LogError("spawn ghost, metadata is null");
            return;
        }

        if (h.metadata.ghost == null || h.metadata.upgrades == null)
        {
            Debug.LogError("metadata does not contain all ghost values");
            Debug.LogError(h.json.ToString());
            return;
        }

        if (ghostCar != null)
        {
            Destroy(ghostCar.gameObject);
        }

        Transform startPoint = SceneReferences.Instance.SpawnPoints.GetChild(0);
        ghostCar = CarManager.Instance.SpawnCar(h.metadata.car, h.metadata.skin, startPoint.position, startPoint.rotation, ArcadeCarController.CarType.GHOST, 0);

        //setup ghost transparent materials
        MeshRenderer bodyRenderer = ghostCar.model.GetComponentInChildren<MeshRenderer>();
        // A new ghost material per body keeps the car's own texture, while all tires share one
        // untextured ghost material.
        Material bodyMaterial = new Material(SceneReferences.Instance.ghostMaterial);
        bodyMaterial.mainTexture = bodyRenderer.material.mainTexture;
        bodyRenderer.material = bodyMaterial;
        Material tiresMaterial = new Material(SceneReferences.Instance.ghostMaterial);
        foreach (TireController tire in ghostCar.tires)
        {
            tire.GetComponentInChildren<MeshRenderer>().sharedMaterial = tiresMaterial;
        }

        ghostData = h;

        MultiplayerCar multiCar = ghostCar.GetComponent<MultiplayerCar>();
        multiCar.PlayerName.text = h.player + "'s ghost";
        multiCar.PlayerName.gameObject.SetActive(true);

        // Playback needs both the recorded data and the upgrades the run was made with.
        ghostCar.ghost.LoadData(h.metadata.ghost, h.metadata.upgrades);

        if (Settings.GhostViewMode)
        {
            CameraController.Instance.SetTarget(ghostCar, true);
        }

        // diff is the ghost time minus the local best, so 62.5 against a best of 60.0 logs 2.5.
        Debug.Log(string.Format("Loaded {0}'s ghost with time: {1}, diff: {2}", h.player, h.score, h.score - HighscoreHelper.GetBestTime(Application.loadedLevelName)));
    }

    /// <summary>
    /// Photon callback after joining; InitMultiplayer spawns only while PlayerCar is null, so a
    /// call here and one from Start give one car.
    /// </summary>
    public virtual void OnJoinedRoom()
    {
        InitMultiplayer();
    }

    private void ResetCars()
    {
        // Swaps the player into the last roster slot so it resets to the last spawn point, as in
        // InitSingleplayer. Example: [P, B1, B2] becomes [B2, B1, P].
        int playerIndex = Cars.IndexOf(PlayerCar);
        if (playerIndex < Cars.Count - 1)
        {
            ArcadeCarController lastCar = Cars[Cars.Count - 1];
            Cars[playerIndex] = lastCar;
            Cars[Cars.Count - 1] = PlayerCar;
        }

        for (int i = 0; i < Cars.Count; i++)
        {
            // Each roster entry needs a spawn point child at the same index.
            Transform startPoint = SceneReferences.Instance.SpawnPoints.GetChild(i);

            Cars[i].StopCar(true);
            Cars[i].Reset();
            Cars[i].transform.position = startPoint.position;
            Cars[i].transform.rotation = startPoint.rotation;
            Cars[i].carRigidBody.velocity = Vector3.zero;
        }
    }

    public void InitSingleplayer()
    {
        int botIndex = 0;
        // The player plus bots, capped by spawn points. Example: 3 bots and 6 points spawn 4 cars
        // with the player at index 3; 8 bots and 4 points spawn only the first 3 bots.
        int numCarsToSpawn = Mathf.Min(Settings.GetBotCount() + 1, SceneReferences.Instance.SpawnPoints.childCount);
        for (int i = 0; i < numCarsToSpawn; i++)
        {
            Transform startPoint = SceneReferences.Instance.SpawnPoints.GetChild(i);
            ArcadeCarController car = null;
            //player
            if (PlayerCar == null && i >= numCarsToSpawn - 1)
            {
                int playerCarSkinId = CarManager.Instance.FindCar(Settings.CarName).GetSelectedSkinIndex();
                car = SpawnCar(Settings.CarName, playerCarSkinId, startPoint.position, startPoint.rotation, ArcadeCarController.CarType.PLAYER, 0);
                car.name = "PlayerCar";
                PlayerCar = car;
                CameraController.Instance.SetTarget(PlayerCar, true);
            }
            //bots
            else
            {
                // Bots store a skin name, which is turned back into the car's skin index.
                int skinId = CarManager.Instance.FindCar(Settings.BotCars[botIndex].car).GetSkinId(Settings.BotCars[botIndex].skin);
                car = SpawnCar(Settings.BotCars[botIndex].car, skinId, startPoint.position, startPoint.rotation, ArcadeCarController.CarType.BOT, Settings.BotCars[botIndex].difficulty);
                car.name = "Bot #" + (botIndex + 1);
                car.tag = "BotCar";
                // Switches the car to AI input at the bot's difficulty.
                car.GetComponent<CarInputController>().controlType = ControlType.AI;
                car.GetComponent<CarInputController>().SetBotDifficulty(Settings.BotCars[botIndex].difficulty);

                // Bots show no name tag.
                car.GetComponent<MultiplayerCar>().PlayerName.gameObject.SetActive(false);

                botIndex++;
            }
        }
    }

    public void InitMultiplayer()
    {
        if (PlayerCar == null)
        {
            int playerCarSkinId = CarManager.Instance.GetSelectedCar().GetSelectedSkinIndex();

            // All clients sort players by ID, so each picks the same distinct slot.
            Transform startPoint = GetMultiplayerStartPosition(PhotonNetwork.player);

            PlayerCar = SpawnCar(Settings.CarName, playerCarSkinId, startPoint.position, startPoint.rotation, ArcadeCarController.CarType.PLAYER, 0);
            PlayerCar.name = "PlayerCar";
            CameraController.Instance.SetTarget(PlayerCar, true);
        }
    }

    private Transform GetMultiplayerStartPosition(PhotonPlayer player)
    {
        List<PhotonPlayer> list = GetOrderedPlayerList();
        int playerIndex = list.IndexOf(player);
        // A player not found (-1) gets slot 0, and players beyond the spawn point count share the
        // last slot.
        playerIndex = Mathf.Clamp(playerIndex, 0, SceneReferences.Instance.SpawnPoints.childCount - 1);
        return SceneReferences.Instance.SpawnPoints.GetChild(playerIndex);
    }

    public void ActivateCars(bool active)
    {
        foreach (ArcadeCarController car in Cars)
        {
            car.gameObject.SetActive(active);
        }
    }

    /// <summary>
    /// One reused list: every call clears and refills it, so callers should not keep the returned
    /// reference.
    /// </summary>
    private static List<PhotonPlayer> playerList = new List<PhotonPlayer>(16);
    public static List<PhotonPlayer> GetOrderedPlayerList()
    {
        playerList.Clear();
        playerList.AddRange(PhotonNetwork.playerList);
        playerList.Sort((x, y) => { return x.ID.CompareTo(y.ID); });
        return playerList;
    }

    /// <summary>
    /// Orders by descending race progress, so the car furthest ahead comes first.
    /// </summary>
    private int SortCars(ArcadeCarController a, ArcadeCarController b)
    {
        if (a.GetRaceProgress() > b.GetRaceProgress())
        {
            return -1;
        }
        if (b.GetRaceProgress() > a.GetRaceProgress())
        {
            return 1;
        }

        return 0;
    }

    private void FixedUpdate()
    {
        if (Race.Instance.RaceState == Race.State.STARTED)
        {
            gameTimer += Time.fixedDeltaTime;

            // Sorted every physics step with the cars' default ordering, and GetPosition reads
            // positions from this order.
            Cars.Sort();
        }
    }

    /// <summary>
    /// Returns the car's one-based rank in roster order; in multiplayer, cars whose owner is not
    /// among the race's players are skipped. A car that is not found gets 1.
    /// </summary>
    public int GetPosition(ArcadeCarController car)
    {
        int numCars = Cars.Count;
        int playerPosition = 1;
        for (int j = 0; j < numCars; j++)
        {
            if (Settings.IsMultiplayer && !Race.Instance.Players.Contains(Cars[j].GetPhotonView().owner))
                continue;

            if (Cars[j] == car)
            {
                return playerPosition;
            }

            playerPosition++;
        }

        return 1;
    }

    /// <summary>
    /// A coroutine, so it must be started with StartCoroutine; it wakes the car after wait seconds.
    /// </summary>
    public IEnumerator WakeUpCar(ArcadeCarController car, float wait)
    {
        yield return new WaitForSeconds(wait);

        car.WakeUp();
    }
}
