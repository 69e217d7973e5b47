using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Xunit;

namespace STC2.Tests
{
    // A single race on Track_Bedroom, from the start: the loading screen, the briefing, the countdown, driving, the AI,
    // laps and positions, the results, pause and quit.
    public class RaceTests
    {
        // Sign in, single race, the first event type, one lap (Y) on the first track, lock in the car
        const string ToLoadedTrack = GameProcess.SignIn + "key DownArrow\nwait 0.3\nkey Space\nwait 1.5\n" +
                                     "key Space\nwait 1.5\nkey Backspace\nwait 0.5\nkey Space\nwait 1.5\nkey Space\nwait 2\n";

        // Past the loading screen (Start) and the briefing (A), through the countdown
        const string ToRace = ToLoadedTrack + "key Return\nwait 1\nkey Space\nwait 4\n";

        static readonly Vector2[] Bedroom = GameProcess.CentreLine("Track_Bedroom");

        [Fact]
        public void LockIn_TheLoadingScreenShowsTheTrack_TheBriefingWaitsForA_ThenTheCountdown()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(ToLoadedTrack +
                "show\nkey Return\nwait 3\nshow\nkey Space\nwait 1.2\nshow\nwait 3\nshow\n"));

            Assert.StartsWith("Track_Bedroom", shows[0]);
            Assert.Contains("LoadingScreen/bgTextureRenderer  RawImage \"Track_Bedroom\"", shows[0]);
            Assert.Contains("LoadingScreen/finishLoadingSentence/label  \"Press A to continue\"", shows[0]);
            Assert.Contains("race NormalRace, PreRace, time 0.00, 1 laps", shows[1]);
            Assert.Contains("PreRaceScreen/trackName  \"Bedroom\"", shows[1]);
            Assert.DoesNotContain("LoadingScreen", shows[1]);
            Assert.Contains("race NormalRace, Countdown", shows[2]);
            Assert.Contains("countdownTexture  Image \"2\"", shows[2]);
            Assert.Contains("race NormalRace, InRace", shows[3]);
        }

        [Fact]
        public void TheKeyboardDrivesThePlayersCar_ThrottleThroughTheGears_TheExhaustFlamesAtAShift_BrakeSteerAndDrift()
        {
            // A time trial: the car alone on the track (the AI cars of a race, seeded from the clock, may get in its way);
            // it shifts up to second gear after 3.1 s of throttle
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.Race(1) + "wait 4\n" +
                "hold UpArrow 3.25\nshow\nhold UpArrow 0.75\nshow\nhold UpArrow+LeftArrow+LeftControl 0.4\nshow\nhold DownArrow 2.5\nshow\n"));

            Assert.Contains("exhaust burning", shows[0]);
            Assert.Contains("exhaust off", shows[1]);
            shows = shows.Skip(1).ToArray();
            Match fast = GameProcess.PlayerCar(shows[0]), drift = GameProcess.PlayerCar(shows[1]), braked = GameProcess.PlayerCar(shows[2]);
            Assert.True(int.Parse(fast.Groups[3].Value) > 70 && int.Parse(fast.Groups[4].Value) >= 2, shows[0]);
            Assert.Contains("drifting", drift.Groups[8].Value);
            Assert.True(int.Parse(drift.Groups[7].Value) < int.Parse(fast.Groups[7].Value) - 10, "the car turned left");
            Assert.True(int.Parse(braked.Groups[3].Value) < 30, shows[2]);
        }

        [Fact]
        public void TheAICarsCarryTheirDriversNames_AndRaceTheLapByThemselves()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(ToRace + "wait 15\nshow\nwait 45\nshow\n"));
            // The AI drivers' profiles (Data/Vehicles/aiplayers.txt), by their English names
            string drivers = string.Join("|", Regex.Matches(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Localization", "Localization.txt")),
                @"AI_PLAYER_\d+ = (.+)").Select(match => match.Groups[1].Value.Trim()));

            Assert.Equal(7, Regex.Matches(shows[0], @"car \d (" + drivers + @") \(AI\): place \d, lap 0,").Count);
            Assert.Equal(7, Regex.Matches(shows[1], @"car \d (" + drivers + @") \(AI\).*finished").Count);
            Assert.Matches(@"car 0 .*: place 8, lap -?[01],", shows[1]);
        }

        [Fact]
        public void WrongWayIsShownAndARespawnPutsTheCarBackOnTheTrackFacingTheRightWay()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(ToRace +
                "hold UpArrow 1\nhold UpArrow+LeftArrow+LeftControl 2\nhold UpArrow 1.5\nshow\nhold Backspace 0.6\nwait 0.3\nshow\n"));

            Assert.Contains("wrong way", GameProcess.PlayerCar(shows[0]).Groups[8].Value);
            Assert.Contains("player1HUD/wrongDirectionMsg/label  \"Wrong way!\"", shows[0]);
            Assert.DoesNotContain("wrong way", GameProcess.PlayerCar(shows[1]).Groups[8].Value);
            Assert.InRange(int.Parse(GameProcess.PlayerCar(shows[1]).Groups[3].Value), 40, 70);
            int heading = int.Parse(GameProcess.PlayerCar(shows[1]).Groups[7].Value);
            Assert.InRange(heading, 0, 180);
        }

        [Fact]
        public void CrossingTheStartLineBackwardsAndOverAgainCountsNoLap()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(ToRace + "hold UpArrow 2.5\nshow\nhold DownArrow 6\nshow\nhold UpArrow 6\nshow\n"));

            Assert.Equal("0", GameProcess.PlayerCar(shows[0]).Groups[2].Value);
            Assert.True(float.Parse(GameProcess.PlayerCar(shows[1]).Groups[5].Value) < -10.0f, "behind the start line");
            Assert.True(float.Parse(GameProcess.PlayerCar(shows[2]).Groups[5].Value) > 0.0f, "over it again");
            Assert.Equal("0", GameProcess.PlayerCar(shows[2]).Groups[2].Value);
        }

        [Fact]
        public void TheRaceEndsWhenThePlayerFinishes_TheResultsListEveryCar_RestartAndBack()
        {
            // The results take Y and B after 2 s of game time, which a crash of the player's car past the line (the AI
            // drives it on) slows to a quarter for 5 s: Y and B are held well past that
            string[] shows = GameProcess.Shows(GameProcess.PlayAndDriveLaps(ToRace, Bedroom, 1, "wait 2\nshow\nhold Backspace 10\nshow\n"));
            string results = shows[shows.Length - 2], restarted = shows[shows.Length - 1];

            Assert.Contains("race NormalRace, RaceFinished", results);
            Assert.Contains("screen ResultsScreen", results);
            for (int row = 0; row < 8; row++)
            {
                Assert.Matches("ResultsScreen/row" + row + @"/raceTimeLabel  ""\d\d:\d\d\.\d\d""", results);
            }
            Assert.Contains("race NormalRace, PreRace, time 0.00", restarted);

            string[] back = GameProcess.Shows(GameProcess.PlayAndDriveLaps(ToRace, Bedroom, 1, "hold Escape 10\nwait 3\nshow\n"));
            Assert.StartsWith("Menus", back[back.Length - 1]);
            Assert.Contains("screen MainMenuScreen", back[back.Length - 1]);
        }

        [Fact]
        public void PauseResumeAndQuitToTheMenusWithConfirmation()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(ToRace +
                "hold UpArrow 1\nkey Escape\nwait 1\nshow\nwait 2\nshow\nkey Escape\nwait 1\nshow\n" +
                "key Escape\nwait 1\nkey DownArrow\nwait 0.3\nkey Space\nwait 1\nshow\nkey Space\nwait 3\nshow\n" +
                "key Space\nwait 1.5\nkey Space\nwait 1\nshow\n"));

            Assert.Contains("race NormalRace, Paused", shows[0]);
            Assert.Contains("screen PauseScreen, focus", shows[0]);
            string pausedAt = Regex.Match(shows[0], @"time ([\d.]+)").Groups[1].Value;
            Assert.Contains("time " + pausedAt, shows[1]);
            Assert.Contains("race NormalRace, InRace", shows[2]);
            Assert.Contains("screen ConfirmExitInGameScreen", shows[3]);
            Assert.StartsWith("Menus", shows[4]);
            Assert.Contains("screen MainMenuScreen", shows[4]);
            // The menus' time runs again: the career's welcome tutorial (timed in game time) takes A
            Assert.Contains("careerTutorialOverlay/buyCarTutorialMessage", shows[5]);
        }
    }
}
