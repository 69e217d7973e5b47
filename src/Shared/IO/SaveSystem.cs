using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using UnityEngine;
using Shared.Serialization;

namespace Shared.IO
{
    // Writes and reads save files under Application.persistentDataPath. Each file is a small
    // header followed by the BinarySerializer data of one root object. The component (one per game,
    // kept across scenes) tells the UI when to show the save icon.
    public class SaveSystem : MonoBehaviour
    {
        public const string UserFileName = "user.sav";

        private static readonly byte[] FileMagic = Encoding.ASCII.GetBytes("STC2SAVE");
        private const int FileVersion = 1;

        private static SaveSystem instance;

        // Minimum time the save icon stays on screen, in real seconds
        public float minSaveIconTime = 1.0f;

        private float saveIconTimer;

        public static SaveSystem Instance
        {
            get { return instance; }
        }

        public event Action<bool> ShowHideSaveIconEvent;

        public static SaveSystem Create()
        {
            if (instance == null)
            {
                instance = FindObjectOfType<SaveSystem>();
                if (instance == null)
                {
                    var go = new GameObject("SaveSystem");
                    instance = go.AddComponent<SaveSystem>();
                }
            }

            return instance;
        }

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        private void Update()
        {
            if (saveIconTimer <= 0.0f)
            {
                return;
            }

            saveIconTimer -= Time.unscaledDeltaTime;
            if (saveIconTimer <= 0.0f && ShowHideSaveIconEvent != null)
            {
                ShowHideSaveIconEvent(false);
            }
        }

        // Saves the user's file; the icon is shown while saving when asked and a save system exists.
        public static SaveResult SaveUser(BaseUserInfo user, bool showIcon)
        {
            if (showIcon && instance != null)
            {
                instance.ShowSaveIcon();
            }

            return Write(UserFileName, user);
        }

        public static SaveResult LoadUser(BaseUserInfo user)
        {
            return Read(UserFileName, user);
        }

        // Serializes obj into the file (written aside first, then moved over the old one).
        public static SaveResult Write(string fileName, ISerializable obj)
        {
            var serializer = new BinarySerializer(16 * 1024);
            serializer.SaveToMemory(obj, out byte[] data);

            string path = GetFilePath(fileName);
            string tempPath = path + ".tmp";
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(FileMagic);
                    writer.Write(FileVersion);
                    writer.Write(data);
                }
                File.Move(tempPath, path, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Logger.LogWarningFormat(LogChannels.IO, "Error writing {0}: {1}", path, e.Message);
                return SaveResult.Error;
            }

            Logger.LogFormat(LogChannels.IO, "Saved {0} ({1} bytes)", path, data.Length);
            return SaveResult.Saved;
        }

        // Reads obj from the file. Loaded when the file was read, even if some values were missing
        // in it (obj keeps its own values for those).
        public static SaveResult Read(string fileName, ISerializable obj)
        {
            string path = GetFilePath(fileName);
            if (!File.Exists(path))
            {
                return SaveResult.NotFound;
            }

            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Logger.LogWarningFormat(LogChannels.IO, "Error reading {0}: {1}", path, e.Message);
                return SaveResult.Error;
            }

            int headerSize = FileMagic.Length + sizeof(int);
            if (data.Length < headerSize || !HasHeader(data))
            {
                Logger.LogWarningFormat(LogChannels.IO, "{0} is not a save file", path);
                return SaveResult.Error;
            }

            BinaryDeserializer deserializer = BinaryDeserializer.Parse(data, headerSize, data.Length - headerSize);
            if (deserializer == null)
            {
                return SaveResult.Error;
            }

            if (!deserializer.ReadRoot(obj))
            {
                Logger.LogWarningFormat(LogChannels.IO, "{0} lacks some values, defaults kept for them", path);
            }

            return SaveResult.Loaded;
        }

        private static bool HasHeader(byte[] data)
        {
            return data.AsSpan(0, FileMagic.Length).SequenceEqual(FileMagic) &&
                   BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(FileMagic.Length)) == FileVersion;
        }

        private static string GetFilePath(string fileName)
        {
            return Path.Combine(Application.persistentDataPath, fileName);
        }

        private void ShowSaveIcon()
        {
            if (saveIconTimer <= 0.0f && ShowHideSaveIconEvent != null)
            {
                ShowHideSaveIconEvent(true);
            }

            saveIconTimer = minSaveIconTime;
        }
    }
}
