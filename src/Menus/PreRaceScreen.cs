/*
 * Fills the pre-race screen with a localized title and description for the event type. Offline it
 * shows a press-to-start prompt; online it shows a countdown of the seconds left waiting for other
 * players, read each frame from the race manager's pre-race state.
 */
using Shared.Menus;
using TMPro;

namespace Menus
{
    public class PreRaceScreen : BaseInGameScreen
    {
        public TextMeshProUGUI eventTypeTitle = null;
        public TextMeshProUGUI eventTypeDesc = null;

        public Shared.Menus.UUILabelWithButton pressAToStartLabel;
        public TextMeshProUGUI onlineTimeLeftWaitingLabel = null;

        bool isOnline = false;

        RaceManager raceMgr = null;

        public override InGameScreenType Type => InGameScreenType.PreRaceScreen;

        public override void ActivateScreen()
        {
            base.ActivateScreen();

            // Looks up the race manager on every activation, falling back to a scene search when
            // ObjectTracker has none. ScreenUpdate relies on it in online games.
            raceMgr = Shared.ObjectTracker.GetObject<RaceManager>();

            if (raceMgr == null)
            {
                raceMgr = UnityEngine.Object.FindObjectOfType<RaceManager>();
            }

            var gameSetupInfo = GameSetupInfo.Instance;

            // Set the race title label
            switch (gameSetupInfo.eventSetup.eventType)
            {
                // Event types not listed in this switch leave whatever text the labels already
                // held.
                case RaceType.BattleRace:
                    eventTypeTitle.text = LocalizationManager.Get("BATTLE_RACE");
                    eventTypeDesc.text = LocalizationManager.Get("BATTLE_RACE_DESC");
                    break;
                case RaceType.NormalRace:
                    eventTypeTitle.text = LocalizationManager.Get("RACE_TITLE");
                    eventTypeDesc.text = LocalizationManager.Get("RACE_DESC");
                    break;
                case RaceType.Elimination:
                    eventTypeTitle.text = LocalizationManager.Get("ELIMINATION_TITLE");
                    eventTypeDesc.text = LocalizationManager.Get("ELIMINATION_DESC");
                    break;
                case RaceType.TimeTrial:
                    eventTypeTitle.text = LocalizationManager.Get("TIME_TRIAL_TITLE");
                    eventTypeDesc.text = LocalizationManager.Get("TIME_TRIAL_DESC");
                    break;
                case RaceType.DestructionDerby:
                    eventTypeTitle.text = LocalizationManager.Get("DESTRUCTION_DERBY_TITLE");
                    eventTypeDesc.text = LocalizationManager.Get("DESTRUCTION_DERBY_DESC");
                    break;
                case RaceType.Destruction:
                    eventTypeTitle.text = LocalizationManager.Get("DESTRUCTION_TITLE");
                    eventTypeDesc.text = LocalizationManager.Get("DESTRUCTION_DESC");
                    break;
                case RaceType.DeathRace:
                    eventTypeTitle.text = LocalizationManager.Get("DEATH_RACE_TITLE");
                    eventTypeDesc.text = LocalizationManager.Get("DEATH_RACE_DESC");
                    break;
            }

            isOnline = gameSetupInfo.gameType == GameType.Online;
            // Online games replace the description with a waiting message and swap the start
            // prompt for the countdown label.
            if (isOnline)
            {
                eventTypeDesc.text = LocalizationManager.Get("WAITING_FOR_OTHER_PLAYERS");
                pressAToStartLabel.gameObject.SetActive(false);
                onlineTimeLeftWaitingLabel.gameObject.SetActive(true);
            }
            else
            {
                pressAToStartLabel.gameObject.SetActive(true);
                onlineTimeLeftWaitingLabel.gameObject.SetActive(false);
            }
        }

        protected override void ScreenUpdate()
        {
            // Offline games have no countdown, so nothing updates here.
            if (isOnline)
            {
                var preRaceState = raceMgr.StateMachine.GetState<PreRaceState>(0);
                // Rounds up and clamps at zero: 3.2 seconds left shows 4, and -0.5 shows 0.
                var seconds = UnityEngine.Mathf.Max(0, UnityEngine.Mathf.CeilToInt(preRaceState.TimeLeftWaitingForPlayers));

                // The label text is rewritten only when the whole-second value changes, not every
                // frame.
                if (seconds != secondsLeft)
                {
                    onlineTimeLeftWaitingLabel.text = seconds.ToString();
                    secondsLeft = seconds;
                }
            }
        }

        /// <summary>
        /// Starts at -1, which no clamped value can equal, so the first online update always writes
        /// the label.
        /// </summary>
        int secondsLeft = -1;
    }
}
