/*
 * Lets the player browse the music manager's playlists with the left stick, switch each on or off,
 * and open an enabled one for per-song editing. Button k and musicMgr.playingLists[k] share an
 * index, so the manager needs at least as many playlists as there are buttons.
 * UpdatePlaylistButtons redraws the selection and disabled marks after every change. Leaving saves
 * the user data and rebuilds the themes from the edited lists.
 */
using UnityEngine ;
using UnityEngine.UI ;

using TMPro ;

using Shared ;
using Shared.Menus ;
using Shared.IO ;

namespace Menus
{
    public class MusicConfigPlaylistsScreen : BaseMenuScreen
    {
        #region Serialized Fields

        public UUIKeyButton backButton ;
        public UUIKeyButton configButton ;
        public UUIKeyButton enableDisableButton ;
        public UIPlaylistButton[] playlistButtons ;

        #endregion

        #region Internal properties

        /// <summary>
        /// Selected playlist; ActivateScreen does not reset it, so the choice survives a round trip
        /// to the songs screen.
        /// </summary>
        private int playlistIndex = 0 ;

        private TextMeshProUGUI enableDisableButtonLabel ;
        private STC2MusicManager musicMgr ;

        #endregion

        #region Menu screen methods

        public override MenuScreenType Type => MenuScreenType.MusicConfigPlaylistsScreen ;

        protected override void Init()
        {
            base.Init() ;

            musicMgr = STC2MusicManager.Instance ;
            enableDisableButtonLabel = enableDisableButton.GetComponentInChildren<TextMeshProUGUI>() ;
        }

        public override void ActivateScreen()
        {
            base.ActivateScreen() ;

            for (int k = 0; k < playlistButtons.Length; k++)
                playlistButtons[k].ForceHidden() ;
            
            UpdatePlaylistButtons() ;
        }

        protected override void UpdateScreenInputs()
        {
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
                return ;

            if (inputs.backPressed || inputs.bJustReleased)
            {
                FakeButtonClick(backButton.Button) ;
                timeSinceLastPress = 0.0f ;
            }

            else if (inputs.aPressed)
            {
                FakeButtonClick(configButton.Button) ;
                timeSinceLastPress = 0.0f ;
            }

            else if (inputs.yPressed)
            {
                FakeButtonClick(enableDisableButton.Button) ;
                timeSinceLastPress = 0.0f ;
            }
            
            // Selection
            else if (inputs.leftStickVertical < -0.5f)
            {
                // Stick down moves to the next playlist with wrap-around: with 3 buttons, index 2
                // → (2 + 1) % 3 = 0.
                playlistIndex = (playlistIndex + 1) % playlistButtons.Length ;
                UpdatePlaylistButtons() ;
                timeSinceLastMove = 0.0f ;
            }

            else if (inputs.leftStickVertical > 0.5f)
            {
                // Stick up wraps the other way: index 0 → Length - 1, e.g. 2 with 3 buttons.
                playlistIndex = (playlistIndex > 0) ? (playlistIndex - 1) : playlistButtons.Length - 1 ;
                UpdatePlaylistButtons() ;
                timeSinceLastMove = 0.0f ;
            }
        }

        private void UpdatePlaylistButtons()
        {
            for (int k = 0; k < playlistButtons.Length; k++)
            {
                bool isSelected = (k == playlistIndex) ;
                playlistButtons[k].Selected = isSelected ;

                if (musicMgr != null)
                {
                    // Disabled marks come from the music manager; without one only the selection
                    // highlight changes.
                    var playlistInfo = musicMgr.playingLists[k] ;
                    playlistButtons[k].PlaylistDisabled = !playlistInfo.enabled ;
                }
            }

            UpdateEnableDisableButtonLabel() ;
        }

        private void UpdateEnableDisableButtonLabel()
        {
            if (musicMgr == null)
                return ;

            var playlistInfo = musicMgr.playingLists[playlistIndex] ;
            
            if (playlistInfo != null)
            {
                // The label names the action, not the state: an enabled playlist shows DISABLE.
                string name = LocalizationManager.Get(playlistInfo.enabled ? "DISABLE" : "ENABLE") ;
                enableDisableButtonLabel.text = name ;
            }
        }

        #endregion

        #region Button handlers

        public void OnConfigPlaylistSongs()
        {
            var mgr = manager as MenuManagerUUI ;

            // A disabled playlist cannot be opened; only the cancel sound plays.
            if (musicMgr == null || !musicMgr.playingLists[playlistIndex].enabled)
            {
                mgr.PlayCancelSound() ;
                return ;
            }

            mgr.PlayAcceptSound() ;

            // The songs screen reads PlaylistIndex in its ActivateScreen, so the index is passed
            // on before the screen change.
            var screen = mgr.GetScreen<MusicConfigSongsScreen>(MenuScreenType.MusicConfigSongsScreen) ;
            screen.PlaylistIndex = playlistIndex ;

            mgr.ChangeScreen(MenuScreenType.MusicConfigSongsScreen) ;
        }

        /// <summary>
        /// Saves without a completion callback, so the screen changes without waiting for the save;
        /// PrepareThemes runs first so the themes reflect the edited enabled flags.
        /// </summary>
        public void OnGoBackToExtras()
        {
            // Save user data
            BaseUserInfo.Save(GameSetupInfo.Instance.userInfo, false, null) ;
            
            // Prepare themes based on the user playing lists
            musicMgr.PrepareThemes() ;

            var mgr = manager as MenuManagerUUI ;

            mgr.PlayCancelSound() ;
            mgr.ChangeScreen(MenuScreenType.ExtrasScreen) ;
        }

        public void OnEnableDisablePlaylist()
        {
            if (musicMgr == null)
                return ;
            
            var playlistInfo = musicMgr.playingLists[playlistIndex] ;
            if (playlistInfo != null)
            {
                // Toggles the flag on the manager's PlayingList object itself, the same object the
                // songs screen reads.
                playlistInfo.enabled = !playlistInfo.enabled ;
                UpdatePlaylistButtons() ;
            }
        }

        #endregion
    }
}
