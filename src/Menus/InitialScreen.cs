/*
 * Waits on the title screen for a keyboard or joystick to press "Join Game" and binds that device
 * to Rewired player 0. It then signs the user in and loads their save before changing to the main
 * menu. ScreenUpdate polls with UpdateScreenNormal until a press sets waitingToSignInUser. The
 * sign-in callback swaps that flag for waitingToLoadUser and starts the load, and the load
 * callback sets the font and cursor mode and changes screen. UpdateScreenWaiting animates the
 * label and forces the load callback with a timeout result if a stage lasts too long.
 */
using System.Collections.Generic ;

using UnityEngine ;
using UnityEngine.UI ;

using TMPro ;

using Rewired ;

using Shared ;
using Shared.Menus ;
using Shared.Inputs ;
using Shared.IO ;

namespace Menus
{
    public class InitialScreen : BaseMenuScreen
    {
        public Image leftIcon ;
        public Image rightIcon ;
        public TextMeshProUGUI loadingUserLabel ;
        public MainMenuXboxOneGamerInfo gamerInfoWidget ;
        public TextMeshProUGUI versionLabel ;

        /// <summary>
        /// Seconds each stage (sign-in, then save load) may take before UpdateScreenWaiting gives
        /// up; waitingTimer is zeroed at the start of each stage, so each gets the full budget.
        /// </summary>
        public float maxTimeToWaitForUserLoad = 15.0f ;

        /// <summary>
        /// At most one of these is true at a time, and while either is set ScreenUpdate stops
        /// polling for join presses.
        /// </summary>
        private bool waitingToLoadUser = false ;
        private bool waitingToSignInUser = false ;
        private float waitingTimer = 0.0f ;

        private List<int> assignedJoysticks = new List<int>() ;

        public override MenuScreenType Type => MenuScreenType.InitialScreen ;

        protected override void Init()
        {
            base.Init() ;

            // Set version string
            if (versionLabel != null)
                versionLabel.text = "v 1.0.765" ;
            if (gamerInfoWidget != null)
                gamerInfoWidget.gameObject.SetActive(false) ;
        }

        /// <summary>
        /// Clears the waiting state and any user from a previous session, so coming back here
        /// starts the join flow from scratch.
        /// </summary>
        public override void ActivateScreen()
        {
            base.ActivateScreen() ;

            Manager.MenuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.InitialScene, true) ;
            loadingUserLabel.text = "" ;

            waitingToLoadUser = false ;
            waitingToSignInUser = false ;
            waitingTimer = 0.0f ;

            if (GameSetupInfo.Instance.UserInfo is UserInfo userInfo)
                userInfo.Reset() ;

            PrepareRewireInput() ;
        }

        public override void DeactivateScreen()
        {
            base.DeactivateScreen() ;
            // Pairs with the subscription that PrepareRewireInput adds on every activation;
            // without it the handler would stack up and keep firing after leaving this screen.
            ReInput.ControllerConnectedEvent -= OnControllerConnected ;

            // Play the menu song, now
            var manager = this.manager as MenuManagerUUI ;
            manager.PlayMenuSong() ;
        }

        protected override void ScreenUpdate()
        {
            if (fadeState != ScreenFadeState.Showing)
                return ;

            if (!waitingToLoadUser && !waitingToSignInUser)
                UpdateScreenNormal() ;
            else
                UpdateScreenWaiting() ;
        }

