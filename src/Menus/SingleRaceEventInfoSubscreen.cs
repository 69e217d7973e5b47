/*
 * Shows a panel that edits the single race event settings: race type, difficulty, lap count and
 * vehicle class. StartFadingIn copies the current settings from GameSetupInfo into local fields
 * and refreshes the labels. The OnChange handlers cycle those local copies, and only
 * OnCloseSubscreen writes them back before fading out. The panel slides in from hiddenOffset as it
 * fades, SubscreenClosedEvent fires after the fade-out, and confirm presses become simulated
 * clicks on the focused button.
 */
using Shared;
using Shared.Inputs;
using Shared.Menus;
using Shared.Maths;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;
using TMPro;

namespace Menus
{
	public class SingleRaceEventInfoSubscreen : BaseFadableBehaviour
	{
		public Vector3 hiddenOffset = new Vector3(0.0f, 1000, 0.0f);
		/// <summary>
		/// Seconds that must pass after an accepted input before the next one is read; all inputs
		/// share this delay through timer.
		/// </summary>
		public float minTimeBetweenPresses = 0.25f;

		// Spinning control widgets.
		public TextMeshProUGUI eventTypeButtonLabel;
		public TextMeshProUGUI difficultyButtonLabel;
		public TextMeshProUGUI numLapsButtonLabel;
		public TextMeshProUGUI vehicleClassButtonLabel;
		public Button[] iterativeWidgets;
		public TextMeshProUGUI[] iterativeLabels;

		// Fake click / visual support.
		public Color selectedLabelCol = new Color(0.5f, 0.5f, 0.5f);
		public Color notSelectedLabelCol = new Color(0.1412f, 0.1412f, 0.1412f);

		private GamepadInputs inputs = new GamepadInputs();
		private InputType inputType = InputType.Gamepad01;
		private Rewired.Player rewiredPlayer;

		public delegate void SingleRaceEventInfoEvent();
		public event SingleRaceEventInfoEvent SubscreenClosedEvent;

		private float timer = 0.0f;
		/// <summary>
		/// index is the focused entry of iterativeWidgets and iterativeLabels. FocusWidget reads
		/// both arrays with one counter, so they must have the same length.
		/// </summary>
		private int index = 0;

		/// <summary>
		/// Working copies of the event settings; edits here do not reach GameSetupInfo until
		/// OnCloseSubscreen.
		/// </summary>
		private RaceType eventType = RaceType.BattleRace;
		private DifficultyType difficulty = DifficultyType.Medium;
		private NumLapsType numLaps = NumLapsType.Default;
		private VehicleClass vehicleClass = VehicleClass.AllCategories;

		// Fake click data.
		protected float defaultFakeHoverDuration = 0.05f;
		protected float defaultFakePressDuration = 0.15f;
		protected Coroutine fakeClickCoroutine = null;

		public override void Update()
		{
			float dt = Time.deltaTime;

			base.Update();
			UpdateInputs(dt);
		}

		/// <summary>
		/// fadeT 0 gives the full hiddenOffset, (0, 1000, 0) by default. fadeT 0.5 gives (0, 500,
		/// 0), and fadeT 1 puts the panel at the origin.
		/// </summary>
		protected override void UpdateFading(float fadeT)
		{
			Vector3 offsetPos = (1.0f - fadeT) * hiddenOffset;
			transform.localPosition = offsetPos;
		}

		/// <summary>
		/// The object is deactivated before the base call and the event, so listeners see the
		/// subscreen already hidden.
		/// </summary>
		protected override void FinishFadingOut()
		{
			gameObject.SetActive(false);

			base.FinishFadingOut();

			if(SubscreenClosedEvent != null)
			{
				SubscreenClosedEvent();
			}
		}

		protected override void FinishFadingIn()
		{
			gameObject.SetActive(true);

			base.FinishFadingIn();
		}

		/// <summary>
		/// Activates the object first so its Update runs during the fade. It then loads the input
		/// source and event settings, refreshes all four labels and focuses the first entry.
		/// </summary>
		public override void StartFadingIn()
		{
			gameObject.SetActive(true);

			base.StartFadingIn();

			GameSetupInfo setupInfo = GameSetupInfo.Instance;
			inputType = setupInfo.DefaultInputType;
			rewiredPlayer = setupInfo.userInfo.RewiredPlayer;
			eventType = setupInfo.eventSetup.eventType;
			difficulty = setupInfo.eventSetup.difficulty;
			numLaps = setupInfo.eventSetup.numLaps;
			vehicleClass = setupInfo.eventSetup.validCars;

			UpdateEventTypeLabel();
			UpdateDifficultyLabel();
			UpdateNumLapsLabel();
			UpdateVehicleClassLabel();

			FocusWidget(0);
		}

