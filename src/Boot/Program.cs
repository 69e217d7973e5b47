using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Boot
{
    // The start: plays the Unity player's part. It registers the scene builders, opens the intro and runs frames
    // at a fixed step, reading an input script from standard input, one command a line:
    //   wait S       advance S seconds of game time
    //   key K        press the key named by Unity's KeyCode for one frame (K1+K2: keys pressed together)
    //   hold K S     hold the key (or keys) for S seconds
    //   show         print the active scene, the active screens and their visible texts
    //   quit         stop (so does the end of the input)
    public static class Program
    {
        public const float FrameTime = 1.0f / 60.0f;

        public static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--data")
                {
                    UnityPlayer.PersistentDataPath = Path.GetFullPath(args[i + 1]);
                }
            }

            Scenes.Register();
            UnityPlayer.LoadFirstScene(Scenes.Intro);
            Run(Console.In, Console.Out);
            return 0;
        }

        public static void Run(TextReader input, TextWriter output)
        {
            string line;
            while (!UnityPlayer.QuitRequested && (line = input.ReadLine()) != null)
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                {
                    continue;
                }

                switch (words[0])
                {
                    case "wait":
                        UnityPlayer.Run(float.Parse(words[1], CultureInfo.InvariantCulture), FrameTime);
                        break;

                    case "key":
                        SetKeys(words[1], true);
                        UnityPlayer.Frame(FrameTime);
                        SetKeys(words[1], false);
                        break;

                    case "hold":
                        SetKeys(words[1], true);
                        UnityPlayer.Run(float.Parse(words[2], CultureInfo.InvariantCulture), FrameTime);
                        SetKeys(words[1], false);
                        break;

                    case "show":
                        Show.Print(output);
                        break;

                    case "quit":
                        return;

                    default:
                        Console.Error.WriteLine("unknown command: " + line);
                        break;
                }
            }
        }

        // One key, or several pressed together joined by '+' (UpArrow+LeftControl); a name that is no key is told and skipped
        static void SetKeys(string names, bool down)
        {
            foreach (string name in names.Split('+'))
            {
                if (Enum.TryParse(name, true, out KeyCode key))
                {
                    UnityPlayer.SetKey(key, down);
                }
                else if (down)
                {
                    Console.Error.WriteLine("unknown key: " + name);
                }
            }
        }
    }
}
