using System;
using Shared.Inputs;
using Shared.IO;
using Shared.Serialization;
using Porting;

namespace Shared
{
    // The signed-in user: options, stats, achievements, name and input. Saved to and loaded from
    // the user's save file through the save system; the callbacks get the result when done.
    public abstract class BaseUserInfo : ISerializable
    {
        private const string DefaultPlayerName = "Player";

        public BaseOptionsInfo optionsInfo;

        protected BaseUserStats userStats;
        protected BaseAchievementsManager achievementsManager;

        private string playerName = DefaultPlayerName;

        public BaseUserStats BaseUserStats
        {
            get { return userStats; }
        }

        public string PlayerName
        {
            get { return playerName; }
        }

        // Input the user signed in with (GameSetupInfo.DefaultInputType)
        public InputType InputType { get; internal set; } = InputType.KeyboardMouse;

        public global::Rewired.Player RewiredPlayer { get; set; }

        // Takes the name of the platform's user (the account signed in on this machine)
        public void AcquireUserName()
        {
            string name = Environment.UserName;
            playerName = string.IsNullOrEmpty(name) ? DefaultPlayerName : name;
        }

        public abstract void Serialize(IBasicSerializer serializer, string attribName);

        public abstract bool Deserialize(IBasicDeserializer deserializer);

        public static void Save(BaseUserInfo user, Action<BaseUserInfo, SaveResult> onFinished = null)
        {
            Save(user, true, onFinished);
        }

        public static void Save(BaseUserInfo user, bool showIcon, Action<BaseUserInfo, SaveResult> onFinished)
        {
            SaveResult result = SaveSystem.SaveUser(user, showIcon);
            if (onFinished != null)
            {
                onFinished(user, result);
            }
        }

        public static void Load(BaseUserInfo user, Action<BaseUserInfo, SaveResult> onFinished)
        {
            SaveResult result = SaveSystem.LoadUser(user);
            if (onFinished != null)
            {
                onFinished(user, result);
            }
        }

        public void Save()
        {
            Save(this, null);
        }
    }
}
