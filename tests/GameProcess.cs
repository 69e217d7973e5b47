using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace STC2.Tests
{
    // Runs the game from its start (the README's run command) on an input script, in a save folder of its own.
    public static class GameProcess
    {
        public static string NewDataFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "stc2-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Play(string script, string dataFolder = null, IDictionary<string, string> env = null)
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

            using (Process game = Process.Start(psi))
            {
                game.StandardInput.Write(script);
                game.StandardInput.Close();
                var stderr = game.StandardError.ReadToEndAsync();
                string output = game.StandardOutput.ReadToEnd();
                game.WaitForExit();
                if (game.ExitCode != 0)
                {
                    throw new Exception("the game exited with " + game.ExitCode + ":\n" + stderr.Result);
                }
                return output;
            }
        }

        // The stages printed by each "show" of the script.
        public static string[] Shows(string output)
        {
            return output.Split("scene ", StringSplitOptions.RemoveEmptyEntries);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
