using System;
using System.Text.RegularExpressions;
using Xunit;

namespace STC2.Tests
{
    // What the race tracks hold besides the road: power-ups, pads, volumes, toys, props, grass, music and sound.
    public class TrackObjectsTests
    {
        [Fact]
        public void ArenaToysMoveAndCarsPushProps()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.Race(3) + "wait 5\nshow\nhold UpArrow 2.2\nwait 1\nshow\n"));

            string before = Regex.Match(shows[0], @"toy DrivableRoulette .*currAngle (\S+)").Groups[1].Value;
            string after = Regex.Match(shows[1], @"toy DrivableRoulette .*currAngle (\S+)").Groups[1].Value;
            Assert.NotEqual(before, after);
            Assert.Matches(@"toy ToyScissors at \(-38.0, -38.0\): state \d timer", shows[1]);
            Assert.Contains("toy ToyOctopus", shows[1]);
            Assert.Matches(@"prop ToyBlock\d at .*, [1-9]\d*\.\d m/s", shows[1]);
        }

        [Fact]
        public void ABattleRaceKeepsTheToysRunningAndThePickUps_ANormalRaceStopsTheToysAndRemovesThePickUps()
        {
            string battle = GameProcess.Play(GameProcess.Race(-1) + "wait 3\nshow\n"), normal = GameProcess.Play(GameProcess.Race(0) + "wait 3\nshow\n");

            Assert.Matches(@"toy MovingToyTrain at \([^)]*\): distance", battle);
            Assert.Contains("pick-up boxes Idle: 16", battle);
            Assert.Matches(@"toy MovingToyTrain at \([^)]*\), off: distance", normal);
            Assert.DoesNotContain("pick-up boxes", normal);
        }

        [Fact]
        public void ACarInTheGrassIsSlowed()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.Race(1) + "wait 4\nhold UpArrow 3\nhold UpArrow+LeftArrow 0.5\nhold UpArrow 1\nshow\nhold UpArrow 0.5\nshow\n"));

            Match before = Regex.Match(shows[shows.Length - 2], @"car 0 .*, (\d+) km/h, .*, 4 wheels in grass"), after = Regex.Match(shows[shows.Length - 1], @"car 0 .*, (\d+) km/h, .*, 4 wheels in grass");
            Assert.True(after.Success, "in the grass");
            Assert.True(int.Parse(after.Groups[1].Value) < int.Parse(before.Groups[1].Value), "slowed with the throttle down");
        }

        [Fact]
        public void APickUpBoxGivesItsPowerUp_FiringTheBoostSpeedsTheCarUp()
        {
            string output = GameProcess.PlayAndDriveLaps(GameProcess.Race(1) + "wait 4\n", GameProcess.CentreLine("Track_Bedroom"), 1, "", fire: true);

            Assert.Contains("pick-up boxes Hidden: 1", output);
            Assert.Matches(@"car 0 .*, holds Boost", output);
            Assert.Matches(@"car 0 .*, 2\d\d km/h, .*, boost NormalBoost", output);
        }

        [Fact]
        public void ASpeedUpPadPushesTheCarPastItsUsualSpeed()
        {
            string show = GameProcess.Play(GameProcess.Race(1) + "wait 4\nhold UpArrow 4.5\nshow\n");

            Assert.Matches(@"car 0 .*: place \d, lap 0, 1[0-9]\d km/h", show);
        }

        [Fact]
        public void TheMenuCameraDrifts_TheShowroomShowsTheCarAndItsName_ACarsEngineSoundRisesWithItsSpeed_TheSkyTurns_TheCheatKeysSwitchThePostProcessOff()
        {
            string[] menus = GameProcess.Shows(GameProcess.Play(GameProcess.SignIn + "show\nwait 3\nshow\n" +
                "key DownArrow\nwait 0.3\nkey Space\nwait 1.5\nkey Space\nwait 1.5\nkey Backspace\nwait 0.5\nkey Space\nwait 1.5\nshow\n"));
            string[] race = GameProcess.Shows(GameProcess.Play(GameProcess.Race(0) + "wait 4\nshow\nwait 0.5\nshow\nhold UpArrow 2\nhold Q+E+UpArrow 0.1\nshow\n"));
            Func<string, string, string> value = (show, pattern) => Regex.Match(show, pattern).Groups[1].Value;

            Assert.NotEqual(value(menus[menus.Length - 3], @"render menu camera at (\S+)"), value(menus[menus.Length - 2], @"render menu camera at (\S+)"));
            Assert.Contains("plaque BUGGY", menus[menus.Length - 1]);
            Assert.Contains("showroom car BuggyShowroom(Clone): body Default", menus[menus.Length - 1]);
            Assert.Contains("looks car 0: body Default, engine \"EngineLow\" pitch 0.80", race[race.Length - 2]);
            Assert.Contains("exhaust off, reflections 2,", race[race.Length - 2]);
            Assert.NotEqual(value(race[race.Length - 3], @"toy robot lights (\S+)"), value(race[race.Length - 2], @"toy robot lights (\S+)"));
            Assert.Matches(@"looks car 0: body Default, engine ""EngineHigh"" pitch 1\.[1-9]", race[race.Length - 1]);
            Assert.True(string.CompareOrdinal(value(race[race.Length - 2], @"render sky (\S+),"), value(race[race.Length - 1], @"render sky (\S+),")) < 0, "the sky's clock goes on");
            Assert.Contains("render camera RacingCamera: saturation 0, post-pro on", race[race.Length - 2]);
            Assert.Contains("render camera RacingCamera: saturation 0, post-pro off", race[race.Length - 1]);
        }

        [Fact]
        public void TheRacePlaysAFavouriteSongFirstAndShowsItsInfo_TheCountdownSounds()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.Race(0) + "wait 0.5\nshow\n"));

            Assert.Contains("STC2SFXManager/SFX Source 0  playing \"RaceCountDown\"", shows[0]);
            Assert.Matches("STC2MusicManager/Main Music Source  playing \"(Carpet Burn|Pixel Drift)\"", shows[0]);
            Assert.Matches("songInfoNotification/titleLabel  \"(Carpet Burn|Pixel Drift)\"", shows[0]);
        }
    }
}
