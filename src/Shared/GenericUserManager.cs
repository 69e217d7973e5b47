using System;
using UnityEngine;
using Shared.Inputs;

namespace Shared
{
    // Signs the platform user in. On this PC build the user is local: signing in succeeds at once for a
    // local human input (keyboard or pad), as the user logged into the machine. The rich presence string
    // (what the user is doing, for the platform's friends list) is kept.
    public class GenericUserManager : MonoBehaviour
    {
        private static GenericUserManager instance;

        private string richPresence = "";

        public static GenericUserManager Instance
        {
            get { return instance; }
        }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        public void UserSignIn(InputType inputType, Action<bool, GenericUserManager> onFinished)
        {
            onFinished(GamepadInputs.IsLocalPlayer(inputType), this);
        }

        public void SetRichPresenceString(string s)
        {
            richPresence = s;
        }
    }
}
