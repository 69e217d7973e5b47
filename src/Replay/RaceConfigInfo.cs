/*
 * Snapshot of a race's setup built from the GameSetupInfo singleton: level, game and event type,
 * lap count, and each player's name, input type, vehicle and paintjob ids. PlayerInfo can also
 * write its values back into a PlayerSetupInfo.
 */
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using Shared.Inputs;

namespace Replay
{
    [System.Serializable]
    public class RaceConfigInfo
    {
        [System.Serializable]
        public class PlayerInfo
        {
            public int index;
            public string name;
            public InputType inputType;

            public string vehicle;
            public string paintjob;

            public void Fill(PlayerSetupInfo playerInfo)
            {
                index = playerInfo.index;
                name = playerInfo.name;
                inputType = playerInfo.inputType;
                vehicle = playerInfo.vehicleInfo.vehicleId;
                paintjob = playerInfo.vehicleInfo.paintjobId;
            }

            /// <summary>
            /// Does not restore index. It replaces vehicleInfo with a fresh VehicleSetupInfo, so
            /// vehicle fields other than the two ids take that type's defaults.
            /// </summary>
            public void ConfigPlayer(ref PlayerSetupInfo playerInfo)
            {
                playerInfo.name = name;
                playerInfo.inputType = inputType;
                playerInfo.vehicleInfo = new VehicleSetupInfo();
                playerInfo.vehicleInfo.vehicleId = vehicle;
                playerInfo.vehicleInfo.paintjobId = paintjob;
            }
        }

        public GameType gameType;
        public RaceType eventType;
        public string levelName = "";

        public int numLaps = 3;

        /// <summary>
        /// Throws a NullReferenceException while players is null, which it is until
        /// CreateFromGameSetupInfo fills it.
        /// </summary>
        public int NumPlayers { get { return players.Length; } }
        public PlayerInfo[] players;

        internal RaceConfigInfo()
        {
        }

        public static RaceConfigInfo CreateFromGameSetupInfo()
        {
            GameSetupInfo info = GameSetupInfo.Instance;
            RaceConfigInfo res = new RaceConfigInfo();

            string loadedSceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            // A null or empty levelName in the setup falls back to the name of the active scene.
            res.levelName = !string.IsNullOrEmpty(info.levelName) ? info.levelName : loadedSceneName;
            res.gameType = info.gameType;
            res.eventType = info.eventSetup.eventType;
            res.numLaps = info.GetNumLaps();

            res.players = new PlayerInfo[info.players.Length];

            // Players keep the order they have in the setup, one entry each.
            for (int i=0; i<res.players.Length; ++i)
            {
                res.players[i] = new PlayerInfo();
                res.players[i].Fill(info.players[i]);
            }

            return res;
        }
    }
}
