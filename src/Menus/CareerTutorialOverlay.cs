/*
 * Shows one tutorial message panel at a time over the career menus and closes it when A is
 * pressed. ShowTutorialOverlay activates the chosen panel and the overlay object and stores a
 * callback. HideTutorialOverlay hides every panel and the overlay, then invokes that callback
 * once. The panel array is indexed by the TutorialType values and is built in Init, either at
 * Start or on the first show.
 */
using UnityEngine;

using Shared.Inputs;
using Rewired;

namespace Menus
{
	public class CareerTutorialOverlay : MonoBehaviour
	{
		public enum TutorialType
		{
			WelcomeMessage,
			BuyCarTutorial,
			BuyUpgradesTutorial,
			SelectCupTutorial,
			ContinueCupTutorial,
			ConfigCarTutorial,

			/// <summary>
			/// Sentinel used as the panel array length and as the loop bound; it is not a tutorial
			/// itself.
			/// </summary>
			Count
		};

		public delegate void TutorialClosedCallback();

		public GameObject welcomeMessage;

		public GameObject buyCarTutorialMessage;
		public GameObject buyUpgradesTutorialMessage;
		public GameObject selectCupTutorialMessage;
		public GameObject continueCupTutorialMessage;
		public GameObject configCarTutorialMessage;

		/// <summary>
		/// Update reads no input until timer has accumulated this many seconds.
		/// </summary>
		public float minTimeToAllowInputs = 0.25f;

		float timer = 0.0f;

		GamepadInputs inputs = new GamepadInputs();

		TutorialClosedCallback closeCallback;
		
		private GameObject[] tutorialScreens;

		// Use this for initialization
		void Start()
		{
			Init();
		}

		// Update is called once per frame
		void Update()
		{
			float dt = Time.deltaTime;

			timer += dt;
			if (timer < minTimeToAllowInputs)
			{
				return;
			}

			// Update Input
			var gameSetupInfo = GameSetupInfo.Instance;

			// Uses the user's Rewired player when one is assigned, otherwise the default input
			// type.
			var rewiredPlayer = gameSetupInfo.userInfo.RewiredPlayer;
			if (rewiredPlayer != null)
			{
				inputs.Update(rewiredPlayer);
			}
			else
			{
				inputs.Update(gameSetupInfo.DefaultInputType);
			}

			if (inputs.aPressed)
			{
				HideTutorialOverlay();
			}
		}

		public void Init()
		{
			tutorialScreens = new GameObject[(int)TutorialType.Count];
			tutorialScreens[(int)TutorialType.WelcomeMessage] = welcomeMessage;
			tutorialScreens[(int)TutorialType.BuyCarTutorial] = buyCarTutorialMessage;
			tutorialScreens[(int)TutorialType.BuyUpgradesTutorial] = buyUpgradesTutorialMessage;
			tutorialScreens[(int)TutorialType.SelectCupTutorial] = selectCupTutorialMessage;
			tutorialScreens[(int)TutorialType.ContinueCupTutorial] = continueCupTutorialMessage;
			tutorialScreens[(int)TutorialType.ConfigCarTutorial] = configCarTutorialMessage;
		}

		public void ShowTutorialOverlay(TutorialType tutorial, TutorialClosedCallback closeCallback)
		{
			// Builds the panel table here when a show arrives before Start has run, for example
			// while the object is still inactive.
			if (tutorialScreens == null)
			{
				Init();
			}

			this.closeCallback = closeCallback;

			for (int i = 0; i < (int)TutorialType.Count; ++i)
			{
				// Afterwards exactly one panel is active: the one whose index equals the requested
				// type.
				bool show = (i == (int)tutorial);
				tutorialScreens[i].SetActive(show);
			}

			gameObject.SetActive(true);
		}

		public void HideTutorialOverlay()
		{
			for (int i = 0; i < tutorialScreens.Length; ++i)
			{
				tutorialScreens[i].gameObject.SetActive(false);
			}

			gameObject.SetActive(false);

			if (closeCallback != null)
			{
				// The field is cleared before the call. A callback that shows another tutorial can
				// therefore register its own callback without it being wiped, and a second hide
				// does not call the first callback again.
				var callback = closeCallback;
				closeCallback = null;

				callback();
			}
		}

		public void OnExitOverlay()
		{
			HideTutorialOverlay();
		}
	}
}
