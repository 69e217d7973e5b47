using Shared;
using Shared.Audio;
using Shared.Menus;

// The game's user options: a change is applied at once to the localization, the music and the sound effects.
public class OptionsInfo : BaseOptionsInfo
{
    public override string Language
    {
        get { return base.Language; }
        set
        {
            base.Language = value;

            LocalizationManager loc = LocalizationManager.Instance;
            if (loc != null)
            {
                loc.Language = value;
            }
        }
    }

    public override float MusicVolume
    {
        get { return base.MusicVolume; }
        set
        {
            base.MusicVolume = value;

            STC2MusicManager musicMgr = STC2MusicManager.Instance;
            if (musicMgr != null && musicMgr.Initialized)
            {
                musicMgr.Volume = value;
            }
        }
    }

    public override float SFXVolume
    {
        get { return base.SFXVolume; }
        set
        {
            base.SFXVolume = value;

            SFXManager sfxMgr = ObjectTracker.GetObject<SFXManager>();
            if (sfxMgr != null)
            {
                sfxMgr.volume = value;
            }
        }
    }
}
