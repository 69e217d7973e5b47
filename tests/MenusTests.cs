using System.IO;
using Xunit;

namespace STC2.Tests
{
    // The front end, from the start: sign-in and profile, quitting, options, extras and music settings.
    public class MenusTests
    {
        // From the main menu's first button, n steps down (or up when negative) and A
        static string MainMenuEntry(int steps)
        {
            string key = steps > 0 ? "key DownArrow\nwait 0.3\n" : "key UpArrow\nwait 0.3\n";
            string script = "";
            for (int i = 0; i < System.Math.Abs(steps); i++)
            {
                script += key;
            }
            return script + "key Space\nwait 1.5\n";
        }

        [Fact]
        public void JoinGame_SignsInAndCreatesTheProfile_TheFirstRunOffersHelpFirst()
        {
            string data = GameProcess.NewDataFolder();
            string[] shows = GameProcess.Shows(GameProcess.Play("wait 10\nshow\nkey Return\nwait 3\nshow\n", data));

            Assert.Contains("screen InitialScreen", shows[0]);
            Assert.Contains("screen AskHelpFirstTimeScreen", shows[1]);
            Assert.True(File.Exists(Path.Combine(data, "user.sav")));

            string next = GameProcess.Play("wait 10\nkey Return\nwait 3\nshow\n", data);
            Assert.Contains("screen MainMenuScreen, focus careerModeButton", next);
            Assert.DoesNotContain("AskHelpFirstTimeScreen", next);
        }

        [Fact]
        public void ACorruptProfileIsReplacedByANewOne()
        {
            string data = GameProcess.NewDataFolder();
            File.WriteAllText(Path.Combine(data, "user.sav"), "not a save");

            string output = GameProcess.Play("wait 10\nkey Return\nwait 3\nshow\n", data);

            Assert.Contains("screen AskHelpFirstTimeScreen", output);
            Assert.StartsWith("STC2SAVE", File.ReadAllText(Path.Combine(data, "user.sav")));
        }