		private void UpdateInputs(float dt)
		{
			timer += dt;
			// Inputs are read only when fully open and after minTimeBetweenPresses. Timer keeps
			// growing while closed or fading, so the first press after opening is accepted at once
			// if the fade took longer than that delay.
			if(fadeState != FadeState.Open || timer < minTimeBetweenPresses)
			{
				return;
			}

			// A Rewired player, when set, takes precedence over the plain input type.
			if(rewiredPlayer != null)
			{
				inputs.Update(rewiredPlayer);
			}
			else
			{
				inputs.Update(inputType);
			}

			if(inputs.aPressed)
			{
				timer = 0.0f;

				// Confirm simulates a click on the focused button instead of calling a handler, so
				// the button's own click listeners decide what changes.
				FakeButtonClick(iterativeWidgets[index]);
			}
			else if(inputs.bPressed || inputs.backPressed)
			{
				timer = 0.0f;

				OnCloseSubscreen();
			}
			else if(inputs.leftStickVertical < -0.5f)
			{
				// Pushing the stick below -0.5 moves to the next entry, and above 0.5 to the
				// previous one; values in between are ignored.
				timer = 0.0f;

				FocusWidget(index + 1);
			}
			else if(inputs.leftStickVertical > 0.5f)
			{
				timer = 0.0f;

				FocusWidget(index - 1);
			}
		}

		/// <summary>
		/// Wraps the requested index: below zero goes to the last entry, and values at or past the
		/// end wrap by modulo. For example, with 4 widgets, 4 becomes 0 and -1 becomes 3. Every
		/// label is then recoloured, and the focused button becomes the event system's selection.
		/// </summary>
		private void FocusWidget(int index)
		{
			if(index < 0)
			{
				this.index = iterativeWidgets.Length - 1;
			}
			else
			{
				this.index = index % iterativeWidgets.Length;
			}

			for(int i = 0; i < iterativeWidgets.Length; ++i)
			{
				bool focused = i == this.index;
				iterativeLabels[i].color = focused ? selectedLabelCol : notSelectedLabelCol;

				if(focused)
				{
					EventSystem.current.SetSelectedGameObject(iterativeWidgets[i].gameObject);
				}
			}
		}

		private void UpdateEventTypeLabel()
		{
			// Convert to string and query local.
			string str = eventType.ToString().ToUpper();
			eventTypeButtonLabel.text = LocalizationManager.Get(str);
		}

		private void UpdateDifficultyLabel()
		{
			// Convert to string and query local.
			string str = difficulty.ToString().ToUpper();
			difficultyButtonLabel.text = LocalizationManager.Get(str);
		}

		private void UpdateNumLapsLabel()
		{
			// Default shows a localised text; any other value shows its underlying integer.
			if(numLaps == NumLapsType.Default)
			{
				numLapsButtonLabel.text = LocalizationManager.Get("DEFAULT_NUM_LAPS");
			}
			else
			{
				numLapsButtonLabel.text = ((int)numLaps).ToString();
			}
		}

		private void UpdateVehicleClassLabel()
		{
			string localIDStr = "";
			// True when vehicleClass contains every flag of AllCategories. Otherwise, the first
			// single class matched in the order below picks the key.
			if((vehicleClass | VehicleClass.AllCategories) == vehicleClass)
			{
				localIDStr = "ALL_CATEGORIES";
			}
			else if((vehicleClass & VehicleClass.WhackyCars) != 0)
			{
				localIDStr = "WHACKY_CARS";
			}
			else if((vehicleClass & VehicleClass.MuscleCars) != 0)
			{
				localIDStr = "MUSCLE_CARS";
			}
			else if((vehicleClass & VehicleClass.GranTurismo) != 0)
			{
				localIDStr = "GRAN_TURISMO";
			}
			else if((vehicleClass & VehicleClass.Supercars) != 0)
			{
				localIDStr = "SUPERCARS";
			}
			else if((vehicleClass & VehicleClass.SingleSeaters) != 0)
			{
				localIDStr = "SINGLE_SEATERS";
			}

			vehicleClassButtonLabel.text = LocalizationManager.Get(localIDStr);
		}

