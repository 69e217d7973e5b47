using Shared.Menus;
using Shared.Serialization;

namespace Shared
{
    // User options saved with the user. The game's OptionsInfo applies them when they change.
    public class BaseOptionsInfo : ISerializable
    {
        private string language;
        private float musicVolume = 1.0f;
        private float sfxVolume = 1.0f;

        public virtual string Language
        {
            get { return language; }
            set { language = value; }
        }

        public virtual float MusicVolume
        {
            get { return musicVolume; }
            set { musicVolume = value; }
        }

        public virtual float SFXVolume
        {
            get { return sfxVolume; }
            set { sfxVolume = value; }
        }

        public BaseOptionsInfo()
        {
            // A new user starts with the language the game is showing
            LocalizationManager loc = LocalizationManager.Instance;
            language = loc != null ? loc.Language : "ENGLISH";
        }

        public virtual void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);
            serializer.Serialize("language", Language);
            serializer.Serialize("musicVolume", MusicVolume);
            serializer.Serialize("sfxVolume", SFXVolume);
            serializer.EndObject(attribName);
        }

        public virtual bool Deserialize(IBasicDeserializer deserializer)
        {
            string lang = Language;
            float music = MusicVolume;
            float sfx = SFXVolume;

            bool success = deserializer.Deserialize("language", ref lang);
            success &= deserializer.Deserialize("musicVolume", ref music);
            success &= deserializer.Deserialize("sfxVolume", ref sfx);

            // Through the properties, so the loaded options are applied
            Language = lang;
            MusicVolume = music;
            SFXVolume = sfx;

            return success;
        }
    }
}
