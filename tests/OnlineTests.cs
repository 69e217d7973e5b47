using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace STC2.Tests
{
    // Online, from two starts on one loopback port: a lobby created, listed, joined and left, an online race to its
    // end and back in the lobby, and the error screen when the connection is lost.
    public class OnlineTests
    {
        // Sign in, online, and on its menu either create a friends-only battle race lobby or search
        const string ToOnline = GameProcess.SignIn + "key DownArrow\nwait 0.3\nkey DownArrow\nwait 0.3\nkey Space\nwait 1.5\n";
        const string CreateLobby = ToOnline + "key Space\nwait 1.5\nkey DownArrow\nwait 0.3\nkey DownArrow\nwait 0.3\nkey DownArrow\nwait 0.3\nkey Space\nwait 3\n";
        const string SearchLobbies = ToOnline + "key DownArrow\nwait 0.3\nkey Space\nwait 3\n";

        // A game process whose output is read as it comes
        sealed class Game : IDisposable
        {
            readonly Process process;
            readonly StringBuilder output = new StringBuilder();
            int mark, showStart;

            public int Shows { get; private set; }

            public Game(int port, string name)
            {
                process = Process.Start(GameProcess.StartInfo(null, new Dictionary<string, string> { ["STC2_NET_PORT"] = port.ToString(), ["STC2_NET_NAME"] = name }));
                new Thread(() =>
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        lock (output)
                        {
                            if (line.StartsWith("scene "))
                            {
                                Shows++;
                                showStart = output.Length;
                            }
                            output.AppendLine(line);
                        }
                    }
                }) { IsBackground = true }.Start();
            }

            public void Send(string script)
            {
                process.StandardInput.Write(script);
                process.StandardInput.Flush();
            }

            // What the game printed since the last match up to the show it is printing (the shows before it are whole),
            // if it matches
            public string Match(string pattern)
            {
                lock (output)
                {
                    string text = output.ToString(mark, Math.Max(showStart - mark, 0));
                    if (!Regex.IsMatch(text, pattern))
                    {
                        return null;
                    }
                    mark = showStart;
                    return text;
                }
            }

            public void Dispose()
            {
                process.Kill();
            }
        }

        // Both games (or the first alone) play on, the first as asked and the other for as long, until the first prints
        // the pattern
        static string Until(Game game, Game other, string pattern, string play = "wait 0.5")
        {
            Stopwatch clock = Stopwatch.StartNew();
            string text = game.Match(pattern);
            while (text == null && clock.Elapsed.TotalSeconds < 150.0)
            {
                int shows = game.Shows;
                game.Send(play + "\nshow\n");
                other?.Send("wait " + play.Substring(play.LastIndexOf(' ') + 1) + "\n");
                while (game.Shows == shows && clock.Elapsed.TotalSeconds < 150.0)
                {
                    Thread.Sleep(5);
                }
                text = game.Match(pattern);
            }
            return text ?? throw new Exception("never printed " + pattern);
        }

        // The host creates its lobby, the client searches until it lists it; returns what the host printed in its lobby
        static string FindTheHostsLobby(Game host, Game client)
        {
            host.Send(CreateLobby);
            string lobby = Until(host, client, "screen OnlineInLobbyScreen");
            client.Send(SearchLobbies);
            Until(client, host, "OnlineChooseLobbyScreen/lobbyNameLabel\\d  \"Hosty");
            return lobby;
        }

        [Fact]
        public void ALobbyIsCreated_TheOtherGameListsAndJoinsIt_ChoosesACar_ThenLeaves()
        {
            int port = GameProcess.FreePort();
            using (Game host = new Game(port, "Hosty"), client = new Game(port, "Clienty"))
            {
                string lobby = FindTheHostsLobby(host, client);
                client.Send("key Space\nwait 3\n");
                Until(client, host, "lobbyPlayer1/nameLabel  \"Clienty\"");
                client.Send("key RightArrow\nwait 1\n");
                string chosen = Until(host, client, "lobbyPlayer1/carLabel  \"(?!Buggy)");
                client.Send("key Escape\nwait 1\nkey Space\nwait 2\n");
                string left = Until(client, host, "screen OnlineMainMenuScreen");

                Assert.Contains("OnlineInLobbyScreen/gameModeLabel  \"Battle Race\"", lobby);
                Assert.Contains("lobbyPlayer0/nameLabel  \"Hosty\"", chosen);
                Assert.Contains("lobbyPlayer1/nameLabel  \"-\"", Until(host, client, "lobbyPlayer1/nameLabel  \"-\""));
            }
        }

        [Fact]
        public void BothReady_TheHostStarts_TheOnlineRaceRunsToItsEnd_BothBackInTheLobby()
        {
            int port = GameProcess.FreePort();
            using (Game host = new Game(port, "Hosty"), client = new Game(port, "Clienty"))
            {
                FindTheHostsLobby(host, client);
                client.Send("key Space\nwait 3\nkey Space\nwait 1\n");
                Until(host, client, "lobbyPlayer1/nameLabel  \"Clienty\"");
                host.Send("wait 1\nkey Space\nwait 1\n");
                Until(host, client, "startButton");
                host.Send("key Space\nwait 1\n");
                Until(host, client, "Press A to continue");
                host.Send("key Space\nwait 1\n");
                Until(client, host, "Press A to continue");
                client.Send("key Space\nwait 1\n");
                string hostRace = Until(host, client, "race BattleRace, InRace, time [1-9]");
                string clientRace = Until(client, host, "race BattleRace, InRace, time [1-9]");
                host.Send("hold UpArrow 2\n");
                string moving = Until(client, host, @"car 0 Hosty \(Online\): place \d, lap 0, [1-9]\d km/h");

                // The host drives its laps (the race ends once its human players are done), the client plays on and sees
                // the power-up the host picks up (a car event)
                Vector2[] centreLine = GameProcess.CentreLine(Regex.Match(hostRace, @"scene (\S+)").Groups[1].Value);
                string play = "wait 0.1", acquired = null;
                for (int step = 0, stuckSteps = 0; step < 3000; step++)
                {
                    Match car = GameProcess.PlayerCar(Until(host, client, @"car 0 .* heading \d+.*", play));
                    if (car.Value.Contains(", finished"))
                    {
                        break;
                    }
                    if (acquired == null && car.Value.Contains(", holds "))
                    {
                        acquired = Until(client, host, @"car 0 Hosty \(Online\).*, holds ");
                    }
                    play = GameProcess.Steer(car, centreLine, false, ref stuckSteps);
                }

                Assert.Contains("car 1 Clienty (Online)", hostRace);
                Assert.Matches(@"online player 1 Clienty: connected, ready, lag \d+ ms", hostRace);
                Assert.Contains("car 0 Hosty (Online)", clientRace);
                Assert.Contains("online player 0 Hosty: connected", moving);
                Assert.NotNull(acquired);
                Assert.Contains("screen ResultsScreen", Until(host, client, "race BattleRace, RaceFinished", "wait 2"));
                Until(host, client, "screen OnlineInLobbyScreen", "wait 2");
                Until(client, host, "screen OnlineInLobbyScreen", "wait 2");
            }
        }

        [Fact]
        public void TheConnectionLost_TheOnlineErrorScreenSaysSo()
        {
            int port = GameProcess.FreePort();
            using (Game host = new Game(port, "Hosty"))
            {
                // The host's game keeps the lobby hub (its Steam client starts with the game): it is up before the client's
                Until(host, null, "scene Intro");
                using (Game client = new Game(port, "Clienty"))
                {
                    FindTheHostsLobby(host, client);
                    host.Dispose();

                    Assert.Contains("OnlineErrorScreen/errorMsgLabel  \"The connection to Steam was lost\"", Until(client, null, "screen OnlineErrorScreen"));
                }
            }
        }
    }
}