        protected void UpdateScreenNormal()
        {
            var gameSetupInfo = GameSetupInfo.Instance ;

            bool setInput = false ;
            loadingUserLabel.text = "" ;

            var systemPlayer = ReInput.players.GetSystemPlayer() ;
            if (systemPlayer.GetButton("Join Game") == true)
            {
                setInput = true ;

                // Each source holding the button rewrites player 0 and DefaultInputType, so the
                // last listed source wins. A source that is neither keyboard nor joystick clears
                // setInput, cancelling the join for this frame even if an earlier source matched.
                foreach (var sourceData in systemPlayer.GetCurrentInputSources("Join Game"))
                {
                    if (sourceData.controllerType == ControllerType.Keyboard)
                    {
                        // Show cursor
                        Cursor.visible = true ;
                        Cursor.lockState = CursorLockMode.None ;

                        var gamePlayer = ReInput.players.GetPlayer(0) ;
                        gamePlayer.isPlaying = true ;
                        gamePlayer.controllers.hasMouse = true ;
                        // Keyboard join: both keyboard map categories are loaded but only UI is
                        // enabled, joystick maps are off, and auto-assignment is disabled for this
                        // player.
                        gamePlayer.controllers.maps.LoadMap(ControllerType.Keyboard, 0, "Default", "UI", true) ;
                        gamePlayer.controllers.maps.LoadMap(ControllerType.Keyboard, 0, "Default", "Default", true) ;
                        gamePlayer.controllers.excludeFromControllerAutoAssignment = true ;
                        
                        gamePlayer.controllers.maps.SetMapsEnabled(true, ControllerType.Keyboard, "Default", "UI") ;
                        gamePlayer.controllers.maps.SetMapsEnabled(false, ControllerType.Keyboard, "Default", "Default") ;
                        gamePlayer.controllers.maps.SetMapsEnabled(false, ControllerType.Joystick, "Default") ;
                        
                        gameSetupInfo.DefaultInputType = InputType.KeyboardMouse ;
                        gameSetupInfo.userInfo.RewiredPlayer = gamePlayer ;
                    } else
                    if (sourceData.controllerType == ControllerType.Joystick)
                    {
                        // Hide cursor
                        Cursor.visible = false ;
                        Cursor.lockState = CursorLockMode.Locked ;
                        
                        var player = ReInput.players.GetPlayer(0) ;
                        player.isPlaying = true ;
                        // Joystick join: the pressing pad is added to player 0, removed from other
                        // players, and only joystick Default maps stay enabled.
                        player.controllers.AddController(sourceData.controller, true) ;
                        
                        player.controllers.maps.SetMapsEnabled(true, ControllerType.Joystick, "Default") ;
                        player.controllers.maps.SetMapsEnabled(false, ControllerType.Keyboard, "Default", "UI") ;
                        player.controllers.maps.SetMapsEnabled(false, ControllerType.Keyboard, "Default", "Default") ;
                        
                        gameSetupInfo.DefaultInputType = InputType.Joystick ;
                        gameSetupInfo.userInfo.RewiredPlayer = player ;
                    } else
                        setInput = false ;
                }
            }

            if (setInput)
            {
                loadingUserLabel.gameObject.SetActive(true) ;
                loadingUserLabel.text = LocalizationManager.Get("LOADING_USER") ;

                var mgr = GenericUserManager.Instance ;
                // Without a user manager the callback is called directly with failure. The flag is
                // set first because OnFinishedSigningIn returns early when it is false, and on
                // failure the null manager is never touched.
                if (mgr != null)
                {
                    waitingToSignInUser = true ;
                    waitingTimer = 0.0f ;
                    mgr.UserSignIn(gameSetupInfo.DefaultInputType, OnFinishedSigningIn) ;
                } else
                {
                    waitingToSignInUser = true ;
                    OnFinishedSigningIn(false, null) ;
                }
            }
        }

        protected void UpdateScreenWaiting()
        {
            // Stops the timer once fading out, so the timeout cannot trigger a second screen
            // change.
            if (FadingOut)
                return ;

            float dt = Time.deltaTime ;
            waitingTimer += dt ;
            
            string dots = "" ;
            // Dots cycle once per second: the whole seconds modulo 4 give 0 to 3 dots, e.g. 6.3 s
            // → 6 % 4 = 2 dots.
            int n = (int)waitingTimer % 4 ;
            for (int k = 0; k < n; k++)
                dots += "." ;

            loadingUserLabel.text = LocalizationManager.Get("LOADING_USER") + dots ;

            // Both flags are cleared before the forced call, so a real sign-in or load callback
            // arriving later hits its guard and returns.
            if (waitingTimer >= maxTimeToWaitForUserLoad)
            {
                Logger.LogWarning(LogChannels.IO, "Error loading user from file: timeout reached (" + waitingTimer + ")!") ;
                waitingToLoadUser = false ;
                waitingToSignInUser = false ;
                OnFinishedLoadingUser(GameSetupInfo.Instance.UserInfo, SaveResult.Timeout) ;
            }
        }

