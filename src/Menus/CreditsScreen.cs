/*
 * Scrolls the credits using a pool of line widgets that is rebuilt on each activation.
 * InitCreditLines destroys any earlier pool, then creates one widget per localized credits line
 * plus a number of blank lines, all hidden at the first-line position. ScreenUpdate releases one
 * widget from that position every timeBetweenLines seconds. The index wraps, so after the blank
 * lines the credits begin again from the first line.
 */
using UnityEngine;

using Shared;
using Shared.Menus;

namespace Menus
{
	public class CreditsScreen : BaseMenuScreen
	{
        public const string CreditsLineFormat = "CREDITS_LINE{0:000}";

        public Transform linesRoot;
		public GameObject creditsLinePrefab;

		public Transform firstLinePos;

		public Vector3 velocity = new Vector3(0, 45, 0);
		public float timeBetweenLines = 1.25f;

		public float timeToDisappear = 14f;
		public float fadeTime = 1.0f;

		/// <summary>
		/// Together with extraEmptyLinesAtEnd this sizes the pool: the defaults give 53 + 10 = 63
		/// widgets.
		/// </summary>
		public int totalCreditsLines = 53;
		/// <summary>
		/// The blank lines leave a gap before the sequence wraps; at the default 1.25 seconds each,
		/// this is about 12.5 seconds.
		/// </summary>
		public int extraEmptyLinesAtEnd = 10;

		CreditsLineWidget[] creditLines;

		/// <summary>
		/// Counts down to the next line release; it is zeroed on activation, so the first line
		/// appears on the first update.
		/// </summary>
		float timer = 0;
		int currCreditLine = 0;

		public override MenuScreenType Type { get { return MenuScreenType.CreditsScreen; } }

		protected override void Init()
		{
			base.Init();
		}

		public override void ActivateScreen()
		{
			InitCreditLines();

			base.ActivateScreen();

			Manager.MenuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.ExtrasScene);

			// Start scrolling the lines immediately
			timer = 0;
			currCreditLine = 0;
		}

		protected override void UpdateScreenInputs()
		{
			// Prevent entering on any auto-selected button after selecting the game mode
			if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
			{
				return;
			}

			if (inputs.backPressed || inputs.bJustReleased)
			{
				GoBackToExtras();
				timeSinceLastPress = 0;
			}
		}

		protected override void ScreenUpdate()
		{
			// Scroll credits
			float dt = Time.deltaTime;
			timer -= dt;
			// At most one line starts per frame, because the timer is set back to the full
			// interval instead of carrying the overshoot.
			if (timer <= 0)
			{
				// Start the next credits line
				timer = timeBetweenLines;

				var creditsLine = creditLines[currCreditLine];
				creditsLine.gameObject.SetActive(true);
				creditsLine.transform.position = firstLinePos.position;
				// A reused widget is moved back to the start position and reset before it scrolls
				// again.
				creditsLine.Reset();

				// Wraps to 0 after the last blank line: with 63 widgets, index 62 is followed by
				// 0.
				currCreditLine = (currCreditLine + 1) % creditLines.Length;
			}
		}

		void InitCreditLines()
		{
			// Destroying the previous pool keeps repeated visits from piling up widgets under
			// linesRoot.
			if (creditLines != null)
			{
				for (int j = 0; j < creditLines.Length; ++j)
				{
					Destroy(creditLines[j].gameObject);
				}

				creditLines = null;
			}

			// Create credit lines
			int totalLines = totalCreditsLines + extraEmptyLinesAtEnd;
			creditLines = new CreditsLineWidget[totalLines];

			int i = 0;
			i = 0;
			for (; i < totalCreditsLines; ++i)
			{
				var creditLineObj = GameObject.Instantiate(creditsLinePrefab);
				creditLineObj.name = string.Format("CreditLine{0:000}", i);
				creditLineObj.transform.parent = linesRoot;
                creditLineObj.transform.position = firstLinePos.position;
                creditLineObj.transform.rotation = firstLinePos.rotation;
				creditLineObj.transform.localScale = new Vector3(1, 1, 1);

				var credits = creditLineObj.GetComponent<CreditsLineWidget>();

				credits.Duration = timeToDisappear;
				credits.FadeDuration = fadeTime;
				credits.Speed = velocity;

				string creditsNonLocID = string.Format(CreditsLineFormat, i);
				// Each line's localization key is derived from its index through
				// CreditsLineFormat.
				credits.SetNonLocalizedLine(creditsNonLocID);

				creditLineObj.SetActive(false);

				creditLines[i] = credits;
			}

			// Add empty lines at the end
			for (; i < creditLines.Length; ++i)
			{
				var creditLineObj = GameObject.Instantiate(creditsLinePrefab);
				creditLineObj.name = string.Format("CreditLine{0:000}", i);
				creditLineObj.transform.parent = linesRoot;
				creditLineObj.transform.position = firstLinePos.position;
				creditLineObj.transform.rotation = firstLinePos.rotation;
				creditLineObj.transform.localScale = new Vector3(1, 1, 1);

				var credits = creditLineObj.GetComponent<CreditsLineWidget>();

				credits.Duration = timeToDisappear;
				credits.FadeDuration = fadeTime;
				credits.Speed = velocity;
				// Blank lines use the same timing, fade and speed as text lines but show no text.
				credits.Line = string.Empty;

				creditLineObj.SetActive(false);

				creditLines[i] = credits;
			}
		}

		// UI Event Delegate
		public void GoBackToExtras()
		{
			var menuManager = manager as MenuManagerUUI;

			menuManager.PlayCancelSound();
			menuManager.ChangeScreen(MenuScreenType.ExtrasScreen);
		}
	}
}
