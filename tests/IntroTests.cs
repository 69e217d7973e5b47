using System.Collections.Generic;
using System.IO;
using Xunit;

namespace STC2.Tests
{
    public class IntroTests
    {
        [Fact]
        public void StartTheGame_PlaysTheLogoTheWarningAndTheLoadingIntoTheMenus()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(
                "wait 0.25\nshow\nwait 1\nshow\nwait 2.2\nshow\nwait 3\nshow\nwait 3\nshow\n"));

            Assert.StartsWith("Intro", shows[0]);
            Assert.Contains("Intro/logoTexture  RawImage alpha 0.5", shows[0]);
            Assert.DoesNotContain("loadWarningLabel", shows[0]);

            Assert.Contains("Intro/logoTexture  RawImage alpha 1.00", shows[1]);

            Assert.Contains("Intro/loadWarningLabel  \"This game saves automatically.", shows[2]);
            Assert.DoesNotContain("logoTexture", shows[2]);

            Assert.Contains("Intro/loadingGameTexture", shows[3]);
            Assert.Contains("Intro/loadingProgressBar  slider", shows[3]);

            Assert.StartsWith("Menus", shows[4]);
            Assert.DoesNotContain("Intro/", shows[4]);
        }

        [Fact]
        public void AKeyPressSkipsTheLogo()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play("wait 0.6\nkey Space\nwait 0.8\nshow\n"));

            Assert.Contains("Intro/loadWarningLabel", shows[0]);
            Assert.DoesNotContain("logoTexture", shows[0]);
        }

        [Fact]
        public void TheLanguageComesFromTheSystemCulture()
        {
            var env = new Dictionary<string, string> { { "LANG", "fr_FR.UTF-8" }, { "LC_ALL", "fr_FR.UTF-8" } };
            string output = GameProcess.Play("wait 1\nshow\n", env: env);

            Assert.Contains("language FRENCH, options FRENCH", output);
        }

        [Fact]
        public void ACorruptGraphicsSaveLeavesTheIntroRunning()
        {
            string data = GameProcess.NewDataFolder();
            File.WriteAllText(Path.Combine(data, "graphics.sav"), "not a save");

            string[] shows = GameProcess.Shows(GameProcess.Play("wait 10\nshow\n", data));

            Assert.StartsWith("Menus", shows[0]);
        }
    }
}
