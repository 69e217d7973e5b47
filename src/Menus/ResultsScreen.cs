/*
 * Shows the end-of-race standings. Column headers are localized once by race type. Each activation
 * fills one row per player in sorted order, highlights the first row belonging to a human player,
 * hides unused rows and shows the buttons allowed for the game type. Controller input is held back
 * for a set time after activation and then mapped onto whichever buttons are visible, and the
 * button handlers hand off to InGameUIManagerUUI.
 */
using UnityEngine;
using UnityEngine.UI;
using Shared;
using Shared.Networking;
using Shared.Menus;
using Shared.Inputs;
using TMPro;

namespace Menus
{
    public class ResultsScreen : BaseInGameScreen
    {
        /// <summary>
        /// Seconds after activation during which controller input is ignored, measured against
        /// timeSinceStart.
        /// </summary>
        public float minTimeToWaitToAllowInputs  = 2f;

        public Vector3 highlightOffset = new Vector3(0, 0, 0);

        public ResultsRowWidget[] rows;

        public Image playerHighlight;

        public TextMeshProUGUI nameTitleLabel = null;
        public TextMeshProUGUI carTitleLabel = null;
        public TextMeshProUGUI bestLapTitleLabel = null;
        public TextMeshProUGUI timeTitleLabel = null;

        // Buttons
        public Button backToMenusButton = null;
        public Button restartRaceButton = null;
        public Button nextButton = null;

        float timeSinceStart = 0f;

        public override InGameScreenType Type => InGameScreenType.ResultsScreen;

        protected override void Init()
        {
            base.Init();

            var raceType = GameSetupInfo.Instance.eventSetup.eventType;

            nameTitleLabel.text = LocalizationManager.Get("NAME");
            carTitleLabel.text = LocalizationManager.Get("CAR");

            // Destruction derby shows cars wrecked and times wrecked. Plain destruction hides the
            // best-lap column and reuses the time column for cars wrecked. All other types show
            // best lap and time.
            switch(raceType)
            {
                case RaceType.DestructionDerby:
                    bestLapTitleLabel.text = LocalizationManager.Get("CARS_WRECKED");
                    timeTitleLabel.text = LocalizationManager.Get("TIMES_WRECKED");
                    break;
                case RaceType.Destruction:
                    bestLapTitleLabel.gameObject.SetActive(false);
                    timeTitleLabel.text = LocalizationManager.Get("CARS_WRECKED");
                    break;
                default:
                    bestLapTitleLabel.text = LocalizationManager.Get("BEST_LAP");
                    timeTitleLabel.text = LocalizationManager.Get("TIME");
                    break;
            }
        }

        public override void ActivateScreen()
        {
            base.ActivateScreen();

            // Reset on every activation, so the input delay restarts each time the screen is
            // shown.
            timeSinceStart = 0f;

            var gameSetupInfo = GameSetupInfo.Instance;

            var playerInfo = gameSetupInfo.results.PlayersSorted;
            var playerRow = -1;

            // Assumes rows has at least as many entries as PlayersSorted. For example, four
            // players fill rows 0 to 3, and the later loop hides the rest.
            for(int i = 0; i < playerInfo.Count; i++)
            {
                var info = playerInfo[i];

                // A negative playerIndex has no setup entry, so it is treated as Invalid and can
                // never be highlighted.
                var playerInputType = info.playerIndex >= 0 ? gameSetupInfo.players[info.playerIndex].inputType : InputType.Invalid;

                rows[i].gameObject.SetActive(true);

                rows[i].FillInfo(info);

                // The playerRow < 0 test keeps only the first match, so with several humans only
                // the best-placed one is highlighted. AI and Invalid rows are skipped.
                if (playerRow < 0 && playerInputType != InputType.Invalid && playerInputType != InputType.AI)
                {
                    playerRow = i;
                }
            }

            // Set the highlight on the correct row
            if (playerHighlight != null)
            {
                if (playerRow >= 0)
                {
                    playerHighlight.gameObject.SetActive(true);
                    playerHighlight.transform.localPosition = rows[playerRow].transform.localPosition + highlightOffset;
                }
                else
                {
                    playerHighlight.gameObject.SetActive(false);
                }
            }

            // Deactivate rest of the rows
            for (int i = playerInfo.Count; i < rows.Length; i++)
            {
                rows[i].gameObject.SetActive(false);
            }

            // Online allows only going back to menus, career only moving on, and other game types
            // both restarting and going back.
            switch(GameSetupInfo.Instance.gameType)
            {
                case GameType.Online:
                    restartRaceButton.gameObject.SetActive(false);
                    backToMenusButton.gameObject.SetActive(true);
                    nextButton.gameObject.SetActive(false);
                    break;
                case GameType.Career:
                    restartRaceButton.gameObject.SetActive(false);
                    backToMenusButton.gameObject.SetActive(false);
                    nextButton.gameObject.SetActive(true);
                    break;
                default:
                    restartRaceButton.gameObject.SetActive(true);
                    backToMenusButton.gameObject.SetActive(true);
                    nextButton.gameObject.SetActive(false);
                    break;
            }
        }

        protected override void ScreenUpdate()
        {
            float dt = UnityEngine.Time.deltaTime;

            timeSinceStart += dt;
        }

        protected override void UpdateScreenInputs()
        {
            // Input is ignored until the press cooldown, a quarter second since the last move, and
            // minTimeToWaitToAllowInputs since activation have all passed.
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f || timeSinceStart < minTimeToWaitToAllowInputs)
            {
                return;
            }

            // Buttons are checked in priority order B, Y, A, each only when its button is visible,
            // so a hidden button can't be triggered. B reacts on release, while Y and A react on
            // press.
            if (inputs.bJustReleased && backToMenusButton.gameObject.activeInHierarchy)
            {
                FakeButtonClick(backToMenusButton);
                timeSinceLastPress = 0f;
            }
            else if (inputs.yPressed && restartRaceButton.gameObject.activeInHierarchy)
            {
                FakeButtonClick(restartRaceButton);
                timeSinceLastPress = 0f;
            }
            else if (inputs.aPressed && nextButton.gameObject.activeInHierarchy)
            {
                FakeButtonClick(nextButton);
                timeSinceLastPress = 0f;
            }
        }

        // Buttons
        public void OnGoBackToMenus()
        {
            var inGameManager = manager as InGameUIManagerUUI;
            inGameManager.GoBackToMenu();
        }

        public void OnRestartRace()
        {
            // The menu manager is responsible for doing whatever is needed
            var inGameManager = manager as InGameUIManagerUUI;
            inGameManager.RestartRace();
        }

        public void OnGoToCupProgressScreen()
        {
            var inGameManager = manager as InGameUIManagerUUI;
            inGameManager.ChangeScreen(InGameScreenType.CareerProgressScreen);
        }
    }
}
