// Stand-in for the Rewired input plug-in's ReInput (Rewired is not rebuilt; see README).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Rewired
{
    // Entry point of the input system: the system player, players 0..3 and the controllers.
    // The players' keyboard maps are read once from Rewired/KeyMap.txt in the data folder when ReInput is first used.
    // The keyboard is the only controller: no joystick is connected, so the joystick lists stay empty and
    // ControllerConnectedEvent never fires.
    public static class ReInput
    {
        private const int NumPlayers = 4;

        private static PlayerHelper playerHelper;
        private static ControllerHelper controllerHelper;

        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;

        public static PlayerHelper players
        {
            get
            {
                Load();
                return playerHelper;
            }
        }

        public static ControllerHelper controllers
        {
            get
            {
                Load();
                return controllerHelper;
            }
        }

        private static void Load()
        {
            if (playerHelper != null)
            {
                return;
            }

            controllerHelper = new ControllerHelper();
            string path = Path.Combine(UnityPlayer.DataPath ?? "", KeyMapFile.RelativePath);
            List<KeyMap>[] maps = KeyMapFile.Read(path, NumPlayers);

            Player systemPlayer = new Player(maps[0]);
            Player[] gamePlayers = new Player[NumPlayers];
            for (int i = 0; i < NumPlayers; ++i)
            {
                gamePlayers[i] = new Player(maps[i + 1]);
            }
            playerHelper = new PlayerHelper(systemPlayer, gamePlayers);
        }

        public sealed class PlayerHelper
        {
            private readonly Player systemPlayer;
            private readonly Player[] gamePlayers;

            internal PlayerHelper(Player systemPlayer, Player[] gamePlayers)
            {
                this.systemPlayer = systemPlayer;
                this.gamePlayers = gamePlayers;
            }

            internal IEnumerable<Player> AllPlayers
            {
                get
                {
                    yield return systemPlayer;
                    foreach (Player player in gamePlayers)
                    {
                        yield return player;
                    }
                }
            }

            public Player GetPlayer(int playerId)
            {
                return playerId >= 0 && playerId < gamePlayers.Length ? gamePlayers[playerId] : null;
            }

            public Player GetSystemPlayer()
            {
                return systemPlayer;
            }
        }

        public sealed class ControllerHelper
        {
            private readonly List<Joystick> joysticks = new List<Joystick>();

            internal ControllerHelper()
            {
                Keyboard = new Controller(0, ControllerType.Keyboard);
            }

            internal Controller Keyboard { get; }

            public IList<Joystick> Joysticks
            {
                get { return joysticks.AsReadOnly(); }
            }

            public Joystick GetJoystick(int joystickId)
            {
                return joysticks.Find(j => j.id == joystickId);
            }

            // The connected controller of type T with this id (the keyboard has id 0)
            internal T Find<T>(int controllerId) where T : Controller
            {
                if (Keyboard is T keyboard && Keyboard.id == controllerId)
                {
                    return keyboard;
                }
                return GetJoystick(controllerId) as T;
            }
        }
    }
}
