/*
 * Runs the options menu. It has two subscreens, gameplay (audio volumes and language) and graphics
 * (resolution, fullscreen, motion blur, ambient occlusion), and shoulder buttons, triggers or the
 * prev/next buttons cycle between them. Activation reads the stored settings into the widgets and
 * local flags. Audio and language edits go straight into the user options, which both exit paths
 * save. Graphics edits stay in this screen's fields until OnApplyChanges writes them to
 * GraphicsOptions. OptionsSubScreen instances add and remove their widgets and labels in the
 * shared iterativeWidgets and labels lists as they are shown or hidden.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Shared;
using Shared.Menus;


namespace Menus
{
    public class OptionsScreen : BaseMenuScreen
    {
        ////////// CONSTANTS //////////

        public enum SubscreenType
        {
            Gameplay,
            Graphics,

            /// <summary>
            /// Count is not a real subscreen; Init uses it to size the subscreens array, so a new
            /// subscreen must be added before it.
            /// </summary>
            Count
        }


        ////////// INSPECTOR PROPERTIES //////////
        #region Inspector

        [Header("Subscreens")]
        public OptionsSubScreen gameplayOptions;
        public OptionsSubScreen graphicsOptions;

        [Header("Generic")]
        public TextMeshProUGUI subscreenLabel;
        public Button applyButton;
        public UUIKeyButton prevSubscreenButton;
        public UUIKeyButton nextSubscreenButton;

        // GAMEPLAY
        [Header("Gameplay Options")]
        public Slider sfxSlider;
        public Slider musicSlider;
        public TextMeshProUGUI languageButtonLabel;

        // GRAPHICS
        [Header("Graphics Options")]
        public Button resolutionButton;
        public TextMeshProUGUI resolutionButtonLabel;
        public Toggle fullscreenCheckbox;
        public Toggle motionBlurCheckbox;
        public Toggle ambientOcclusionCheckbox;

        #endregion


        ////////// PRIVATE PROPERTIES //////////

        internal List<TextMeshProUGUI> labels = new List<TextMeshProUGUI>();

        /// <summary>
        /// Holds only the distinct 16:9 resolutions from GetResolutionsArray, and
        /// currResolutionIndex points into it; while the list is empty, the resolution code leaves
        /// the label and graphics settings alone.
        /// </summary>
        private Resolution[] resolutions;
        private int currResolutionIndex;

        private bool isFullscreen;
        private bool enableAntialiasing;
        private bool enableMotionBlur;
        private bool enableAmbientOcclusion;

        // SUBSCREEN
        private OptionsSubScreen[] subscreens;
        /// <summary>
        /// Index into subscreens of the subscreen on display; SetSubscreen and UpdateSubscreenLabel
        /// read it, so it must be set before they run.
        /// </summary>
        private int currSubscreen;


        ////////// PROPERTIES //////////

        public override MenuScreenType Type
        {
            get
            {
                return MenuScreenType.OptionsScreen;
            }
        }


        ////////// MONO METHODS //////////

        protected override void Init()
        {
            // The array slots follow the SubscreenType values, so index 0 is gameplay and index 1
            // is graphics.
            base.Init();

            subscreens = new OptionsSubScreen[(int)SubscreenType.Count];
            subscreens[(int)SubscreenType.Gameplay] = gameplayOptions;
            subscreens[(int)SubscreenType.Graphics] = graphicsOptions;
        }


        ////////// PUBLIC METHODS //////////

        public override void ActivateScreen()
        {
            base.ActivateScreen();

            ObjectTracker.GetObject<MenuBackground>().ChangeCameraPosition(MenuBackground.BackgroundScene.InitialScene);

            // Update audio options
            OptionsInfo opts = GameSetupInfo.Instance.UserInfo.OptionsInfo;
            // The sliders are loaded from the stored options each time the screen opens, so
            // unsaved slider positions from an earlier visit are dropped.
            musicSlider.value = opts.MusicVolume;
            sfxSlider.value = opts.SFXVolume;
            UpdateLanguageButtonLabel();

            // Update subscreens
            currSubscreen = 0;
            // Showing gameplay and hiding every other subscreen also rebuilds the focusable widget
            // list to hold gameplay controls only; the apply button is then hidden because it
            // belongs to the graphics page.
            for (int i = 0; i < subscreens.Length; ++i)
            {
                if (i == (int)SubscreenType.Gameplay)
                {
                    subscreens[i].ShowSubscreen();
                }
                else
                {
                    subscreens[i].HideSubscreen();
                }
            }
            applyButton.gameObject.SetActive(false);

            // Update graphics options
            GraphicsOptions graphics = GraphicsOptions.Instance;
            // The graphics flags are copied from GraphicsOptions, but fullscreen is read from the
            // live Screen state instead.
            enableAntialiasing = graphics.UseAntialiasing;
            enableMotionBlur = graphics.UseMotionBlur;
            enableAmbientOcclusion = graphics.UseAmbientOcclusion;
            resolutionButtonLabel.gameObject.SetActive(true);
            resolutionButton.gameObject.SetActive(true);
            fullscreenCheckbox.gameObject.SetActive(true);

            isFullscreen = Screen.fullScreen;
            resolutions = GetResolutionsArray();
            int currWidth = Screen.width;
            int currHeight = Screen.height;

            // Selects the entry matching the current window size; if none matches,
            // currResolutionIndex keeps the value it already had.
            for (int i = 0; i < resolutions.Length; ++i)
            {
                if (currWidth == resolutions[i].width && currHeight == resolutions[i].height)
                {
                    currResolutionIndex = i;
                    break;
                }
            }
            
            // The checkboxes are set after the fields so the widgets show the values loaded above.
            UpdateResolutionButton();
            fullscreenCheckbox.isOn = isFullscreen;
            motionBlurCheckbox.isOn = enableMotionBlur;
            ambientOcclusionCheckbox.isOn = enableAmbientOcclusion;
        }

        protected override void FinishFadingIn()
        {
            base.FinishFadingIn();

            // After the fade-in the subscreens are reset again: every subscreen from index 1 on is
            // hidden, then gameplay is shown through SetSubscreen so the title and apply button
            // match index 0.
            currSubscreen = 0;

            for (int i = 1; i < subscreens.Length; ++i)
            {
                subscreens[i].HideSubscreen();
            }

            SetSubscreen(subscreens[(int)SubscreenType.Gameplay]);
        }

        /// <summary>
        /// Only one action is handled per frame, in this order: back, then apply, then previous
        /// subscreen, then next subscreen. A trigger counts once it is pressed past half its
        /// travel.
        /// </summary>
        protected override void UpdateScreenInputs()
        {
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
            {
                // Cooldown for pressing buttons
                return;
            }

            if (inputs.backPressed || inputs.bJustReleased)
            {
                OnGoBackToMenu();
                timeSinceLastPress = 0f;
            }
            else if (inputs.xJustReleased)
            {
                // X only applies on the graphics page, but the press timer is reset on either
                // page, so X on the gameplay page still starts a cooldown.
                if (currSubscreen == (int)SubscreenType.Graphics)
                {
                    OnApplyChanges();
                }
                timeSinceLastPress = 0f;
            }
            else if (inputs.leftShoulder || inputs.leftTrigger > 0.5f)
            {
                // Subscreen changes go through fake clicks on the prev/next buttons, so the pad
                // and the mouse run the same handlers, OnPrevSubScreen and OnNextSubScreen.
                FakeButtonClick(prevSubscreenButton.Button);
                timeSinceLastPress = 0f;
            }
            else if (inputs.rightShoulder || inputs.rightTrigger > 0.5f)
            {
                FakeButtonClick(nextSubscreenButton.Button);
                timeSinceLastPress = 0f;
            }
        }

        /// <summary>
        /// The labels list is kept parallel to iterativeWidgets, so a widget at index i tints the
        /// label at index i. Widgets with no matching label, or not in the list at all, get no
        /// tint.
        /// </summary>
        public override void FocusControl(GameObject obj, bool focus)
        {
            base.FocusControl(obj, focus);

            int index = System.Array.IndexOf(iterativeWidgets, obj);
            if (index >= 0 && index < labels.Count)
            {
                // A focused label is drawn black and an unfocused one light grey (192/255, about
                // 0.75 per channel).
                float color = focus ? 0f : 192f/255f;
                labels[index].color = new Color(color, color, color);
            }
        }


        ////////// PRIVATE METHODS //////////

        private Resolution[] GetResolutionsArray()
        {
            // Keeps only 16:9 resolutions, each width and height pair only once. Entries that
            // differ only in refresh rate collapse to the first one Screen.resolutions lists. The
            // method also writes the filtered array into the resolutions field.
            resolutions = Screen.resolutions;

            // The bounds are 16/9 (about 1.7778) plus or minus 0.01. For example, 1920x1080
            // (1.7778) and 1366x768 (1.7786) pass, while 1280x1024 (1.25) is dropped.
            float minRatio16_9 = 1.7677778f;
            float maxRatio16_9 = 1.7877778f;

            List<Resolution> validResolutions = new List<Resolution>(resolutions.Length);

            for (int i = 0; i < resolutions.Length; ++i)
            {
                Resolution res = resolutions[i];
                float aspectRatio = (float)res.width/(float)res.height;
                bool add = minRatio16_9 <= aspectRatio && aspectRatio <= maxRatio16_9;

                // Linear duplicate check against everything already kept; the loop stops at the
                // first pair with the same width and height.
                for (int j = 0; add && j < validResolutions.Count; ++j)
                {
                    Resolution other = validResolutions[j];
                    add = add && (res.width != other.width || res.height != other.height);
                }

                if (add)
                {
                    validResolutions.Add(res);
                }
            }

            resolutions = validResolutions.ToArray();
            return resolutions;
        }

        /// <summary>
        /// Callers hide the old subscreen and update currSubscreen before calling this, because the
        /// title and the apply button are both chosen from currSubscreen, not from the subscreen
        /// passed in.
        /// </summary>
        private void SetSubscreen(OptionsSubScreen subscreen)
        {
            subscreen.ShowSubscreen();
            UpdateSubscreenLabel();
            // Show apply button only for graphics subscreen
            bool showApplyButton = currSubscreen == (int)SubscreenType.Graphics;
            // Graphics edits only take effect through OnApplyChanges, so the apply button is shown
            // only on the graphics page.
            applyButton.gameObject.SetActive(showApplyButton);
        }

        private void UpdateSubscreenLabel()
        {
            // nonLocTitle holds a localization key that is looked up each time, so after a
            // language change this method refreshes the title in the new language.
            string text = LocalizationManager.Get(subscreens[currSubscreen].nonLocTitle);
            subscreenLabel.text = text;
        }

        private void UpdateLanguageButtonLabel()
        {
            if (languageButtonLabel != null)
            {
                // Reads the localized name of the current language from the LANGUAGE_TRANSLATED
                // key; the null check lets the screen run without a language label assigned.
                string currLang = LocalizationManager.Get("LANGUAGE_TRANSLATED");
                languageButtonLabel.text = currLang;
            }
        }

        private void UpdateResolutionButton()
        {
            // An empty resolution list leaves the label text unchanged.
            if (resolutions.Length == 0)
            {
                return;
            }

            Resolution res = resolutions[currResolutionIndex];
            string text = res.width + " x " + res.height;
            resolutionButtonLabel.text = text;
        }

        private void UpdateGraphicsOptions()
        {
            // When there is no 16:9 resolution, nothing is saved, including the fullscreen, motion
            // blur and ambient occlusion flags.
            if (resolutions.Length != 0)
            {
                Resolution currRes = resolutions[currResolutionIndex];

                // Save new graphics options
                GraphicsOptions opts = GraphicsOptions.Instance;
                opts.ScreenHeight = currRes.height;
                opts.ScreenWidth = currRes.width;
                opts.Fullscreen = isFullscreen;
                opts.UseMotionBlur = enableMotionBlur;
                opts.UseAmbientOcclusion = enableAmbientOcclusion;
                // Every setting is saved first. Apply is then called only when the chosen
                // resolution differs from Screen.currentResolution or the fullscreen flag differs
                // from Screen.fullScreen, so changing only motion blur or ambient occlusion is
                // saved without calling Apply.
                opts.Save();

                // Apply graphics immediately if a parameter changed
                bool needsResUpdate =
                        currRes.width != Screen.currentResolution.width ||
                        currRes.height != Screen.currentResolution.height;
                bool needsFullscreenUpdate = (Screen.fullScreen != isFullscreen);
                if (needsResUpdate || needsFullscreenUpdate)
                {
                    opts.Apply();
                }
            }
        }


        ////////// EVENT METHODS //////////

        public void OnGoBackToMenu()
        {
            // Going back saves the user info, which holds the volume and language edits already
            // written into it, but the pending graphics fields are dropped.
            manager.PlayCancelSound();
            
            BaseUserInfo.Save(GameSetupInfo.Instance.userInfo, null);
            manager.ChangeScreen(MenuScreenType.MainMenu);
         }

        public void OnApplyChanges()
        {
            manager.PlayAcceptSound();

            // User info is saved before the graphics options are written and applied, so both the
            // audio and language changes and the graphics changes are kept.
            BaseUserInfo.Save(GameSetupInfo.Instance.userInfo, null);

            UpdateGraphicsOptions();
            manager.ChangeScreen(MenuScreenType.MainMenu);
        }

        public void OnResolutionClick()
        {
            if (resolutions.Length != 0)
            {
                // Steps forward through the filtered resolutions and wraps from the last entry to
                // the first, e.g. with 5 entries, index 4 goes to 0.
                currResolutionIndex = (currResolutionIndex + 1) % resolutions.Length;
                if (currResolutionIndex < 0)
                {
                    currResolutionIndex = 480;
                }
                else if (currResolutionIndex == 16)
                {
                    currResolutionIndex = 0;
                }

                UpdateResolutionButton();
            }
        }

        /// <summary>
        /// Checkbox handlers only copy the toggle state into the pending fields; nothing reaches
        /// GraphicsOptions until OnApplyChanges.
        /// </summary>
        public void OnWindowed()
        {
            isFullscreen = fullscreenCheckbox.isOn;
        }

		public void OnEnableDoF()
		{
		}

        public void OnEnableMotionBlur()
        {
			enableMotionBlur = motionBlurCheckbox.isOn;
        }

        public void OnEnableAmbientOcclusion()
        {
            enableAmbientOcclusion = ambientOcclusionCheckbox.isOn;
        }

        /// <summary>
        /// Moves the language to the next entry in KnownLanguages, wrapping around and skipping
        /// "JAPANESE", then refreshes every localized text on this screen.
        /// </summary>
        public void OnLanguageChange()
        {
            LocalizationManager manager = LocalizationManager.Instance;

            string[] langs = manager.KnownLanguages;
            if (langs.Length == 0)
            {
                return;
            }

            string prevLang = manager.Language;
            // If the current language is not in the list, IndexOf returns -1, and adding 1 selects
            // the first language.
            int index = System.Array.IndexOf(langs, prevLang);
            index = (index + 1) % langs.Length;

            // Skip Japanese
            string currLang = langs[index];
            while (currLang == "JAPANESE")
            {
                index = (index + 1) % langs.Length;
                currLang = langs[index];
            }

            // The choice is written to the user options only, and is saved on disk by either exit
            // handler.
            GameSetupInfo.Instance.UserInfo.optionsInfo.Language = langs[index];
            UpdateLanguageButtonLabel();

            // Update subscreens
            UpdateSubscreenLabel();
            // Passing true includes inactive children, so the hidden subscreen is also relocalized
            // and is already in the new language when it is shown.
            UUILocalize[] localizeComps = GetComponentsInChildren<UUILocalize>(true);
            foreach (UUILocalize loc in localizeComps)
            {
                loc.LocalizeWidget();
            }
        }

        /// <summary>
        /// Slider callbacks write straight into the user options; the values are saved on disk when
        /// the player leaves through back or apply.
        /// </summary>
        public void OnSFXVolumeChanged()
        {
            float volume = sfxSlider.value;
            GameSetupInfo.Instance.userInfo.optionsInfo.SFXVolume = volume;
        }

        public void OnMusicVolumeChanged()
        {
            float volume = musicSlider.value;
            GameSetupInfo.Instance.userInfo.optionsInfo.MusicVolume = volume;
        }


        /// <summary>
        /// Wraps backwards, e.g. from gameplay (0) to the last subscreen (graphics, 1). The old
        /// subscreen is hidden before the new one is shown so the focus lists hold only the visible
        /// controls.
        /// </summary>
        public void OnPrevSubScreen()
        {
            subscreens[currSubscreen].HideSubscreen();

            currSubscreen--;
            if (currSubscreen < 0)
            {
                currSubscreen = subscreens.Length - 1;
            }

            SetSubscreen(subscreens[currSubscreen]);
        }
        
        public void OnNextSubScreen()
        {
            subscreens[currSubscreen].HideSubscreen();

            // The pre-increment runs before the modulo, so with two subscreens graphics (1)
            // becomes 2 % 2 = 0, gameplay.
            currSubscreen = ++currSubscreen % subscreens.Length;

            SetSubscreen(subscreens[currSubscreen]);
        }
    }
}
