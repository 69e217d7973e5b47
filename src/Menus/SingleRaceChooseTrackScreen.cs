/*
 * Runs track setup for a single race. A child TrackSelectorWidget chooses the track, and this
 * screen cycles the lap count and difficulty and shows them on button labels. Init caches the
 * widget and labels and subscribes to track changes, which reset the laps to the track default.
 * Confirming writes the level, laps and difficulty into the shared game setup, creates the event's
 * players and opens vehicle selection.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Rewired;
using UnityEngine.SceneManagement;
using Shared;
using Shared.Menus;

namespace Menus
{
    public class SingleRaceChooseTrackScreen : BaseMenuScreen
    {
        ////////// INSPECTOR PROPERTIES //////////
        #region Inspector

        public UUIKeyButton backButton;
        public UUIKeyButton nextButton;
        public UUIKeyButton numLapsButton;
        public UUIKeyButton difficultyButton;

        #endregion


        ////////// PRIVATE PROPERTIES //////////

        private TrackSelectorWidget trackSelectionWidget;

        /// <summary>
        /// NumLapsType.Default means the selected track's own lap count; for other values the
        /// enum's integer value is shown as the lap count.
        /// </summary>
        private NumLapsType numLaps;

        private TextMeshProUGUI numLapsButtonLabel;
        private TextMeshProUGUI difficultyButtonLabel;

        private DifficultyType difficulty = DifficultyType.Medium;


        ////////// PROPERTIES //////////

        public override MenuScreenType Type
        {
            get
            {
                return MenuScreenType.SingleRaceChooseTrack;
            }
        }


        ////////// MONO METHODS //////////

        protected override void Init()
        {
            base.Init();

            // The selector is found even while inactive, and its labels are cached once here;
            // ActivateScreen and the label updates depend on these references.
            trackSelectionWidget = GetComponentInChildren<TrackSelectorWidget>(true);
            numLapsButtonLabel = numLapsButton.GetComponentInChildren<TextMeshProUGUI>();
            difficultyButtonLabel = difficultyButton.GetComponentInChildren<TextMeshProUGUI>();

            trackSelectionWidget.TrackSelectionChanged   += OnTrackSelectionChanged;
        }


        ////////// PUBLIC METHODS //////////

        public override void ActivateScreen()
        {
            base.ActivateScreen();
            Manager.MenuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.InitialScene);

            GameSetupInfo currSetup = GameSetupInfo.Instance;
            numLaps = currSetup.eventSetup.numLaps;
            UpdateNumLapsButtonLabel();

            // Laps and difficulty are loaded from the current event setup so returning to this
            // screen shows the earlier choices.
            this.difficulty = currSetup.eventSetup.difficulty;
            UpdateDifficultyLabel();

            // The lap button is hidden for destruction derby events, which are the only type where
            // it is hidden.
            bool shouldShowNumLaps = (currSetup.eventSetup.eventType != RaceType.DestructionDerby);
            numLapsButton.gameObject.SetActive(shouldShowNumLaps);
        }
        

        protected override void UpdateScreenInputs()
        {
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
            {
                // Cooldown for pressing buttons
                return;
            }

            // One action per frame: back, then confirm, then Y for laps, then X for difficulty,
            // each through a fake click on the matching button.
            if (inputs.backPressed || inputs.bJustReleased)
            {
                FakeButtonClick(backButton.Button);
                timeSinceLastPress = 0;
            }
            else if (inputs.aPressed)
            {
                FakeButtonClick(nextButton.Button);
                timeSinceLastPress = 0;
            }
            else if (inputs.yPressed)
            {
                FakeButtonClick(numLapsButton.Button);
                timeSinceLastPress = 0;
            }
            else if (inputs.xPressed)
            {
                FakeButtonClick(difficultyButton.Button);
                timeSinceLastPress = 0;
            }
        }


        ////////// PRIVATE METHODS //////////

        private void UpdateNumLapsButtonLabel()
        {
            int displayNumLaps;
            // With Default the label shows the track's numLapsByDefault, so the text changes with
            // the selected track.
            if (numLaps == NumLapsType.Default)
            {
                displayNumLaps = trackSelectionWidget.SelectedTrack.numLapsByDefault;
            }
            else
            {
                displayNumLaps = (int)numLaps;
            }

            string text = string.Format(LocalizationManager.Get("LAPS_NUM_"), displayNumLaps);
            numLapsButtonLabel.text = text;
        }

        private void UpdateDifficultyLabel()
        {
            // The localization key is the upper-cased enum name, e.g. Medium becomes "MEDIUM".
            string text = LocalizationManager.Get(difficulty.ToString().ToUpper());
            difficultyButtonLabel.text = text;
        }


        ////////// EVENT METHODS //////////

        public void OnGoToCarSelection()
        {
            MenuManagerUUI manager = this.manager as MenuManagerUUI;
            manager.PlayAcceptSound();

            GameSetupInfo setup = GameSetupInfo.Instance;
            TrackInfo track = trackSelectionWidget.SelectedTrack;
            setup.levelName = track.sceneName;
            setup.eventSetup.numLaps = this.numLaps;
            setup.eventSetup.difficulty = difficulty;
            // Players are created only after the level, laps and difficulty are written into the
            // setup.
            setup.CreatePlayersForEvent();

            manager.ChangeScreen(MenuScreenType.SingleRaceChooseVehicle);
        }

        public void OnGoBackToMenu()
        {
            MenuManagerUUI manager = this.manager as MenuManagerUUI;
            manager.PlayCancelSound();
            manager.ChangeScreen(MenuScreenType.SingleRaceChooseEventType);
        }

        public void OnChangeNumLaps()
        {
            int numLapsOptions = (int)NumLapsType.Count;

            // On a one-lap track, Default already shows 1 lap, so the next press jumps straight to
            // Two; otherwise the value steps forward and wraps through every NumLapsType value
            // before Count.
            bool useDefaultLaps = numLaps == NumLapsType.Default;
            bool singleLapTrack = trackSelectionWidget.SelectedTrack.numLapsByDefault == 1;
            if (useDefaultLaps && singleLapTrack)
            {
                numLaps = NumLapsType.Two;
            }
            else
            {
                int value = (int)numLaps;
                value = (value + 1) % numLapsOptions;
                numLaps = (NumLapsType)value;
            }

            UpdateNumLapsButtonLabel();
        }

        public void OnTrackSelectionChanged(TrackSelectorWidget widget)
        {
            // Any track change goes back to the new track's default lap count.
            numLaps = NumLapsType.Default;
            UpdateNumLapsButtonLabel();
        }

        public void OnChangeDifficulty()
        {
            // Cycles through the difficulties before Count and wraps back to the first value.
            int value = (int)difficulty;
            int numDifficulties = (int)DifficultyType.Count;
            value = (value + 1) % numDifficulties;
            difficulty = (DifficultyType)value;
            UpdateDifficultyLabel();
        }
    }
}
