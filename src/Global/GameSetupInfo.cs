using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Shared;
using Shared.Inputs;
using Shared.MultiThread;
using Shared.Networking;
using STC2;

// What the next race is (mode, event, track, players) and how it went; lives for the whole game.
// The menus fill it (CreatePlayersForEvent, the human players, ConfigureAIPlayers), LoadNextLevel
// goes to the race through the loading scene and the race writes the results back.
public class GameSetupInfo : BaseGameSetupInfo
{
    private const int MaxPlayers = 8;

    // Skill of the AI opponents per difficulty (the best one; the others are up to AISkillSpread worse)
    private static readonly float[] AISkillPerDifficulty = { 0.4f, 0.65f, 0.9f };
    private const float AISkillSpread = 0.25f;

    public GameType gameType = GameType.SingleRace;
    public EventSetupInfo eventSetup = new EventSetupInfo();
    public string levelName = "";
    public string levelToLoad = "";
    public PlayerSetupInfo[] players = new PlayerSetupInfo[0];
    public RaceResults results = new RaceResults();

    // Skill of the best career AI in the next event (set by ConfigureAIPlayers)
    public float careerAISkill = 0.5f;

    public bool enableVibration = true;

    private AsyncOperation loadingSceneLoad;

    // Navigation requests read by the menus, the loading screen and the race
    public bool wantsToGoBackToMenus;
    public bool wantsToGoToControllerDisconnectedScreen;
    public bool goToInitialScreen;
    public bool goToUserSignedOutScreen;

    private bool initialized;
    private bool commandLineConsumed;

    public static GameSetupInfo Instance
    {
        get { return BaseInst as GameSetupInfo; }
    }

    public bool Initialized
    {
        get { return initialized; }
    }

    public UserInfo UserInfo
    {
        get { return (UserInfo)userInfo; }
    }

    // Input of the signed-in user (kept in the user info)
    public InputType DefaultInputType
    {
        get { return userInfo.InputType; }
        set { userInfo.InputType = value; }
    }

    public int NumPlayers { get; set; }

    public int NumLocalPlayers { get; set; }

    private GameSetupInfo()
    {
        userInfo = new UserInfo();
    }

    public static GameSetupInfo Create()
    {
        GameSetupInfo instance = Instance;
        if (instance == null)
        {
            instance = new GameSetupInfo();
        }
        return instance;
    }

    // A single race with the default event and the user as the only player
    public void GenerateDefaultInfo()
    {
        gameType = GameType.SingleRace;
        eventSetup = new EventSetupInfo();
        eventSetup.eventType = RaceType.NormalRace;
        results = new RaceResults();

        int trackIndex = 0;
        LevelManager levelMgr = LevelManager.Instance;
        TrackInfo track = levelMgr != null ? levelMgr.GetTrackFromRaceTypeAndIndex(eventSetup.eventType, ref trackIndex) : null;
        levelName = track != null ? track.sceneName : "";
        levelToLoad = levelName;

        players = new PlayerSetupInfo[] { CreateUserPlayer() };
        NumPlayers = players.Length;
        NumLocalPlayers = 1;

        initialized = true;
    }

    // Fills players for the event: player 0 is the user, the other slots are AI until a human
    // takes them; ConfigureAIPlayers then completes the AI slots.
    public void CreatePlayersForEvent()
    {
        players = new PlayerSetupInfo[MaxPlayers];
        players[0] = CreateUserPlayer();
        for (int i = 1; i < MaxPlayers; i++)
        {
            players[i] = new PlayerSetupInfo();
            players[i].index = i;
            players[i].GenerateDefaultInfo();
            players[i].name = string.Format("AI Player {0}", i);
        }

        NumPlayers = players.Length;
        NumLocalPlayers = 1;
    }

