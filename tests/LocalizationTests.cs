using Shared.Menus;
using UnityEngine;
using Xunit;

namespace STC2.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void AKeyTheLanguageLacksFallsBackToEnglishThenToItself()
        {
            LocalizationManager.Create(new TextAsset("[ENGLISH]\nTITLE = Title\nHELLO = Hello\\nthere\n[FRENCH]\nTITLE = Titre\n"));
            LocalizationManager.Instance.Language = "FRENCH";

            Assert.Equal("Titre", LocalizationManager.Get("TITLE"));
            Assert.Equal("Hello\nthere", LocalizationManager.Get("HELLO"));
            Assert.Equal("MISSING_KEY", LocalizationManager.Get("MISSING_KEY"));
        }
    }
}
