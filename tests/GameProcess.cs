using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text.RegularExpressions;

namespace STC2.Tests
{
    // Runs the game from its start (the README's run command) on an input script, in a save folder of its own.
    public static class GameProcess
    {
        // Through the intro to the title screen, "Join Game" (Return), then past the first run's help offer (B)
        public const string SignIn = "wait 10\nkey Return\nwait 3\nkey Escape\nwait 1.5\n";

        // Sign in, single race: the event type n places below the normal race (above when negative), one lap (Y) on the
        // first track, lock in the car, past the loading screen (Start) and the briefing (A): the countdown's start
        public static string Race(int steps)
        {
            string move = string.Concat(Enumerable.Repeat(steps > 0 ? "key DownArrow\nwait 0.3\n" : "key UpArrow\nwait 0.3\n", Math.Abs(steps)));
            return SignIn + "key DownArrow\nwait 0.3\nkey Space\nwait 1.5\n" + move +
                   "key Space\nwait 1.5\nkey Backspace\nwait 0.5\nkey Space\nwait 1.5\nkey Space\nwait 2\nkey Return\nwait 1\nkey Space\n";
        }

        public static string NewDataFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "stc2-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Play(string script, string dataFolder = null, IDictionary<string, string> env = null)
        {
            using (Process game = Process.Start(StartInfo(dataFolder, env)))
            {
                game.StandardInput.Write(script);
                game.StandardInput.Close();
                return Finish(game);
            }
        }

        // Plays the script, then drives the player's car around the track's centre line until it has done the
        // laps, steering from the car's position and heading that each show prints (respawning when stuck, firing
        // the power-up it holds if asked), then plays the rest; returns all the game printed
        public static string PlayAndDriveLaps(string script, Vector2[] centreLine, int laps, string rest, string dataFolder = null, bool fire = false)
        {
            using (Process game = Process.Start(StartInfo(dataFolder, null)))
            {
                var driving = new System.Text.StringBuilder();
                game.StandardInput.Write(script);
                int stuckSteps = 0;
                for (int step = 0; step < 2000; step++)
                {
                    game.StandardInput.WriteLine("show");
                    Match car;
                    do
                    {
                        string line = game.StandardOutput.ReadLine() ?? throw new Exception("the game ended while driving");
                        driving.AppendLine(line);
                        car = PlayerCar(line);
                    }
                    while (!car.Success);
                    if (int.Parse(car.Groups[2].Value) >= laps || car.Value.Contains(", eliminated"))
                    {
                        break;
                    }

                    game.StandardInput.WriteLine(Steer(car, centreLine, fire, ref stuckSteps));
                }
                game.StandardInput.Write(rest);
                game.StandardInput.Close();
                return driving + Finish(game);
            }
        }

        // The player's car line of a show: its place, lap, speed, gear, position and heading, then the rest
        public static Match PlayerCar(string show)
        {
            return Regex.Match(show, @"car 0 .*: place (\d), lap (-?\d+), (\d+) km/h, gear (-?\d+), at \((-?[\d.]+), (-?[\d.]+)\) heading (\d+)(.*)");
        }

        // The keys that steer the car of that line towards the centre line ahead, throttle under 80 km/h (respawning when
        // stuck against a wall or under another car, as a player would)
        public static string Steer(Match car, Vector2[] centreLine, bool fire, ref int stuckSteps)
        {
            stuckSteps = int.Parse(car.Groups[3].Value) < 5 ? stuckSteps + 1 : 0;
            if (stuckSteps > 20)
            {
                stuckSteps = 0;
                return "hold Backspace 0.6";
            }

            Vector2 position = new Vector2(float.Parse(car.Groups[5].Value, CultureInfo.InvariantCulture), float.Parse(car.Groups[6].Value, CultureInfo.InvariantCulture));
            Vector2 target = PointAhead(centreLine, position, 14.0f) - position;
            double error = (Math.Atan2(target.X, target.Y) * 180.0 / Math.PI - int.Parse(car.Groups[7].Value) + 540.0) % 360.0 - 180.0;
            string keys = (int.Parse(car.Groups[3].Value) < 80 ? "+UpArrow" : "") + (error > 4.0 ? "+RightArrow" : error < -4.0 ? "+LeftArrow" : "") +
                          (fire && car.Value.Contains(", holds ") ? "+Space" : "");
            return keys.Length > 0 ? "hold " + keys.Substring(1) + " 0.1" : "wait 0.1";
        }

        // A track's centre line, from the game's data (src/Data/Tracks/tracks.txt)
        public static Vector2[] CentreLine(string sceneName)
        {
            string track = Array.Find(File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Data", "Tracks", "tracks.txt")), line => line.StartsWith(sceneName + ";"));
            return Array.ConvertAll(track.Split(';')[6].Split(' '),
                point => new Vector2(float.Parse(point.Split(',')[0], CultureInfo.InvariantCulture), float.Parse(point.Split(',')[1], CultureInfo.InvariantCulture)));
        }

        // The point of the closed line the given distance ahead of the point of it nearest to position
        static Vector2 PointAhead(Vector2[] line, Vector2 position, float distance)
        {
            int nearest = 0;
            float nearestT = 0.0f, nearestDist = float.MaxValue;
            for (int i = 0; i < line.Length; i++)
            {
                Vector2 a = line[i], b = line[(i + 1) % line.Length];
                float t = Math.Clamp(Vector2.Dot(position - a, b - a) / (b - a).LengthSquared(), 0.0f, 1.0f);
                float dist = Vector2.Distance(a + t * (b - a), position);
                if (dist < nearestDist)
                {
                    nearest = i;
                    nearestT = t;
                    nearestDist = dist;
                }
            }

            float along = nearestT * Vector2.Distance(line[nearest], line[(nearest + 1) % line.Length]) + distance;
            for (int i = nearest; ; i = (i + 1) % line.Length)
            {
                Vector2 a = line[i], b = line[(i + 1) % line.Length];
                float length = Vector2.Distance(a, b);
                if (along <= length)
                {
                    return a + along / length * (b - a);
                }
                along -= length;
            }
        }

        internal static ProcessStartInfo StartInfo(string dataFolder, IDictionary<string, string> env)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "STC2.dll"));
            psi.ArgumentList.Add("--data");
            psi.ArgumentList.Add(dataFolder ?? NewDataFolder());
            psi.Environment["STC2_NET_PORT"] = FreePort().ToString();
            if (env != null)
            {
                foreach (var pair in env)
                {
                    psi.Environment[pair.Key] = pair.Value;
                }
            }

            return psi;
        }

        static string Finish(Process game)
        {
            var stderr = game.StandardError.ReadToEndAsync();
            string output = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            if (game.ExitCode != 0)
            {
                throw new Exception("the game exited with " + game.ExitCode + ":\n" + stderr.Result);
            }
            return output;
        }

        // The stages printed by each "show" of the script.
        public static string[] Shows(string output)
        {
            return output.Split("scene ", StringSplitOptions.RemoveEmptyEntries);
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