    // Gives the AI slots their names, cars and skills: the cup's contestants in the career, the
    // AI profiles (or random cars) otherwise. Offline time trials and destruction challenges are
    // raced by the humans alone.
    public void ConfigureAIPlayers()
    {
        if (gameType == GameType.Career)
        {
            careerAISkill = ComputeCareerAISkill();
        }

        RaceType eventType = eventSetup.eventType;
        if (gameType != GameType.Online && (eventType == RaceType.TimeTrial || eventType == RaceType.Destruction))
        {
            players = Array.FindAll(players, p => !IsAISlot(p));
        }

        var aiSlots = new List<PlayerSetupInfo>();
        for (int i = 0; i < players.Length; i++)
        {
            players[i].index = i;
            if (IsAISlot(players[i]))
            {
                aiSlots.Add(players[i]);
            }
        }

        if (gameType == GameType.Career)
        {
            ConfigureCareerAIPlayers(aiSlots);
        }
        else
        {
            ConfigureAIPlayersForDifficulty(aiSlots);
        }

        NumPlayers = players.Length;
        NumLocalPlayers = 0;
        foreach (PlayerSetupInfo player in players)
        {
            if (GamepadInputs.IsLocalPlayer(player.inputType))
            {
                NumLocalPlayers++;
            }
        }
    }

    // Index of the first player driven on this machine (0 when there is none)
    public int FindFirstLocalPlayerIndex()
    {
        for (int i = 0; i < players.Length; i++)
        {
            if (GamepadInputs.IsLocalPlayer(players[i].inputType))
            {
                return i;
            }
        }
        return 0;
    }

    // Laps of the next race: the chosen number, else the track's default, else 3
    public int GetNumLaps()
    {
        if (eventSetup.numLaps != NumLapsType.Default)
        {
            return (int)eventSetup.numLaps;
        }

        LevelManager levelMgr = LevelManager.Instance;
        TrackInfo track = levelMgr != null ? levelMgr.GetTrackInfo(levelName) : null;
        return track != null ? track.numLapsByDefault : 3;
    }

    // Goes to the race in levelName through the loading scene
    public void LoadNextLevel()
    {
        LoadThroughLoadingScene(levelName);
    }

    // Goes back to the menus through the loading scene; a race left from its pause screen has stopped the game's
    // time, which the menus run in
    public void LoadMenus()
    {
        Time.timeScale = 1.0f;
        LoadThroughLoadingScene(GameConstants.MenusScene);
    }

    // A request while the loading scene is on its way is the same request again (screens ask every frame)
    private void LoadThroughLoadingScene(string level)
    {
        if (loadingSceneLoad != null && !loadingSceneLoad.isDone)
        {
            return;
        }
        levelToLoad = level;
        loadingSceneLoad = SceneManager.LoadSceneAsync(GameConstants.LoadingScene, LoadSceneMode.Single);
    }