		public void OnChangeEventType()
		{
			// Advances through underlying values 0 to 6 and wraps, so 6 becomes 0. Difficulty and
			// lap count below use the same pattern with 3 and 6 values.
			int eventTypeIndex = (int)eventType;
			eventTypeIndex = (eventTypeIndex + 1) % 7;
			eventType = (RaceType)eventTypeIndex;

			UpdateEventTypeLabel();
		}

		public void OnChangeDifficulty()
		{
			int difficultyIndex = (int)difficulty;
			difficultyIndex = (difficultyIndex + 1) % 3;
			difficulty = (DifficultyType)difficultyIndex;

			UpdateDifficultyLabel();
		}

		public void OnChangeNumLaps()
		{
			int numLapsIndex = (int)numLaps;
			numLapsIndex = (numLapsIndex + 1) % 6;
			numLaps = (NumLapsType)numLapsIndex;

			UpdateNumLapsLabel();
		}

		public void OnChangeVehicleClass()
		{
			// Steps through a fixed cycle: all categories, whacky cars, muscle cars, gran turismo,
			// supercars, single seaters, then back to all categories. A value matching none of the
			// checks is left unchanged.
			if((vehicleClass | VehicleClass.AllCategories) == vehicleClass)
			{
				vehicleClass = VehicleClass.WhackyCars;
			}
			else if((vehicleClass & VehicleClass.WhackyCars) != 0)
			{
				vehicleClass = VehicleClass.MuscleCars;
			}
			else if((vehicleClass & VehicleClass.MuscleCars) != 0)
			{
				vehicleClass = VehicleClass.GranTurismo;
			}
			else if((vehicleClass & VehicleClass.GranTurismo) != 0)
			{
				vehicleClass = VehicleClass.Supercars;
			}
			else if((vehicleClass & VehicleClass.Supercars) != 0)
			{
				vehicleClass = VehicleClass.SingleSeaters;
			}
			else if((vehicleClass & VehicleClass.SingleSeaters) != 0)
			{
				vehicleClass = VehicleClass.AllCategories;
			}

			UpdateVehicleClassLabel();
		}

		/// <summary>
		/// Writes the working copies back into the shared event setup before starting the fade-out;
		/// closing is the only path that saves them.
		/// </summary>
		public void OnCloseSubscreen()
		{
			// Save data.
			EventSetupInfo eventSetup = GameSetupInfo.Instance.eventSetup;
			eventSetup.eventType = eventType;
			eventSetup.difficulty = difficulty;
			eventSetup.numLaps = numLaps;
			eventSetup.validCars = vehicleClass;

			StartFadingOut();
		}

		public void FakeButtonClick(Button button)
		{
			FakeButtonClick(button, defaultFakeHoverDuration, defaultFakePressDuration);
		}
		/// <summary>
		/// Any click still in progress is stopped first, so only the latest simulated click reaches
		/// its button.
		/// </summary>
		public void FakeButtonClick(Button button, float hoverDuration, float pressDuration)
		{
			if(fakeClickCoroutine != null)
			{
				StopCoroutine(fakeClickCoroutine);
			}
			fakeClickCoroutine = StartCoroutine(DoFakeClick(button, hoverDuration, pressDuration));
		}

		/// <summary>
		/// Selects the button and waits the hover and press times in real time, so a zero time
		/// scale does not stall it. It then sends a pointer click and clears the selection.
		/// </summary>
		private IEnumerator DoFakeClick(Button button, float hoverDuration, float pressDuration)
		{
			EventSystem eventSystem = EventSystem.current;

			eventSystem.SetSelectedGameObject(button.gameObject);
			yield return new WaitForSecondsRealtime(hoverDuration);
			yield return new WaitForSecondsRealtime(pressDuration);

			PointerEventData eventData = new PointerEventData(eventSystem);
			eventData.clickCount = 1;
			eventData.clickTime = pressDuration;
			ExecuteEvents.Execute(button.gameObject, eventData, ExecuteEvents.pointerClickHandler);
			eventSystem.SetSelectedGameObject(null);

			fakeClickCoroutine = null;
		}
	}
}
