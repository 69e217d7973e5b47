/*
 * Cycles through a fixed number of help pages, each with a localized title and text, a button tip,
 * and a looping image sequence shown in a raw image. SetSubscreen selects the page, restarts the
 * sequence and updates the labels. ScreenUpdate advances the sequence time each frame and shows
 * the matching image. X moves to the next page, wrapping after the last one, and back returns to
 * extras.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Menus
{
	public class HelpScreen : BaseMenuScreen
	{
		[Serializable]
		public class VideoInfo
		{
			public Texture2D[] images;
			public float frameRate;

			/// <summary>
			/// Length of one loop in seconds, so frameRate must be above zero: 40 images at 20
			/// frames per second last 2 seconds.
			/// </summary>
			public float Duration { get { return images.Length / frameRate; } }
		}
		
		public TextMeshProUGUI titleLabel;
		public TextMeshProUGUI helpTextLabel;
		public RawImage fakeVideoTexture;

		public VideoInfo[] videos;

		/// <summary>
		/// videos and buttonTips both need at least this many entries, since both are indexed by
		/// the page number.
		/// </summary>
		public int numHelpSubscreens = 4;
		public string titleTextNonLoc = "HELP_TITLE_{0}";
		public string helpTextNonLoc = "HELP_TEXT_{0}";

		public Button changeSubscreenButton;
		public Button backButton;

		public GameObject[] buttonTips;

		int subscreen;
		float videoTime;

		public override MenuScreenType Type { get { return MenuScreenType.HelpScreen; } }

		protected override void Init()
		{
			base.Init();
		}

		public override void ActivateScreen()
		{
			base.ActivateScreen();

			Manager.MenuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.ExtrasScene);

			// Show first help
			SetSubscreen(0);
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
				FakeButtonClick(backButton);
				timeSinceLastPress = 0;
			}
			else if (inputs.xPressed)
			{
				FakeButtonClick(changeSubscreenButton);
				timeSinceLastPress = 0;
			}
		}

		protected override void ScreenUpdate()
		{
			float dt = Time.deltaTime;
			videoTime += dt;

			var videoInfo = videos[subscreen];
			// Wrapping the time by the clip length makes the sequence loop. With a 2-second clip
			// at 20 fps, a time of 2.3 becomes 0.3, which is frame 6.
			videoTime %= videoInfo.Duration;

			int frame = Mathf.FloorToInt(videoTime * videoInfo.frameRate);
			// This keeps a time rounded to just under the duration from producing an index equal
			// to the image count.
			frame %= videoInfo.images.Length;

			fakeVideoTexture.texture = videoInfo.images[frame];
		}

		void SetSubscreen(int subscreen)
		{
			// Wraps the page index, so advancing from page 3 with the default 4 pages returns to
			// page 0.
			subscreen %= numHelpSubscreens;
			this.subscreen = subscreen;

			// Reset video
			videoTime = 0;

			// Update help info
			titleLabel.text = Shared.Menus.LocalizationManager.Get(string.Format(titleTextNonLoc, subscreen));
			// Both keys are built by formatting the page number into the configured pattern.
			helpTextLabel.text = Shared.Menus.LocalizationManager.Get(string.Format(helpTextNonLoc, subscreen));
			fakeVideoTexture.texture = videos[subscreen].images[0];

			// Show button tip
			for (int i = 0; i < numHelpSubscreens; ++i)
			{
				bool selected = (i == subscreen);
				buttonTips[i].SetActive(selected);
			}
		}

		// UI Event Delegate
		public void GoBackToExtras()
		{
			var menuManager = manager as MenuManagerUUI;

			menuManager.PlayCancelSound();
			menuManager.ChangeScreen(MenuScreenType.ExtrasScreen);
		}

		// UI Event Delegate
		public void ChangeSubScreen()
		{
			SetSubscreen(subscreen + 1);
		}
	}
}
