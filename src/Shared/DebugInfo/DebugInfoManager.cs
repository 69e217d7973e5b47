using System;
using System.Collections.Generic;
using UnityEngine;

namespace Shared.DebugInfo
{
    // Runs debug options from keyboard shortcuts; subclasses register them in Start.
    public abstract class DebugInfoManager : MonoBehaviour
    {
        public Transform playerVehicle;

        readonly List<DebugInfoOption> options = new List<DebugInfoOption>();

        protected abstract void Start();

        protected void RegisterDebugInfoOption(KeyCode key, bool ctrl, bool shift, bool alt, string desc, Action<DebugInfoOption> callback)
        {
            options.Add(new DebugInfoOption(key, ctrl, shift, alt, desc, callback));
        }

        void Update()
        {
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

            foreach (DebugInfoOption option in options)
            {
                if (Input.GetKeyDown(option.key) && option.ctrl == ctrl && option.shift == shift && option.alt == alt)
                {
                    option.callback(option);
                }
            }
        }
    }
}
