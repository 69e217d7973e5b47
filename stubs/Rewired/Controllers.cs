// Stand-in for the Rewired input plug-in's controller types (Rewired is not rebuilt; see README).
using System;

namespace Rewired
{
    public enum ControllerType
    {
        Keyboard = 0,
        Joystick = 2
    }

    // A device a player reads actions from: here the keyboard, or a joystick (none is ever connected).
    public class Controller
    {
        internal Controller(int id, ControllerType type)
        {
            this.id = id;
            this.type = type;
        }

        public int id { get; }
        public ControllerType type { get; }
    }

    public class Joystick : Controller
    {
        internal Joystick(int id) : base(id, ControllerType.Joystick)
        {
        }
    }

    public class ControllerStatusChangedEventArgs : EventArgs
    {
        internal ControllerStatusChangedEventArgs(int controllerId, ControllerType controllerType)
        {
            this.controllerId = controllerId;
            this.controllerType = controllerType;
        }

        public int controllerId { get; }
        public ControllerType controllerType { get; }
    }

    // One controller that is currently driving an action.
    public struct InputActionSourceData
    {
        internal InputActionSourceData(Controller controller)
        {
            this.controller = controller;
        }

        public Controller controller { get; }
        public ControllerType controllerType { get { return controller.type; } }
    }
}
