using System;
using System.Collections.Generic;
using Rewired;
using Steamworks;
using UnityEngine;

namespace Shared
{
    // What happens around the game while it runs on Steam: the Steam overlay opening over it, and game
    // controllers going away (any of them, or one of the signed-in user's).
    public class SteamAppManager : MonoBehaviour
    {
        private static SteamAppManager instance;

        private Callback<GameOverlayActivated_t> overlayActivated;

        // Joysticks connected last frame, and those the user's player had
        private readonly List<int> joystickIds = new List<int>();
        private readonly List<int> userJoystickIds = new List<int>();

        public event Action<SteamAppManager> SteamOverlayActivatedEvent;
        public event Action<SteamAppManager> UserControllerDisconnectedEvent;
        public event Action<SteamAppManager, int> ControllerDisconnectedEvent;

        // Started with the Steam client and kept across scenes; null when Steam is not running
        public static SteamAppManager Instance
        {
            get
            {
                if (instance == null && SteamManager.Initialized)
                {
                    GameObject go = new GameObject("SteamAppManager");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<SteamAppManager>();
                    instance.overlayActivated = Callback<GameOverlayActivated_t>.Create(instance.OnGameOverlayActivated);
                }
                return instance;
            }
        }

        private void OnDestroy()
        {
            if (overlayActivated != null)
            {
                overlayActivated.Dispose();
            }

            if (instance == this)
            {
                instance = null;
            }
        }

        private void OnGameOverlayActivated(GameOverlayActivated_t param)
        {
            if (param.m_bActive != 0)
            {
                SteamOverlayActivatedEvent?.Invoke(this);
            }
        }

        // Rewired tells connections only: a joystick gone from its list since the last frame was disconnected
        private void Update()
        {
            foreach (int id in joystickIds)
            {
                if (ReInput.controllers.GetJoystick(id) == null)
                {
                    ControllerDisconnectedEvent?.Invoke(this, id);
                    if (userJoystickIds.Contains(id))
                    {
                        UserControllerDisconnectedEvent?.Invoke(this);
                    }
                }
            }

            joystickIds.Clear();
            userJoystickIds.Clear();
            BaseGameSetupInfo setupInfo = BaseGameSetupInfo.BaseInst;
            Player userPlayer = setupInfo != null && setupInfo.userInfo != null ? setupInfo.userInfo.RewiredPlayer : null;
            foreach (Joystick joystick in ReInput.controllers.Joysticks)
            {
                joystickIds.Add(joystick.id);
                if (userPlayer != null && userPlayer.controllers.ContainsController(ControllerType.Joystick, joystick.id))
                {
                    userJoystickIds.Add(joystick.id);
                }
            }
        }
    }
}
