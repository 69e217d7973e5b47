using UnityEngine;
using Shared;
using Shared.IO;
using Shared.Networking;

namespace Porting
{
    // Start-up component of the boot scene: creates the singletons every platform needs, then runs
    // the platform's own initialization.
    public abstract class PlatformSpecificInit : MonoBehaviour
    {
        protected virtual bool UseOnlineMultiplayer
        {
            get { return false; }
        }

        private void Awake()
        {
            DoSingletonsCreation();
            DoPlatformSpecificInit();
        }

        protected virtual void DoSingletonsCreation()
        {
            SaveSystem.Create();

            if (UseOnlineMultiplayer)
            {
                NetworkManager.Create();
            }
        }

        // Takes the name of the platform's signed-in user
        protected virtual void DoPlatformSpecificInit()
        {
            BaseGameSetupInfo setupInfo = BaseGameSetupInfo.BaseInst;
            if (setupInfo != null)
            {
                setupInfo.userInfo.AcquireUserName();
            }
        }
    }
}
