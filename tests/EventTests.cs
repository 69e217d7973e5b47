using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Xunit;

namespace STC2.Tests
{
    // The other event types, crashes and damage, and two local players, from the start.
    public class EventTests
    {
        static readonly Vector2[] Bedroom = GameProcess.CentreLine("Track_Bedroom");

        static string Last(string output)
        {
            string[] shows = GameProcess.Shows(output);
            return shows[shows.Length - 1];
        }

        [Theory]
        [InlineData(1, "TimeTrial", 1, "achievement WIN1RACE")]
        [InlineData(5, "DeathRace", 8, "int total_races_played 1")]
        public void ALapRaceEndsWhenThePlayerHasDoneTheLap_TheStatsAndAchievementsAreKept(int steps, string type, int rows, string stat)
        {
            string data = GameProcess.NewDataFolder();
            string results = Last(GameProcess.PlayAndDriveLaps(GameProcess.Race(steps) + "wait 4\n", Bedroom, 1, "wait 2\nshow\n", data));

            Assert.Contains("race " + type + ", RaceFinished", results);
            Assert.Equal(rows, Regex.Matches(results, @"ResultsScreen/row\d/nameLabel").Count);
            Assert.Contains(stat, File.ReadAllText(Path.Combine(data, "steam_stats.txt")));
        }

        [Fact]
        public void Elimination_TheLastCarIsOutAfter30Seconds()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.Race(2) + "wait 31\nshow\nwait 8\nshow\n"));

            Assert.Contains("eliminationInfo/infoLabel  \"Next player eliminated in\"", shows[0]);
            Assert.Matches(@"eliminationInfo/timeLeftLabel  ""\d""", shows[0]);
            Assert.Matches(@"car 0 .*eliminated", shows[1]);
            Assert.Contains("race Elimination, RaceFinished", shows[1]);
            Assert.Contains("ResultsScreen/row7/nameLabel  \"root\"", shows[1]);
        }

        [Fact]
        public void DestructionDerby_Lasts120Seconds_AWreckedCarRespawnsInvulnerable()
        {
            string drive = string.Concat(Enumerable.Repeat("hold UpArrow 1\nshow\n", 40));
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.Race(3) + "wait 4\n" + drive + "wait 120\nshow\n"));

            int crash = Array.FindIndex(shows, show => Regex.IsMatch(show, @"car \d .*crashed \("));
            Assert.True(crash >= 0, "a car is wrecked");
            string wrecked = Regex.Match(shows[crash], @"car (\d) .*crashed \(").Groups[1].Value;
            int respawn = Array.FindIndex(shows, crash, show => Regex.IsMatch(show, "car " + wrecked + @" .*health 500, invulnerable"));
            Assert.True(respawn > crash, "it respawns invulnerable");
            Assert.Contains("race DestructionDerby, RaceFinished", shows[shows.Length - 1]);
        }

        [Fact]
        public void Destruction_DummyCarsStayAroundThePlayerFor60Seconds()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.Race(4) + "wait 14\nshow\nwait 55\nshow\n"));

            Assert.Equal(6, Regex.Matches(shows[0], "dummy car at").Count);
            Assert.Contains("race Destruction, RaceFinished", shows[1]);
            Assert.Contains("ResultsScreen/row0/nameLabel  \"root\"", shows[1]);
        }

        [Fact]
        public void TwoPlayers_TheSecondJoinsCanLeaveAndRejoin_ThenSplitScreenWithTwoHUDs()
        {
            // The normal race, one lap (Y); on the vehicle screen a second player joins (Return), picks the next car, leaves
            // (B) and joins again, both lock in; past the loading screen and the briefing, through the countdown
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.SignIn + "key DownArrow\nwait 0.3\nkey Space\nwait 1.5\n" +
                "key Space\nwait 1.5\nkey Backspace\nwait 0.5\nkey Space\nwait 1.5\n" +
                "key Return\nwait 1\nkey L\nwait 0.5\nshow\nkey RightControl\nwait 0.5\nshow\nkey Return\nwait 0.5\n" +
                "key Space\nwait 1\nkey RightShift\nwait 2\nkey Return\nwait 1\nkey Space\nwait 4\nhold UpArrow 4\nshow\n"));

            Assert.Contains("player2VehicleWidget/carNameLabel  \"Corvette\"", shows[0]);
            Assert.DoesNotContain("player2JoinMsg", shows[0]);
            Assert.Contains("player2JoinMsg/label  \"Press Start to join\"", shows[1]);
            Assert.DoesNotContain("player2VehicleWidget", shows[1]);
            Assert.Matches(@"car 1 Player 2 \(Keyboard\): place \d, lap 0, [6-9]\d km/h", shows[2]);
            Assert.Contains("camera RacingCamera on car 0: rect (x:0.00, y:0.50, width:1.00, height:0.50)", shows[2]);
            Assert.Contains("on car 1: rect (x:0.00, y:0.00, width:1.00, height:0.50)", shows[2]);
            Assert.Contains("screen HUDTwoPlayers", shows[2]);
            Assert.Contains("HUDTwoPlayers/player2HUD/lapsLabel  \"1/1\"", shows[2]);
        }
    }
}
