// Stand-in for the Rewired input plug-in's Player (Rewired is not rebuilt; see README).
using System;
using System.Collections.Generic;

namespace Rewired
{
    // A player reads its actions from the controllers it holds, through its enabled maps.
    // The keyboard is shared: every player holding a keyboard map reads it.
    public class Player
    {
        private readonly List<KeyMap> maps;

        // Every map defined for the player is loaded and enabled at start
        internal Player(List<KeyMap> maps)
        {
            this.maps = maps;
            controllers = new ControllerHelper(this);
            controllers.hasKeyboard = maps.Count > 0;
        }

        public bool isPlaying { get; set; }

        public ControllerHelper controllers { get; }

        public bool GetButton(string actionName)
        {
            if (controllers.hasKeyboard)
            {
                foreach (KeyMap map in maps)
                {
                    if (map.enabled && map.GetButton(actionName))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public float GetAxis(string actionName)
        {
            float value = 0.0f;
            if (controllers.hasKeyboard)
            {
                foreach (KeyMap map in maps)
                {
                    if (map.enabled)
                    {
                        value += map.GetAxis(actionName);
                    }
                }
            }
            return Math.Clamp(value, -1.0f, 1.0f);
        }

        // The controllers currently pressing the action
        public IList<InputActionSourceData> GetCurrentInputSources(string actionName)
        {
            List<InputActionSourceData> sources = new List<InputActionSourceData>();
            if (GetButton(actionName))
            {
                sources.Add(new InputActionSourceData(ReInput.controllers.Keyboard));
            }
            return sources;
        }

        public sealed class ControllerHelper
        {
            private readonly Player player;
            private readonly List<Joystick> joysticks = new List<Joystick>();

            internal ControllerHelper(Player player)
            {
                this.player = player;
                maps = new MapHelper(player);
            }

            internal bool hasKeyboard { get; set; }

            public bool hasMouse { get; set; }

            public bool excludeFromControllerAutoAssignment { get; set; }

            public MapHelper maps { get; }

            public int joystickCount
            {
                get { return joysticks.Count; }
            }

            public IList<Joystick> Joysticks
            {
                get { return joysticks.AsReadOnly(); }
            }

            public void AddController(Controller controller, bool removeFromOtherPlayers)
            {
                if (removeFromOtherPlayers)
                {
                    foreach (Player other in ReInput.players.AllPlayers)
                    {
                        if (other != player)
                        {
                            other.controllers.RemoveController(controller);
                        }
                    }
                }

                if (controller.type == ControllerType.Keyboard)
                {
                    hasKeyboard = true;
                }
                else if (controller is Joystick joystick && !joysticks.Contains(joystick))
                {
                    joysticks.Add(joystick);
                }
            }

            public void AddController<T>(int controllerId, bool removeFromOtherPlayers) where T : Controller
            {
                T controller = ReInput.controllers.Find<T>(controllerId);
                if (controller != null)
                {
                    AddController(controller, removeFromOtherPlayers);
                }
            }

            public void ClearAllControllers()
            {
                joysticks.Clear();
                hasKeyboard = false;
                hasMouse = false;
            }

            public bool ContainsController(ControllerType controllerType, int controllerId)
            {
                if (controllerType == ControllerType.Keyboard)
                {
                    return hasKeyboard && controllerId == ReInput.controllers.Keyboard.id;
                }
                return joysticks.Exists(j => j.id == controllerId);
            }

            public T GetController<T>(int controllerId) where T : Controller
            {
                if (hasKeyboard && ReInput.controllers.Keyboard is T keyboard && keyboard.id == controllerId)
                {
                    return keyboard;
                }
                return joysticks.Find(j => j.id == controllerId) as T;
            }

            private void RemoveController(Controller controller)
            {
                if (controller.type == ControllerType.Keyboard)
                {
                    hasKeyboard = false;
                }
                else
                {
                    joysticks.RemoveAll(j => j.id == controller.id);
                }
            }

            public sealed class MapHelper
            {
                private readonly Player player;

                internal MapHelper(Player player)
                {
                    this.player = player;
                }

                // Loads (again) the player's map of this category and layout; a keyboard map hands the player the keyboard
                public void LoadMap(ControllerType controllerType, int controllerId, string categoryName, string layoutName, bool startEnabled)
                {
                    if (controllerType != ControllerType.Keyboard)
                    {
                        return;
                    }

                    KeyMap map = player.maps.Find(m => m.category == categoryName && m.layout == layoutName);
                    if (map == null)
                    {
                        return;
                    }

                    map.enabled = startEnabled;
                    player.controllers.hasKeyboard = true;
                }

                public void SetMapsEnabled(bool state, ControllerType controllerType, string categoryName)
                {
                    SetMapsEnabled(state, controllerType, categoryName, null);
                }

                // A null layout name means every layout of the category
                public void SetMapsEnabled(bool state, ControllerType controllerType, string categoryName, string layoutName)
                {
                    if (controllerType != ControllerType.Keyboard)
                    {
                        return;
                    }

                    foreach (KeyMap map in player.maps)
                    {
                        if (map.category == categoryName && (layoutName == null || map.layout == layoutName))
                        {
                            map.enabled = state;
                        }
                    }
                }
            }
        }
    }
}
