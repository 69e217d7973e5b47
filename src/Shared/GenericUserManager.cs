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

        private bool signedIn = false;
        private string userName = "";
        private string richPresence = "";

        public static GenericUserManager Instance
        {
            get { return instance; }
        }

        public bool SignedIn
        {
            get { return signedIn; }
        }

        public string UserName
        {
            get { return userName; }
        }

        public string RichPresenceString
        {
            get { return richPresence; }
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
            signedIn = GamepadInputs.IsLocalPlayer(inputType);
            userName = signedIn ? Environment.UserName : "";
            onFinished(signedIn, this);
        }

        public void SetRichPresenceString(string s)
        {
            richPresence = s;
        }
    }
}