        [Fact]
        public void BackGoesToTheTitleScreen_WhereBackDoesNothing_ExitAsksFirstAndThenQuits()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.SignIn +
                "key Escape\nwait 1\nkey Escape\nwait 1\nshow\nkey Return\nwait 3\n" + MainMenuEntry(-1) + "show\nkey Escape\nwait 1\nshow\n" +
                MainMenuEntry(-1) + "key Space\nwait 1\nshow\n"));

            Assert.Contains("screen InitialScreen", shows[0]);
            Assert.Contains("screen ConfirmExitScreen, focus yesButton", shows[1]);
            Assert.Contains("screen MainMenuScreen", shows[2]);
            Assert.Equal(3, shows.Length);
        }

        [Fact]
        public void Options_VolumesLanguageAndGraphics_AreAppliedSavedAndThereAfterARestart()
        {
            string data = GameProcess.NewDataFolder();
            GameProcess.Play(GameProcess.SignIn + MainMenuEntry(3) +
                "hold LeftArrow 0.25\nwait 0.3\nkey DownArrow\nwait 0.3\nhold LeftArrow 0.45\nwait 0.3\n" +
                "key DownArrow\nwait 0.3\nkey Space\nwait 0.5\n" +
                "key E\nwait 0.5\nkey Space\nwait 0.4\nkey DownArrow\nwait 0.3\nkey Space\nwait 0.4\n" +
                "key DownArrow\nwait 0.3\nkey Space\nwait 0.4\nkey DownArrow\nwait 0.3\nkey Space\nwait 0.4\nkey X\nwait 1\n", data);

            string[] shows = GameProcess.Shows(GameProcess.Play("wait 10\nkey Return\nwait 3\n" + MainMenuEntry(3) +
                "show\nkey E\nwait 0.5\nshow\n", data));

            Assert.Contains("language SPANISH, options SPANISH", shows[0]);
            Assert.Contains("gameplayOptions/sfxSlider  slider 0.80", shows[0]);
            Assert.Contains("gameplayOptions/musicSlider  slider 0.70", shows[0]);
            Assert.Contains("gameplayOptions/languageButton  \"Español\"", shows[0]);
            Assert.Contains("graphicsOptions/resolutionButton  \"1280 x 720\"", shows[1]);
            Assert.Contains("graphicsOptions/fullscreenCheckbox  toggle off", shows[1]);
            Assert.Contains("graphicsOptions/motionBlurCheckbox  toggle off", shows[1]);
            Assert.Contains("graphicsOptions/ambientOcclusionCheckbox  toggle off", shows[1]);
        }

        [Fact]
        public void Extras_CreditsScroll_HelpPagesTurn_ResetProgressAsksFirstAndResetsTheSavedCareer()
        {
            string data = GameProcess.NewDataFolder();
            string buyFirstCar = "key Space\nwait 1.5\nkey Space\nwait 1.5\nkey Space\nwait 1\nkey Space\nwait 1\nkey Space\nwait 1\n";
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.SignIn + buyFirstCar + "show\nkey Escape\nwait 1\nkey Escape\nwait 1\n" +
                MainMenuEntry(-2) + "key Space\nwait 4\nshow\nkey Escape\nwait 1\n" +
                "key DownArrow\nwait 0.3\nkey DownArrow\nwait 0.3\nkey Space\nwait 1\nshow\nkey X\nwait 1\nshow\nkey Escape\nwait 1\n" +
                "key DownArrow\nwait 0.3\nkey DownArrow\nwait 0.3\nkey DownArrow\nwait 0.3\nkey Space\nwait 1\nshow\nkey Space\nwait 1\nshow\n", data));

            Assert.Contains("careerInfoOverlay/moneyLabel  \"4000\"", shows[0]);
            Assert.Contains("CreditsScreen/linesRoot/CreditLine000", shows[1]);
            Assert.Contains("CreditsScreen/linesRoot/CreditLine002", shows[1]);
            Assert.Contains("HelpScreen/buttonTip0", shows[2]);
            Assert.Contains("HelpScreen/buttonTip1", shows[3]);
            Assert.Contains("screen ConfirmResetProgressScreen", shows[4]);
            Assert.Contains("screen MainMenuScreen", shows[5]);

            string career = GameProcess.Play("wait 10\nkey Return\nwait 3\nkey Space\nwait 1.5\nshow\n", data);
            Assert.Contains("careerInfoOverlay/moneyLabel  \"10000\"", career);
        }

        [Fact]
        public void SingleRaceSetup_TrackLapsDifficultyAndCarReachTheRace_TheLockedPaintjobsAreSkipped()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.SignIn + MainMenuEntry(1) + "key Space\nwait 1.5\n" +
                "key RightArrow\nwait 0.5\nkey Backspace\nwait 0.5\nkey Backspace\nwait 0.5\nkey X\nwait 0.5\nshow\nkey Space\nwait 1.5\n" +
                "key RightArrow\nwait 0.5\nkey X\nwait 0.5\nshow\nkey Space\nwait 2\nshow\n"));

            Assert.Contains("trackSelector/trackName  \"Kitchen\"", shows[0]);
            Assert.Contains("numLapsButton  \"Laps: 2\"", shows[0]);
            Assert.Contains("difficultyButton  \"Hard\"", shows[0]);
            Assert.Contains("showroom car CorvetteShowroom(Clone): body Default", shows[1]);
            Assert.StartsWith("Track_Kitchen", shows[2]);
            Assert.Contains("race NormalRace, PreRace, time 0.00, 2 laps", shows[2]);
            Assert.Contains("Corvette(Clone)/Player Name  \"root\"", shows[2]);
        }

        [Fact]
        public void MusicSettings_APlaylistAndASongDisabled_APreviewPlays_KeptWithTheProfile()
        {
            string data = GameProcess.NewDataFolder();
            string toPlaylists = MainMenuEntry(-2) + "key DownArrow\nwait 0.3\nkey Space\nwait 1\n";
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.SignIn + toPlaylists +
                "key DownArrow\nwait 0.5\nkey Y\nwait 0.5\nkey UpArrow\nwait 0.5\nkey Space\nwait 1\n" +
                "key X\nwait 0.4\nkey RightArrow\nwait 0.4\nkey Y\nwait 0.4\nkey Space\nwait 0.5\nshow\n" +
                "key Escape\nwait 1\nkey Escape\nwait 1\n", data));

            Assert.Contains("playing \"", shows[0]);
            Assert.Contains("songStateLabel  \"Favourite\"", shows[0]);

            string[] again = GameProcess.Shows(GameProcess.Play("wait 10\nkey Return\nwait 3\n" + toPlaylists +
                "key DownArrow\nwait 0.5\nshow\nkey UpArrow\nwait 0.5\nkey Space\nwait 1\nshow\n", data));

            Assert.Contains("enableDisableButton  \"Enable\"", again[0]);
            Assert.Contains("songStateLabel  \"Disabled\"", again[1]);
        }

        [Fact]
        public void MusicSettings_EveryPlaylistDisabled_TheRaceStillStarts()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(GameProcess.SignIn + MainMenuEntry(-2) + "key DownArrow\nwait 0.3\nkey Space\nwait 1\n" +
                "key Y\nwait 0.5\nkey DownArrow\nwait 0.5\nkey Y\nwait 0.5\nkey DownArrow\nwait 0.5\nkey Y\nwait 0.5\nkey Escape\nwait 1\nkey Escape\nwait 1\n" +
                GameProcess.Race(0).Substring(GameProcess.SignIn.Length) + "wait 4.5\nshow\n"));

            Assert.Contains("race NormalRace, InRace", shows[0]);
            Assert.DoesNotContain("Music Source  playing", shows[0]);
        }
    }
}
