/*
 * Edits the songs of the playlist chosen on the playlists screen. The left stick steps through
 * them with wrap-around, A previews one, X toggles it between disabled and normal, and Y between
 * favourite and normal. PlaylistIndex picks the playlist on activation, and songIndex restarts at
 * 0 each time. Edits change SongType on the music manager's song objects directly, and
 * UpdateSongInfo redraws the labels after each one. Going back restores the menu theme if a
 * preview replaced it.
 */
using UnityEngine ;
using UnityEngine.UI ;

using TMPro ;

using Shared ;
using Shared.Menus ;
using Shared.IO ;

namespace Menus
{
    public class MusicConfigSongsScreen : BaseMenuScreen
    {
        #region Serialized Fields

        public UUIKeyButton backButton ;
        public UUIKeyButton playButton ;
        public Button prevButton ;
        public Button nextButton ;
        public UUIKeyButton enableDisableButton ;
        public UUIKeyButton makeFavouriteButton ;

        public TextMeshProUGUI songStateLabel ;
        public TextMeshProUGUI songTitleLabel ;
        public TextMeshProUGUI authorLabel ;
        public TextMeshProUGUI albumLabel ;
        public TextMeshProUGUI playlistTitle ;

        public Image playlistBg ;
        public Sprite[] playlistsSprites ;

        #endregion

        #region Internal properties

        private int playlistIndex = 0 ;
        private int songIndex = 0 ;

        private TextMeshProUGUI enableDisableButtonLabel ;
        private TextMeshProUGUI makeFavouriteButtonLabel ;
        private STC2MusicManager musicMgr ;
        private STC2MusicManager.PlayingList playlistInfo ;
        
        #endregion

        #region Menu screen methods

        public override MenuScreenType Type => MenuScreenType.MusicConfigSongsScreen ;

        /// <summary>
        /// Set before activation. It indexes both musicMgr.playingLists and playlistsSprites, so
        /// playlistsSprites needs an entry for each playlist.
        /// </summary>
        public int PlaylistIndex
        {
            get => playlistIndex ;
            set => playlistIndex = value ;
        }

        /// <summary>
        /// Null when no playlist is loaded; otherwise songIndex must be a valid index into songs.
        /// </summary>
        protected STC2MusicManager.MusicThemeInfo SongInfo
        {
            get
            {
                if (playlistInfo == null)
                    return null ;

                return playlistInfo.songs[songIndex] ;
            }
        }

        protected override void Init()
        {
            base.Init() ;

            musicMgr = STC2MusicManager.Instance ;
            enableDisableButtonLabel = enableDisableButton.GetComponentInChildren<TextMeshProUGUI>() ;
            makeFavouriteButtonLabel = makeFavouriteButton.GetComponentInChildren<TextMeshProUGUI>() ;
        }

        public override void ActivateScreen()
        {
            base.ActivateScreen() ;

            // Without a music manager playlistInfo stays null, and the update, play, toggle and
            // selection methods then return early.
            playlistInfo = (musicMgr != null) ? musicMgr.playingLists[playlistIndex] : null ;
            UpdatePlaylistInfo() ;

            songIndex = 0 ;
            UpdateSongInfo() ;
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
                FakeButtonClick(playButton.Button) ;
                timeSinceLastPress = 0.0f ;
            }

            else if (inputs.xPressed)
            {
                FakeButtonClick(enableDisableButton.Button) ;
                timeSinceLastPress = 0.0f ;
            }

            else if (inputs.yPressed)
            {
                FakeButtonClick(makeFavouriteButton.Button) ;
                timeSinceLastPress = 0.0f ;
            }
            
            // Selection
            else if (inputs.leftStickHorizontal < -0.5f)
            {
                // Stick left and right go through the prev and next buttons, so stick and click
                // share the same handlers.
                FakeButtonClick(prevButton) ;
                timeSinceLastMove = 0.0f ;
            }

            else if (inputs.leftStickHorizontal > 0.5f)
            {
                FakeButtonClick(nextButton) ;
                timeSinceLastMove = 0.0f ;
            }
        }
        
