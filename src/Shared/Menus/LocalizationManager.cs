using System.Collections.Generic;
using UnityEngine;

namespace Shared.Menus
{
    // The game's texts by key, in the current language. The localization table is plain text:
    //   "# ..."        a comment line
    //   "[LANGUAGE]"   starts the texts of a language (the order of the sections is KnownLanguages)
    //   "KEY = text"   one text; "\n" in it is a line break, an empty text is allowed
    // A key the current language lacks falls back to ENGLISH, and a key no language has reads as itself.
    public class LocalizationManager
    {
        private const string FallbackLanguage = "ENGLISH";

        private static LocalizationManager instance;

        private readonly Dictionary<string, Dictionary<string, string>> textsByLanguage = new Dictionary<string, Dictionary<string, string>>();
        private readonly List<string> knownLanguages = new List<string>();
        private string language = FallbackLanguage;

        public static LocalizationManager Instance
        {
            get { return instance; }
        }

        public string[] KnownLanguages
        {
            get { return knownLanguages.ToArray(); }
        }

        public string Language
        {
            get { return language; }
            set { language = value; }
        }

        private LocalizationManager(string table)
        {
            Dictionary<string, string> texts = null;
            string[] lines = table.Split('\n');
            for (int n = 0; n < lines.Length; ++n)
            {
                string line = lines[n].Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!textsByLanguage.TryGetValue(name, out texts))
                    {
                        texts = new Dictionary<string, string>();
                        textsByLanguage.Add(name, texts);
                        knownLanguages.Add(name);
                    }
                    continue;
                }

                int separator = line.IndexOf('=');
                if (separator <= 0 || texts == null)
                {
                    throw new System.FormatException(string.Format("Localization table, line {0}: expected \"KEY = text\" inside a [LANGUAGE] section", n + 1));
                }
                string key = line.Substring(0, separator).Trim();
                texts[key] = line.Substring(separator + 1).Trim().Replace("\\n", "\n");
            }
        }

        // Reads the localization table; the language starts as English
        public static void Create(TextAsset localizationFile)
        {
            instance = new LocalizationManager(localizationFile.text);
        }

        public static string Get(string key)
        {
            return instance != null ? instance.Translate(key) : key;
        }

        private string Translate(string key)
        {
            Dictionary<string, string> texts;
            string text;
            if (textsByLanguage.TryGetValue(language, out texts) && texts.TryGetValue(key, out text))
            {
                return text;
            }
            if (textsByLanguage.TryGetValue(FallbackLanguage, out texts) && texts.TryGetValue(key, out text))
            {
                return text;
            }
            return key;
        }
    }
}
