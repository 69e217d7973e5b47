/*
 * Shows a whole-second countdown to returning to the menus once the race has finished and the
 * finished state's timer is active; otherwise both labels are hidden.
 */
using UnityEngine;
using TMPro;
using Shared;

namespace Menus
{
    public class TimeLeftToGoToMenuWidget : MonoBehaviour
    {
        public TextMeshProUGUI infoLabel;
        public TextMeshProUGUI timeLeftLabel;

        private RaceManager raceMgr;
        private int secondsLeft = -1;

        void Start()
        {
            // Prefers the RaceManager registered with ObjectTracker and searches the scene only if
            // none is tracked.
            raceMgr = ObjectTracker.GetObject<RaceManager>();
            if (raceMgr == null)
            {
                raceMgr = (RaceManager)GameObject.FindObjectOfType(typeof(RaceManager));
            }

            infoLabel.gameObject.SetActive(false);
            timeLeftLabel.gameObject.SetActive(false);
        }

        void Update()
        {
            int newSecondsLeft = this.secondsLeft;

            bool active = false;
            if (raceMgr.CurrState == RaceState.RaceFinished)
            {
                RaceFinishedState raceFinishedState = raceMgr.StateMachine.GetState<RaceFinishedState>((int)RaceState.RaceFinished);
                if (raceFinishedState != null)
                {
                    active = raceFinishedState.TimerToGoToMenusActive;
                    // Rounds up, so 2.1 s left shows 3.
                    newSecondsLeft = Mathf.CeilToInt(raceFinishedState.TimeToGoToMenus);
                }
            }

            infoLabel.gameObject.SetActive(active);
            timeLeftLabel.gameObject.SetActive(active);
            // The text is rebuilt only when the whole-second value changes, and negative values
            // are shown as 0.
            if (active == true && this.secondsLeft != newSecondsLeft)
            {
                this.secondsLeft = Mathf.Max(0, newSecondsLeft);
                timeLeftLabel.text = this.secondsLeft.ToString();
            }
        }
    }
}