        private void UpdatePlaylistInfo()
        {
            if (playlistInfo == null)
                return ;

            var bgMat = playlistBg.material ;
            // Desaturation on the background material is reset to 0 before the sprite is swapped
            // for this playlist's.
            bgMat.SetFloat("_Desaturation", 0.0f) ;
            playlistBg.material = bgMat ;
            playlistBg.sprite = playlistsSprites[playlistIndex] ;

            playlistTitle.text = LocalizationManager.Get(playlistInfo.nonLocName) ;
        }

        private void UpdateSongInfo()
        {
            if (playlistInfo == null)
                return ;

            // Obtain song info
            var info = SongInfo ;
            
            // Refresh labels
            songTitleLabel.text = info.title ;
            authorLabel.text = info.author ;
            albumLabel.text = info.album ;
            
            // The enum name in upper case is the localisation key, e.g. SongType.Favourite →
            // "FAVOURITE".
            string typeStr = info.type.ToString().ToUpper() ;
            songStateLabel.text = LocalizationManager.Get(typeStr) ;
            
            // Both button labels name the action a press would take from the current type.
            string toggleStr = info.type == STC2MusicManager.SongType.Disabled ? "ENABLE" : "DISABLE" ;
            string favStr = info.type != STC2MusicManager.SongType.Favourite ? "MAKE_FAVOURITE" : "MAKE_NORMAL" ;
            
            enableDisableButtonLabel.text = LocalizationManager.Get(toggleStr) ;
            makeFavouriteButtonLabel.text = LocalizationManager.Get(favStr) ;
        }

        #endregion

        #region Buttons handlers

        public void OnGoBackToPlaylists()
        {
            var mgr = manager as MenuManagerUUI ;

            mgr.PlayCancelSound() ;
            mgr.ChangeScreen(MenuScreenType.MusicConfigPlaylistsScreen) ;

            // A preview replaces the menu theme, so the menu theme is restarted only when
            // something else is playing.
            if (musicMgr.CurrTheme != musicMgr.menuMusic)
                musicMgr.PlayMenuTheme() ;
        }

        public void OnPlayCurrentSong()
        {
            if (musicMgr == null || playlistInfo == null)
                return ;
            
            var info = SongInfo ;
            musicMgr.PlayTheme(info) ;
        }

        public void OnEnableDisableSong()
        {
            if (playlistInfo == null)
                return ;

            var info = SongInfo ;
            // A favourite also becomes Disabled, and re-enabling always gives Normal, so the
            // favourite mark is lost.
            if (info.type == STC2MusicManager.SongType.Disabled)
                info.type = STC2MusicManager.SongType.Normal ;
            else
                info.type = STC2MusicManager.SongType.Disabled ;
            
            UpdateSongInfo() ;
        }

        public void OnMakeSongFavourite()
        {
            if (playlistInfo == null)
                return ;

            var info = SongInfo ;
            // Disabled songs stay as they are; only Normal and Favourite swap.
            if (info.type == STC2MusicManager.SongType.Favourite)
                info.type = STC2MusicManager.SongType.Normal ;
            else if (info.type == STC2MusicManager.SongType.Normal)
                info.type = STC2MusicManager.SongType.Favourite ;
            
            UpdateSongInfo() ;
        }

        public void OnSelectNextSong()
        {
            if (playlistInfo == null)
                return ;

            // Wraps forward: with 5 songs, index 4 → (4 + 1) % 5 = 0. The modulo divides by Count,
            // so at least one song is required.
            songIndex = (songIndex + 1) % playlistInfo.songs.Count ;
            UpdateSongInfo() ;
        }

        public void OnSelectPrevSong()
        {
            if (playlistInfo == null)
                return ;

            // Wraps backward: index 0 → Count - 1, e.g. 4 with 5 songs.
            songIndex = (songIndex > 0) ? (songIndex - 1) : playlistInfo.songs.Count - 1 ;
            UpdateSongInfo() ;
        }
        
        #endregion
    }
}
