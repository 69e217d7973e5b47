using System.Collections.Generic;
using Shared.Serialization;

namespace Shared
{
    // The user's music choices: which playlists are enabled and the type (disabled, normal,
    // favourite) of each song. Filled from the music manager before saving, given back to it after loading.
    public class MusicUserInfo : ISerializable
    {
        public class SongInfo : ISerializable
        {
            // Hash of the song's title as STC2MusicManager compares it (string hashes change between
            // runs, so the title itself is what gets saved and the hash is rebuilt on load)
            public int titleHash;
            public STC2MusicManager.SongType type = STC2MusicManager.SongType.Normal;

            private string title = "";

            public SongInfo()
            {
                titleHash = title.GetHashCode();
            }

            public SongInfo(STC2MusicManager.MusicThemeInfo song)
            {
                title = song.title;
                titleHash = title.GetHashCode();
                type = song.type;
            }

            public void Serialize(IBasicSerializer serializer, string attribName)
            {
                serializer.StartObject(attribName);
                serializer.Serialize("title", title);
                serializer.Serialize("type", (int)type);
                serializer.EndObject(attribName);
            }

            public bool Deserialize(IBasicDeserializer deserializer)
            {
                int songType = (int)type;
                bool success = deserializer.Deserialize("title", ref title);
                success &= deserializer.Deserialize("type", ref songType);

                titleHash = title.GetHashCode();
                type = (STC2MusicManager.SongType)songType;
                return success;
            }
        }

        public class SavedPlaylistInfo : ISerializable
        {
            public string name = "";
            public bool enabled = true;
            public List<SongInfo> songs = new List<SongInfo>();

            public void Serialize(IBasicSerializer serializer, string attribName)
            {
                serializer.StartObject(attribName);
                serializer.Serialize("name", name);
                serializer.Serialize("enabled", enabled);
                SerializerHelper.Serialize(serializer, "songs", songs);
                serializer.EndObject(attribName);
            }

            public bool Deserialize(IBasicDeserializer deserializer)
            {
                bool success = deserializer.Deserialize("name", ref name);
                success &= deserializer.Deserialize("enabled", ref enabled);
                success &= DeserializerHelper.Deserialize(deserializer, "songs", ref songs);
                return success;
            }
        }

        private SavedPlaylistInfo[] playlists = new SavedPlaylistInfo[0];

        public SavedPlaylistInfo[] Playlists
        {
            get { return playlists; }
        }

        // Takes the current choices from the music manager (without one, the last loaded choices stay)
        public void FillInfo(STC2MusicManager musicMgr)
        {
            if (musicMgr == null)
            {
                return;
            }

            var list = new List<SavedPlaylistInfo>();
            foreach (STC2MusicManager.PlayingList playingList in musicMgr.playingLists)
            {
                var info = new SavedPlaylistInfo();
                info.name = playingList.nonLocName;
                info.enabled = playingList.enabled;
                foreach (STC2MusicManager.MusicThemeInfo song in playingList.songs)
                {
                    info.songs.Add(new SongInfo(song));
                }
                list.Add(info);
            }
            playlists = list.ToArray();
        }

        public void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);
            SerializerHelper.Serialize(serializer, "playlists", new List<SavedPlaylistInfo>(playlists));
            serializer.EndObject(attribName);
        }

        public bool Deserialize(IBasicDeserializer deserializer)
        {
            List<SavedPlaylistInfo> list = null;
            bool success = DeserializerHelper.Deserialize(deserializer, "playlists", ref list);
            if (list != null)
            {
                playlists = list.ToArray();
            }
            return success;
        }
    }
}
