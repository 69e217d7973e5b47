// Stand-in for the Rewired input plug-in's keyboard maps, read from a plain-text key map (Rewired is not rebuilt; see README).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Rewired
{
    // One keyboard map of a player: the keys bound to each action, in a map category and layout.
    internal class KeyMap
    {
        // A key held adds its direction (+1 or -1) to the action's axis; any held key presses the action as a button.
        internal struct Binding
        {
            public KeyCode key;
            public float direction;
        }

        public readonly string category;
        public readonly string layout;
        public bool enabled = true;
        private readonly Dictionary<string, List<Binding>> actions = new Dictionary<string, List<Binding>>();

        public KeyMap(string category, string layout)
        {
            this.category = category;
            this.layout = layout;
        }

        public void Bind(string action, KeyCode key, float direction)
        {
            List<Binding> bindings;
            if (!actions.TryGetValue(action, out bindings))
            {
                bindings = new List<Binding>();
                actions.Add(action, bindings);
            }
            bindings.Add(new Binding { key = key, direction = direction });
        }

        public bool GetButton(string action)
        {
            List<Binding> bindings;
            if (actions.TryGetValue(action, out bindings))
            {
                foreach (Binding binding in bindings)
                {
                    if (Input.GetKey(binding.key))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public float GetAxis(string action)
        {
            float value = 0.0f;
            List<Binding> bindings;
            if (actions.TryGetValue(action, out bindings))
            {
                foreach (Binding binding in bindings)
                {
                    if (Input.GetKey(binding.key))
                    {
                        value += binding.direction;
                    }
                }
            }
            return value;
        }
    }

    // Reads the key map file: one binding a line, "player | category | layout | action | keys".
    // player is "System" or a player id; keys are Unity KeyCode names separated by spaces, and a
    // "+" or "-" before a key gives its direction on the action's axis (default "+").
    internal static class KeyMapFile
    {
        public const string RelativePath = "Rewired/KeyMap.txt";

        // Maps by player: index 0 is the system player, index i + 1 is player i
        public static List<KeyMap>[] Read(string path, int numPlayers)
        {
            List<KeyMap>[] maps = new List<KeyMap>[numPlayers + 1];
            for (int i = 0; i < maps.Length; ++i)
            {
                maps[i] = new List<KeyMap>();
            }

            string[] lines = File.ReadAllLines(path);
            for (int n = 0; n < lines.Length; ++n)
            {
                string line = lines[n].Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                string[] fields = line.Split('|');
                if (fields.Length != 5)
                {
                    throw new FormatException(string.Format("{0}:{1}: expected 5 fields separated by '|'", path, n + 1));
                }

                string playerName = fields[0].Trim();
                int slot;
                if (playerName == "System")
                {
                    slot = 0;
                }
                else if (int.TryParse(playerName, out slot) && slot >= 0 && slot < numPlayers)
                {
                    slot += 1;
                }
                else
                {
                    throw new FormatException(string.Format("{0}:{1}: unknown player '{2}'", path, n + 1, playerName));
                }

                KeyMap map = FindOrAdd(maps[slot], fields[1].Trim(), fields[2].Trim());
                string action = fields[3].Trim();
                foreach (string keyName in fields[4].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    float direction = keyName[0] == '-' ? -1.0f : 1.0f;
                    string name = keyName[0] == '-' || keyName[0] == '+' ? keyName.Substring(1) : keyName;
                    KeyCode key;
                    if (!Enum.TryParse(name, false, out key))
                    {
                        throw new FormatException(string.Format("{0}:{1}: unknown key '{2}'", path, n + 1, name));
                    }
                    map.Bind(action, key, direction);
                }
            }
            return maps;
        }

        private static KeyMap FindOrAdd(List<KeyMap> maps, string category, string layout)
        {
            foreach (KeyMap map in maps)
            {
                if (map.category == category && map.layout == layout)
                {
                    return map;
                }
            }
            KeyMap newMap = new KeyMap(category, layout);
            maps.Add(newMap);
            return newMap;
        }
    }
}