        /// <summary>
        /// Gives every connected joystick to the system player so Join Game can come from any pad;
        /// pads connected later go through OnControllerConnected.
        /// </summary>
        public void PrepareRewireInput()
        {
            // Subscribe to controller connection events
            ReInput.ControllerConnectedEvent += OnControllerConnected ;

            // Force-set joypad stuff for System Player
            foreach (var j in ReInput.controllers.Joysticks)
            {
                ReInput.players.GetSystemPlayer().controllers.AddController<Joystick>(j.id, true) ;
            }
        }

        public void OnFinishedSigningIn(bool success, GenericUserManager userMgr)
        {
            if (!waitingToSignInUser)
                return ;
            waitingToSignInUser = false ;
            waitingToLoadUser = true ;
            waitingTimer = 0.0f ;

            Logger.LogFormat("Finished signing in! Success = {0}", success) ;
            // Rich presence and user name are set only on success, while the save load runs either
            // way.
            if (success)
            {
                Logger.Log(LogChannels.XboxOne, "Setting Rich Presence String to Menus") ;
                userMgr.SetRichPresenceString("SUPER_TOY_CARS_2_MENU") ;
                GameSetupInfo.Instance.UserInfo.AcquireUserName() ;
            }

            Logger.Log(LogChannels.XboxOne, "Loading user save file...") ;
            BaseUserInfo.Load(GameSetupInfo.Instance.userInfo, OnFinishedLoadingUser) ;
        }

        public void OnFinishedLoadingUser(BaseUserInfo user, SaveResult result)
        {
            Logger.LogFormat("Finished loading user. Result = {0}", result) ;
            // A timeout result skips this guard because UpdateScreenWaiting already cleared the
            // flag; other results are dropped if no load is pending.
            if (result != SaveResult.Timeout)
            {
                if (!waitingToLoadUser)
                    return ;
                waitingToLoadUser = false ;
            }
            // Any result but Loaded resets the user to defaults, which are saved back unless the
            // load timed out; that save's result is only logged.
            if (result != SaveResult.Loaded)
            {
                if (user is UserInfo castUser)
                    castUser.Reset() ;

                if (result != SaveResult.Timeout)
                    BaseUserInfo.Save(user, true, OnFinishedSavingUser) ;
            }

            // Check if the language is asian or not!
            var fontMgr = AsianFontManager.Instance ;
            if (fontMgr != null)
            {
                bool isAsian = fontMgr.IsAsianLanguage(user.optionsInfo.Language) ;
                fontMgr.SetIsAsianLanguage(isAsian) ;
            }

            if (user.InputType == InputType.KeyboardMouse)
            {
                // Show cursor
                Cursor.visible = true ;
                Cursor.lockState = CursorLockMode.None ;
            }
            else
            {
                // Hide cursor
                Cursor.visible = false ;
                Cursor.lockState = CursorLockMode.Locked ;
            }

            manager.ChangeScreen(MenuScreenType.MainMenu) ;
        }

        public void OnFinishedSavingUser(BaseUserInfo user, SaveResult result)
        {
            Logger.LogWarning("Finished saving user. result = " + result) ;
        }

        /// <summary>
        /// Hands a newly connected joystick to the system player unless its id is in
        /// assignedJoysticks; other controller types are ignored.
        /// </summary>
        public void OnControllerConnected(ControllerStatusChangedEventArgs args)
        {
            if (args.controllerType != ControllerType.Joystick)
                return ;

            if (assignedJoysticks.Contains(args.controllerId))
                return ;

            var j = ReInput.controllers.GetJoystick(args.controllerId) ;
            ReInput.players.GetSystemPlayer().controllers.AddController<Joystick>(j.id, true) ;
        }
    }
}
