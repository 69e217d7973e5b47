using System;
using System.Collections.Generic;
using UnityEngine;

namespace Shared.DebugInfo
{
    // Runs debug options from keyboard shortcuts. F1 shows the list of options through DrawHelper.
    public class DebugInfoManager : MonoBehaviour
    {
        public Transform playerVehicle;

        readonly List<DebugInfoOption> options = new List<DebugInfoOption>();
        bool showOptions;

        protected virtual void Start()
        {
            RegisterDebugInfoOption(KeyCode.F1, false, false, false, "Show Debug Options", OnShowOptions);

            DrawHelper drawHelper = FindObjectOfType<DrawHelper>();
            if (drawHelper != null)
            {
                drawHelper.DebugRenderEvent += DebugRender;
            }
        }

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

        void OnShowOptions(DebugInfoOption option)
        {
            showOptions = !showOptions;
        }

        void DebugRender()
        {
            if (!showOptions)
            {
                return;
            }

            foreach (DebugInfoOption option in options)
            {
                DrawHelper.DrawTextLine(option.KeysName + ": " + option.description);
            }
        }
    }
}
