using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Boot
{
    // The start: plays the Unity player's part. It registers the scene builders, opens the intro and runs frames
    // at a fixed step, reading an input script from standard input, one command a line:
    //   wait S       advance S seconds of game time
    //   key K        press the key named by Unity's KeyCode for one frame
    //   hold K S     hold the key for S seconds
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
                        KeyCode key = ParseKey(words[1]);
                        UnityPlayer.SetKey(key, true);
                        UnityPlayer.Frame(FrameTime);
                        UnityPlayer.SetKey(key, false);
                        break;

                    case "hold":
                        KeyCode held = ParseKey(words[1]);
                        UnityPlayer.SetKey(held, true);
                        UnityPlayer.Run(float.Parse(words[2], CultureInfo.InvariantCulture), FrameTime);
                        UnityPlayer.SetKey(held, false);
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

        static KeyCode ParseKey(string name)
        {
            return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        }
    }
}
