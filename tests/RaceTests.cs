using System;
using System.Globalization;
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
        const string ToLoadedTrack = "wait 10\nkey Return\nwait 3\nkey Escape\nwait 1.5\nkey DownArrow\nwait 0.3\nkey Space\nwait 1.5\n" +
                                     "key Space\nwait 1.5\nkey Backspace\nwait 0.5\nkey Space\nwait 1.5\nkey Space\nwait 2\n";

        // Past the loading screen (Start) and the briefing (A), through the countdown
        const string ToRace = ToLoadedTrack + "key Return\nwait 1\nkey Space\nwait 4\n";

        static readonly Vector2[] Bedroom = GameProcess.CentreLine("Track_Bedroom");

        // The player's car line of a show: its lap, speed, gear and heading
        static Match PlayerCar(string show)
        {
            return Regex.Match(show, @"car 0 .*: place (\d), lap (-?\d+), (\d+) km/h, gear (-?\d+), at \((-?[\d.]+), (-?[\d.]+)\) heading (\d+)(.*)");
        }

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
        public void TheKeyboardDrivesThePlayersCar_ThrottleThroughTheGears_BrakeSteerAndDrift()
        {
            // A time trial: the car alone on the track (the AI cars of a race, seeded from the clock, may get in its way)
            string timeTrial = ToRace.Replace("wait 1.5\nkey Space\nwait 1.5\nkey Backspace", "wait 1.5\nkey DownArrow\nwait 0.3\nkey Space\nwait 1.5\nkey Backspace");
            string[] shows = GameProcess.Shows(GameProcess.Play(timeTrial +
                "hold UpArrow 4\nshow\nhold UpArrow+LeftArrow+LeftControl 0.4\nshow\nhold DownArrow 2.5\nshow\n"));

            Match fast = PlayerCar(shows[0]), drift = PlayerCar(shows[1]), braked = PlayerCar(shows[2]);
            Assert.True(int.Parse(fast.Groups[3].Value) > 70 && int.Parse(fast.Groups[4].Value) >= 2, shows[0]);
            Assert.Contains("drifting", drift.Groups[8].Value);
            Assert.True(int.Parse(drift.Groups[7].Value) < int.Parse(fast.Groups[7].Value) - 10, "the car turned left");
            Assert.True(int.Parse(braked.Groups[3].Value) < 30, shows[2]);
        }

        [Fact]
        public void TheAICarsRaceTheLapByThemselves()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(ToRace + "wait 15\nshow\nwait 45\nshow\n"));

            Assert.Equal(7, Regex.Matches(shows[0], @"car \d AI Player \d \(AI\): place \d, lap 0,").Count);
            Assert.Equal(7, Regex.Matches(shows[1], @"car \d AI Player \d \(AI\).*finished").Count);
            Assert.Matches(@"car 0 .*: place 8, lap -?[01],", shows[1]);
        }

        [Fact]
        public void WrongWayIsShownAndARespawnPutsTheCarBackOnTheTrackFacingTheRightWay()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(ToRace +
                "hold UpArrow 1\nhold UpArrow+LeftArrow+LeftControl 2\nhold UpArrow 1.5\nshow\nhold Backspace 0.6\nwait 0.3\nshow\n"));

            Assert.Contains("wrong way", PlayerCar(shows[0]).Groups[8].Value);
            Assert.Contains("player1HUD/wrongDirectionMsg/label  \"Wrong way!\"", shows[0]);
            Assert.DoesNotContain("wrong way", PlayerCar(shows[1]).Groups[8].Value);
            int heading = int.Parse(PlayerCar(shows[1]).Groups[7].Value);
            Assert.InRange(heading, 0, 180);
        }

        [Fact]
        public void CrossingTheStartLineBackwardsAndOverAgainCountsNoLap()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(ToRace + "hold UpArrow 2.5\nshow\nhold DownArrow 6\nshow\nhold UpArrow 6\nshow\n"));

            Assert.Equal("0", PlayerCar(shows[0]).Groups[2].Value);
            Assert.True(float.Parse(PlayerCar(shows[1]).Groups[5].Value) < -10.0f, "behind the start line");
            Assert.True(float.Parse(PlayerCar(shows[2]).Groups[5].Value) > 0.0f, "over it again");
            Assert.Equal("0", PlayerCar(shows[2]).Groups[2].Value);
        }

        [Fact]
        public void TheRaceEndsWhenThePlayerFinishes_TheResultsListEveryCar_RestartAndBack()
        {
            string[] shows = GameProcess.Shows(GameProcess.PlayAndDriveLaps(ToRace, Bedroom, 1, "wait 2\nshow\nkey Backspace\nwait 3\nshow\n"));
            string results = shows[shows.Length - 2], restarted = shows[shows.Length - 1];

            Assert.Contains("race NormalRace, RaceFinished", results);
            Assert.Contains("screen ResultsScreen", results);
            for (int row = 0; row < 8; row++)
            {
                Assert.Matches("ResultsScreen/row" + row + @"/raceTimeLabel  ""\d\d:\d\d\.\d\d""", results);
            }
            Assert.Contains("race NormalRace, PreRace, time 0.00", restarted);

            string[] back = GameProcess.Shows(GameProcess.PlayAndDriveLaps(ToRace, Bedroom, 1, "wait 2\nkey Escape\nwait 3\nshow\n"));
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
