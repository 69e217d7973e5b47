// Stand-in for Steamworks.NET's SteamUserStats (the Steam client is not shipped; see README).
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Steamworks
{
    // The user's stats and achievements, kept in steam_stats.txt under Application.persistentDataPath: read on
    // first use, written by StoreStats. Lines: "int <name> <value>", "float <name> <value>", "achievement <name>".
    // There is no app schema: every stat exists and starts at 0.
    public static class SteamUserStats
    {
        private const string FileName = "steam_stats.txt";

        private static Dictionary<string, int> intStats;
        private static Dictionary<string, float> floatStats;
        private static HashSet<string> achievements;

        private static string FilePath
        {
            get { return Path.Combine(UnityEngine.Application.persistentDataPath, FileName); }
        }

        private static void Load()
        {
            if (intStats != null)
            {
                return;
            }

            intStats = new Dictionary<string, int>();
            floatStats = new Dictionary<string, float>();
            achievements = new HashSet<string>();
            if (!File.Exists(FilePath))
            {
                return;
            }

            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] parts = line.Split(' ');
                if (parts.Length == 3 && parts[0] == "int")
                {
                    intStats[parts[1]] = int.Parse(parts[2], CultureInfo.InvariantCulture);
                }
                else if (parts.Length == 3 && parts[0] == "float")
                {
                    floatStats[parts[1]] = float.Parse(parts[2], CultureInfo.InvariantCulture);
                }
                else if (parts.Length == 2 && parts[0] == "achievement")
                {
                    achievements.Add(parts[1]);
                }
            }
        }

        public static bool GetStat(string pchName, out int pData)
        {
            Load();
            intStats.TryGetValue(pchName, out pData);
            return true;
        }

        public static bool GetStat(string pchName, out float pData)
        {
            Load();
            floatStats.TryGetValue(pchName, out pData);
            return true;
        }

        public static bool SetStat(string pchName, int nData)
        {
            Load();
            intStats[pchName] = nData;
            return true;
        }

        public static bool SetStat(string pchName, float fData)
        {
            Load();
            floatStats[pchName] = fData;
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            Load();
            pbAchieved = achievements.Contains(pchName);
            return true;
        }

        public static bool SetAchievement(string pchName)
        {
            Load();
            achievements.Add(pchName);
            return true;
        }

        public static bool StoreStats()
        {
            Load();
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, int> stat in intStats)
            {
                lines.Add("int " + stat.Key + " " + stat.Value.ToString(CultureInfo.InvariantCulture));
            }
            foreach (KeyValuePair<string, float> stat in floatStats)
            {
                lines.Add("float " + stat.Key + " " + stat.Value.ToString("R", CultureInfo.InvariantCulture));
            }
            foreach (string achievement in achievements)
            {
                lines.Add("achievement " + achievement);
            }
            File.WriteAllLines(FilePath, lines);
            return true;
        }
    }
}
