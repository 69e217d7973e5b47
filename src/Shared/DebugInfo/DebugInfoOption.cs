using System;
using UnityEngine;

namespace Shared.DebugInfo
{
    // A debug action of DebugInfoManager: its key combination, its description and the callback the keys trigger.
    public class DebugInfoOption
    {
        public readonly KeyCode key;
        public readonly bool ctrl;
        public readonly bool shift;
        public readonly bool alt;
        public readonly string description;
        public readonly Action<DebugInfoOption> callback;

        public DebugInfoOption(KeyCode key, bool ctrl, bool shift, bool alt, string description, Action<DebugInfoOption> callback)
        {
            this.key = key;
            this.ctrl = ctrl;
            this.shift = shift;
            this.alt = alt;
            this.description = description;
            this.callback = callback;
        }
    }
}