    // A game started by accepting a Steam invite gets the lobby on its command line ("+connect_lobby <id>"):
    // the invite goes to the network manager once, as if it had come while playing.
    public void ConsumeCommandLineArguments()
    {
        if (commandLineConsumed)
        {
            return;
        }
        commandLineConsumed = true;

        string[] args = Environment.GetCommandLineArgs();
        for (int i = 1; i + 1 < args.Length; i++)
        {
            ulong lobbyId;
            if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out lobbyId) && NetworkManager.Instance != null)
            {
                NetworkManager.Instance.ReceiveInvite(lobbyId);
            }
        }
    }

    private PlayerSetupInfo CreateUserPlayer()
    {
        var player = new PlayerSetupInfo();
        player.index = 0;
        player.GenerateDefaultInfo();
        player.name = userInfo.PlayerName;
        player.inputType = DefaultInputType;
        player.rewiredPlayer = userInfo.RewiredPlayer;
        player.skill = 1.0f;
        return player;
    }

    private static bool IsAISlot(PlayerSetupInfo player)
    {
        return player.inputType == InputType.AI;
    }

    // Cup's base skill + the event's offset + the user's career offset (which follows the cup results)
    private float ComputeCareerAISkill()
    {
        CareerDefinition careerDef = CareerDefinition.Instance;
        CupUserProgress cup = UserInfo.careerInfo.currentCup;
        if (careerDef == null || cup.cupIndex < 0)
        {
            return careerAISkill;
        }

        CupDefinition cupDef = careerDef.cups[cup.cupIndex];
        int eventIndex = Mathf.Clamp(cup.currentEvent, 0, careerDef.aiSkillOffsetPerCupEvent.Length - 1);
        float skill = cupDef.cupBaseAISkill + careerDef.aiSkillOffsetPerCupEvent[eventIndex] + UserInfo.careerInfo.AISkillOffset;
        return Mathf.Clamp01(skill);
    }

    // AI slot i races as the cup's contestant i, with the cup's upgrade budget
    private void ConfigureCareerAIPlayers(List<PlayerSetupInfo> aiSlots)
    {
        CupUserProgress cup = UserInfo.careerInfo.currentCup;
        CareerDefinition careerDef = CareerDefinition.Instance;
        VehicleManager vehicleMgr = VehicleManager.Instance;

        foreach (PlayerSetupInfo player in aiSlots)
        {
            int i = player.index;
            float t = (i - 1) / (float)(MaxPlayers - 1);
            player.skill = Mathf.Clamp01(careerAISkill - AISkillSpread * t);

            if (cup.cupIndex < 0 || i >= cup.players.Length)
            {
                continue;
            }

            CupUserProgress.PlayerInfo contestant = cup.players[i];
            player.name = contestant.name;

            VehicleInfo vehicle = vehicleMgr.GetVehicleInfo(contestant.vehicleId);
            if (vehicle == null)
            {
                continue;
            }

            player.vehicleInfo = new VehicleSetupInfo();
            player.vehicleInfo.vehicleId = vehicle.id;
            player.vehicleInfo.paintjobId = contestant.paintjobId;
            player.vehicleInfo.upgradesInfo = new VehicleUpgradesInfo();
            if (careerDef != null)
            {
                int upgradesMoney = careerDef.cups[cup.cupIndex].aiUpgradesMoney;
                player.vehicleInfo.upgradesInfo.AutoFillUpgradesWithMoney(vehicle, upgradesMoney);
            }
        }
    }

    // AI profiles (or "AI Player i" in a random car of the event's classes), skill from the difficulty
    private void ConfigureAIPlayersForDifficulty(List<PlayerSetupInfo> aiSlots)
    {
        if (aiSlots.Count == 0)
        {
            return;
        }

        VehicleClass validCars = eventSetup.validCars;
        var profiles = new List<AIPlayersDefinition.AIPlayerForRace>();
        AIPlayersDefinition aiPlayersDef = AIPlayersDefinition.Instance;
        if (aiPlayersDef != null)
        {
            profiles = aiPlayersDef.GetRandomPlayersForRace(aiSlots.Count, validCars);
        }

        List<VehicleInfo> vehicles = VehicleManager.Instance.GetAllVehiclesOfClassMask(validCars);
        var random = new MultithreadRandom();
        float bestSkill = AISkillPerDifficulty[(int)eventSetup.difficulty];

        for (int k = 0; k < aiSlots.Count; k++)
        {
            PlayerSetupInfo player = aiSlots[k];
            float t = aiSlots.Count > 1 ? k / (float)(aiSlots.Count - 1) : 0.0f;
            player.skill = Mathf.Clamp01(bestSkill - AISkillSpread * t);
            player.vehicleInfo = new VehicleSetupInfo();

            if (k < profiles.Count)
            {
                player.name = profiles[k].name;
                player.vehicleInfo.vehicleId = profiles[k].vehicle.id;
                player.vehicleInfo.paintjobId = profiles[k].paintjob.name;
            }
            else if (vehicles.Count > 0)
            {
                player.name = string.Format("AI Player {0}", player.index);
                VehicleInfo vehicle = vehicles[random.Range(vehicles.Count)];
                player.vehicleInfo.vehicleId = vehicle.id;
                if (vehicle.paintjobs.Length > 0)
                {
                    player.vehicleInfo.paintjobId = vehicle.paintjobs[random.Range(vehicle.paintjobs.Length)].name;
                }
            }
        }
    }
}
