/*
 * Runs the event type picker for a single race. On activation it selects the button matching the
 * event type already set up. Stick input moves the selection with wraparound and updates the
 * description label. Each frame a damped spring slides the background toward an offset that
 * follows the selected index. Confirming writes the chosen event type into the game setup and
 * opens track selection.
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
    public class SingleRaceChooseEventTypeScreen : BaseMenuScreen
    {
        ////////// INSPECTOR PROPERTIES //////////
        #region Inspector

        public UUIKeyButton backButton;
        public UUIKeyButton nextButton;

        public UIEventTypeButton[] eventButtons;

        public TextMeshProUGUI eventTypeLabel;

        public Transform background;

        #endregion


        ////////// PRIVATE PROPERTIES //////////

        public Vector3 bgOffsetFirstSel = new Vector3(0f, 0f, 0f);
        /// <summary>
        /// The background offset is interpolated from bgOffsetFirstSel at the first button to
        /// bgOffsetLastSel at the last, with spring stiffness K and damping rate Damp.
        /// </summary>
        public Vector3 bgOffsetLastSel = new Vector3(0f, 250f, 0f);
        public float bgOffsetSpringK = 10f;
        public float bgOffsetSpringDamp = 5f;
        private Vector3 bgOffsetVel = new Vector3(0f, 0f, 0f);
        private Vector3 targetBgOffset = new Vector3(0f, 0f, 0f);


        /// <summary>
        /// Index into eventButtons of the selected event type; UpdateEventButtons and
        /// UpdateEventTypeDescLabel both read it.
        /// </summary>
        private int eventIndex;


        ////////// PROPERTIES //////////

        public override MenuScreenType Type
        {
            get
            {
                return MenuScreenType.SingleRaceChooseEventType;
            }
        }


        ////////// MONO METHODS //////////

        protected override void Init()
        {
            base.Init();
        }


        ////////// PUBLIC METHODS //////////

        public override void ActivateScreen()
        {
            base.ActivateScreen();

            RaceType currType = GameSetupInfo.Instance.eventSetup.eventType;
            // Every button is cleared first. If several buttons share the setup's event type, the
            // last one wins; if none match, eventIndex keeps its earlier value.
            for (int i = 0; i < eventButtons.Length; ++i)
            {
                eventButtons[i].ForceNotSelected();
                if (eventButtons[i].eventType == currType)
                {
                    eventIndex = i;
                }
            }

            UpdateEventButtons();
        }


        protected override void FinishFadingIn()
        {
            base.FinishFadingIn();
            // Clearing the velocity makes the background start from rest after the fade;
            // targetBgOffset is recomputed every frame in ScreenUpdate anyway.
            bgOffsetVel = new Vector3(0f, 0f, 0f);
            targetBgOffset = bgOffsetFirstSel;
        }

        protected override void UpdateScreenInputs()
        {
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
            {
                // Cooldown for pressing buttons
                return;
            }

            // One action per frame: back, then confirm, then stick down, then stick up; stick
            // moves reset only the move timer, giving the 0.25 second repeat delay.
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
            else if (inputs.leftStickVertical < -0.5f)
            {
                // Stick down moves to the next button and wraps from the last to the first; stick
                // up does the reverse.
                eventIndex = (eventIndex + 1) % eventButtons.Length;
                UpdateEventButtons();
                timeSinceLastMove = 0;
            }
            else if (inputs.leftStickVertical > 0.5f)
            {
                eventIndex = (eventIndex > 0) ? eventIndex - 1 : eventButtons.Length - 1;
                UpdateEventButtons();
                timeSinceLastMove = 0;
            }
        }


        protected override void ScreenUpdate()
        {
            float dt = Time.deltaTime;

            float valueScrollBg = 0f;
            if (eventButtons.Length != 0)
            {
                // Maps the index to 0..1 across the buttons, e.g. with 4 buttons and index 2, the
                // value is 2/3, which with the default offsets gives a target y of about 166.7.
                valueScrollBg = Mathf.Clamp01((float)eventIndex/(float)(eventButtons.Length-1));
            }
            targetBgOffset = Vector3.Lerp(bgOffsetFirstSel, bgOffsetLastSel, valueScrollBg);

            Vector3 currPos = background.localPosition;

            Vector3 currP = targetBgOffset - currPos;

            // The velocity is damped, then pushed by a spring force proportional to the remaining
            // distance, and the position is moved by the new velocity. For example, at dt 0.02 and
            // damping 5 the velocity keeps 90% each frame; the Max stops the factor going negative
            // on long frames.
            float diminishingFactor = Mathf.Max(0f, 1f - dt * bgOffsetSpringDamp);
            bgOffsetVel *= diminishingFactor;

            Vector3 force = currP * bgOffsetSpringK;
            bgOffsetVel += force * dt;
            currPos += bgOffsetVel * dt;

            background.localPosition = currPos;
        }


        ////////// PRIVATE METHODS //////////

        private void UpdateEventButtons()
        {
            for (int i = 0; i < eventButtons.Length; ++i)
            {
                bool selected = (i == eventIndex);
                eventButtons[i].Selected = selected;
            }

            UpdateEventTypeDescLabel();
        }

        private void UpdateEventTypeDescLabel()
        {
            // eventIndex must point at a valid button here; the label shows the localized
            // description of that button's race type.
            RaceType eventType = eventButtons[eventIndex].eventType;
            string name = GameEnums.GetLocalizedRaceTypeDesc(eventType);
            eventTypeLabel.text = name;
        }


        ////////// EVENT METHODS //////////

        public void OnGoToTrackSelection()
        {
            MenuManagerUUI manager = this.manager as MenuManagerUUI;
            manager.PlayAcceptSound();

            // Picking an event type here marks the game as a single race and allows every vehicle
            // class.
            GameSetupInfo.Instance.gameType = GameType.SingleRace;
            GameSetupInfo.Instance.eventSetup.eventType = eventButtons[eventIndex].eventType;
            GameSetupInfo.Instance.eventSetup.validCars = VehicleClass.AllCategories;
            manager.ChangeScreen(MenuScreenType.SingleRaceChooseTrack);
        }

        public void OnGoBackToMenu()
        {
            MenuManagerUUI manager = this.manager as MenuManagerUUI;
            manager.PlayCancelSound();
            manager.ChangeScreen(MenuScreenType.MainMenu);
        }
    }
}
