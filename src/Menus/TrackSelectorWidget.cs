/*
 * Menu widget that lets the player step through the tracks for the current race type with a
 * gamepad or the prev/next buttons, and cross-fades the track image. Stick or d-pad input becomes
 * clicks on those buttons through the parent menu screen. A change starts a fade-out of the image,
 * swaps the texture when it ends, then fades back in, while the track name updates at once.
 * TrackSelectionChanged fires after each change.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

using Shared.Inputs;

namespace Menus
{
	public class TrackSelectorWidget : MonoBehaviour
	{
		public float minTimeBetweenPresses = 0.25f;

		public RawImage levelTexture;
		public TextMeshProUGUI trackName;
		public Button prevButton;
		public Button nextButton;

		public float fadeOutTime = 0.5f;
		public float fadeInTime = 0.5f;

		LevelManager levelMgr;
		private Color levelTexCol = new Color(1, 1, 1, 1);

		InputType inputType = InputType.XBox;
		GamepadInputs inputs = new GamepadInputs();

		BaseMenuScreen screen;
		int selection;
		public int Selection { get { return selection; } }

		float timeSinceLastPress;

		enum State
		{
			Idle,
			FadingOut,
			FadingIn,
			Count
		}
		State state = State.Idle;
		float fadingTimer = 0;

		public TrackInfo SelectedTrack
		{
			get
			{
				RaceType raceType = GameSetupInfo.Instance.eventSetup.eventType;

				// selection is passed by ref, so the level manager may rewrite it while it looks
				// up the track.
				return levelMgr.GetTrackFromRaceTypeAndIndex(raceType, ref selection);
			}
		}

		Rewired.Player rewiredPlayer;

		void OnEnable()
		{
			if (levelMgr == null)
				levelMgr = LevelManager.Instance;

			GameSetupInfo gsInfo = GameSetupInfo.Instance;
			inputType = gsInfo.DefaultInputType;
			rewiredPlayer = gsInfo.userInfo.RewiredPlayer;
			screen = GetComponentInParent<BaseMenuScreen>();

			TrackInfo trackInfo = SelectedTrack;
			levelTexture.texture = trackInfo.image;
			trackName.text = trackInfo.LocalizedName;
		}

		void Update()
		{
			// Unscaled time keeps the widget responsive when the time scale is zero.
			float dt = Time.unscaledDeltaTime;

			UpdateInputs(dt);

			UpdateWidget(dt);
		}

		#region WidgetStuff
		public delegate void TrackSelectionChangedDelegate(TrackSelectorWidget widget);
		public event TrackSelectionChangedDelegate TrackSelectionChanged;
		void UpdateInputs(float dt)
		{
			timeSinceLastPress += dt;
			// Input is only polled once the cooldown has run out. The timer resets only when a
			// press is handled, so holding a direction repeats every minTimeBetweenPresses
			// seconds.
			if (timeSinceLastPress >= minTimeBetweenPresses)
			{
				if (rewiredPlayer != null)
					inputs.Update(rewiredPlayer);
				else
					inputs.Update(inputType);
				// The stick past half deflection, or the d-pad, counts as a press; left is tested
				// first.
				if (inputs.leftStickHorizontal < -0.5f || inputs.dpadLeft)
				{
					screen.FakeButtonClick(prevButton);
					timeSinceLastPress = 0;
				}
				else if (inputs.leftStickHorizontal > 0.5f || inputs.dpadRight)
				{
					screen.FakeButtonClick(nextButton);
					timeSinceLastPress = 0;
				}
			}
		}

		void UpdateWidget(float dt)
		{
			float newAlpha = 1.0f;

			// Select new alpha
			switch (state)
			{
				case State.Idle:
					{
						newAlpha = 1.0f;
						break;
					}
				case State.FadingIn:
					{
						newAlpha = this.UpdateFadingIn(dt);
						break;
					}
				case State.FadingOut:
					{
						newAlpha = this.UpdateFadingOut(dt);
						break;
					}
				default:
					{
						break;
					}
			}

			// Set it to the texture
			if (levelTexture.color.a != newAlpha)
			{
				// Only reached when alpha has changed, so frames with no change skip the color
				// write.
				Color c = levelTexture.color;
				c.a = newAlpha;
				levelTexture.color = c;
			}
		}

		float UpdateFadingIn(float dt)
		{
			// Get progress
			this.fadingTimer += dt;
			float result = Mathf.Clamp01(this.fadingTimer / this.fadeInTime);

			// Should finish?
			if (this.fadingTimer >= this.fadeInTime)
			{
				state = State.Idle;
				this.fadingTimer = 0;
			}

			// Return result
			return result;
		}

		float UpdateFadingOut(float dt)
		{
			// Get progress
			this.fadingTimer += dt;
			// Alpha falls from 1 to 0 over fadeOutTime. At the end the texture is swapped to
			// whatever track is selected then, so several presses during one fade-out show only
			// the last track.
			float result = 1 - Mathf.Clamp01(this.fadingTimer / this.fadeOutTime);

			// Should finish?
			if (this.fadingTimer >= this.fadeOutTime)
			{
				state = State.FadingIn;
				this.fadingTimer = 0;
				levelTexture.texture = SelectedTrack.image;
			}

			// Return result
			return result;
		}

		void StartWidgetChange()
		{
			if (state != State.FadingOut)
			{
				// The fade-in progress is mirrored so alpha carries on from its current value.
				// With fadeInTime 0.5 and a timer of 0.2, alpha is 0.4. The fade-out then starts
				// at 0.3, which also gives 1 - 0.6 = 0.4 when fadeOutTime is 0.5.
				if (state == State.FadingIn)
					this.fadingTimer = Mathf.Max(0, this.fadeInTime - this.fadingTimer);
				else
					this.fadingTimer = 0;
				state = State.FadingOut;
			}

			trackName.text = SelectedTrack.LocalizedName;
		}
		#endregion

		public void OnSelectPrevTrack()
		{
			selection--;
			StartWidgetChange();
			if (TrackSelectionChanged != null)
				TrackSelectionChanged(this);
		}

		public void OnSelectNextTrack()
		{
			selection = (selection + 1) % levelMgr.tracks.Length;
			StartWidgetChange();
			if (TrackSelectionChanged != null)
				TrackSelectionChanged(this);
		}
	}
}
