/*
 * Shows either a countdown to the next elimination or the name of the last eliminated player,
 * switching through a small state machine. Callers push values: ShowTimeLeftForNextElimination as
 * the countdown runs, and ShowLastEliminatedPlayer when someone is out. The elimination message
 * stays for timeToShowPlayerEliminated seconds, fades over fadeOutTime, and then hides itself.
 */
using UnityEngine;
using TMPro;
using Shared.Menus;

namespace Menus
{
	//Shows next player elimination countdown or last player eliminated
	public class EliminationInfoWidget : MonoBehaviour 
	{
		public enum State
		{
			Hidden,
			ShowingTimeLeft,
			ShowingLastElimination,

			Count
		}

		public TextMeshProUGUI infoLabel;
		public TextMeshProUGUI timeLeftLabel;

		public float timeToShowPlayerEliminated = 4;
		public float fadeOutTime = 1;

		/// <summary>
		/// Last whole-second value written to timeLeftLabel. It starts at -1 so the first countdown
		/// call always writes the label.
		/// </summary>
		private int secondsLeft = -1;

		private float timeLeft;
		private State state;

		private float timer;
	
		void Start () 
		{
			infoLabel.gameObject.SetActive(false);
			timeLeftLabel.gameObject.SetActive(false);
		}
		
		void Update ()
		{
			float dt = Time.deltaTime;

			switch(state)
			{
			case State.ShowingTimeLeft:
				{

				}
				break;

			case State.ShowingLastElimination:
				{
					timer += dt;
					// With the defaults of 4 and 1, the label is fully visible for 4 s, fades
					// linearly to 0 by 5 s, and is then hidden. For example, a timer of 4.5 gives
					// alpha 0.5.
					if (timer >= (timeToShowPlayerEliminated + fadeOutTime))
					{
						HideEliminationInfo();
					}
					else if(timer >= timeToShowPlayerEliminated)
					{
						float tA = 1.0f - (timer - timeToShowPlayerEliminated) / fadeOutTime;
						infoLabel.alpha = tA;
					}
				}
				break;
			}
		}

		public void ShowTimeLeftForNextElimination(float timeLeft)
		{
			if (state != State.ShowingTimeLeft)
			{
				state = State.ShowingTimeLeft;
				infoLabel.text = LocalizationManager.Get("NEXT_PLAYER_ELIMINATED_IN");
				infoLabel.alpha = 1;
				infoLabel.gameObject.SetActive(true);
				timeLeftLabel.gameObject.SetActive(true);
			}

            this.timeLeft = timeLeft;

			// Rounding up means 2.3 s shows "3". The label text is only rewritten when this whole
			// number changes.
			int secondsLeft = Mathf.CeilToInt(timeLeft);
			if (secondsLeft != this.secondsLeft)
			{
				this.secondsLeft = secondsLeft;

				timeLeftLabel.text = secondsLeft.ToString();
			}
		}

		public void ShowLastEliminatedPlayer(string playerName)
		{
			// Repeated calls while the message is already showing only replace the name; the timer
			// is not restarted.
			if (state != State.ShowingLastElimination)
			{
				state = State.ShowingLastElimination;

				timer = 0;
				infoLabel.alpha = 1;
				infoLabel.gameObject.SetActive(true);
				timeLeftLabel.gameObject.SetActive(false);
			}

			string locStr = LocalizationManager.Get("PLAYER_HAS_BEEN_ELIMINATED");
			infoLabel.text = string.Format(locStr, playerName); 
		}

		public void HideEliminationInfo()
		{
			state = State.Hidden;
			// Alpha is restored to 1 so the next message starts opaque even if it was hidden
			// mid-fade.
			infoLabel.alpha = 1;
			infoLabel.gameObject.SetActive(false);
			timeLeftLabel.gameObject.SetActive(false);
		}
	}
}
