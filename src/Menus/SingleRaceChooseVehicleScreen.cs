/*
 * Runs the vehicle selection step of a single race for player 1, plus an optional second player
 * who can join with a spare keyboard or gamepad. On activation, player 1's widget starts choosing
 * while player 2's stays hidden behind a join message. Joysticks not held by player 1 are given to
 * Rewired's system player, so a "Join Game" press on them can be polled each frame. A join sets up
 * Rewired player index 1 and opens player 2's widget, and a player 2 cancel undoes that.
 * ScreenUpdate starts the race once every enabled widget is Selected, or returns to track choice
 * when player 1's widget is NotEnabled.
 */
using Shared;
using Shared.Car;
using Shared.Inputs;
using Shared.Menus;
using UnityEngine;

namespace Menus
{
	public class SingleRaceChooseVehicleScreen : BaseMenuScreen
	{
		public override MenuScreenType Type { get { return MenuScreenType.SingleRaceChooseVehicle; } }

		public UUIKeyButton backButton;
		public UUIKeyButton playButton;
		public VehicleSelectionWidget player1VehicleWidget;
		public VehicleSelectionWidget player2VehicleWidget;
		public UUILabelWithButton player2JoinMsg;

		/// <summary>
		/// These hold Rewired players at indices 0 and 1 and are fetched again on every
		/// PrepareSystemPlayer call. rewiredPlayer2 is the one cleared when the second player
		/// cancels.
		/// </summary>
		private Rewired.Player rewiredPlayer1;
		private Rewired.Player rewiredPlayer2;

		public override void ActivateScreen()
		{
			base.ActivateScreen();
			Manager.MenuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.SingleRaceVehicleSelectionScene);

			GameSetupInfo setupInfo = GameSetupInfo.Instance;

			PrepareRewireInput();

			player1VehicleWidget.gameObject.SetActive(true);
			player1VehicleWidget.Init(setupInfo.DefaultInputType, setupInfo.userInfo.RewiredPlayer, setupInfo.eventSetup.validCars);
			player1VehicleWidget.CurrState = VehicleSelectionWidget.State.Choosing;

			// Player 2 starts NotEnabled. That state lets CheckSomeoneWantsToJoin accept a join,
			// and ScreenUpdate also counts it as finished, so player 1 can race alone.
			player2VehicleWidget.gameObject.SetActive(false);
			player2VehicleWidget.CurrState = VehicleSelectionWidget.State.NotEnabled;

			player2JoinMsg.gameObject.SetActive(true);

			// Make sure we add the click event only once.
			player2VehicleWidget.UserCancelsSelection -= OnVehicleSelectionCancelled;
			player2VehicleWidget.UserCancelsSelection += OnVehicleSelectionCancelled;
		}

		/// <summary>
		/// Unhooks the controller-connected handler added by PrepareRewireInput so it does not stay
		/// registered after the screen closes.
		/// </summary>
		public override void DeactivateScreen()
		{
			base.DeactivateScreen();

			player1VehicleWidget.UserCancelsSelection -= OnVehicleSelectionCancelled;
			player2VehicleWidget.UserCancelsSelection -= OnVehicleSelectionCancelled;
			Rewired.ReInput.ControllerConnectedEvent -= OnControllerConnected;
		}

		protected override void UpdateScreenInputs()
		{
			// Input is ignored until the base class's press and move timers pass their thresholds.
			// A back press resets the press timer so repeated presses are spaced out.
			if(timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
			{
				return;
			}

			if(inputs.backPressed)
			{
				FakeButtonClick(backButton.Button);
				timeSinceLastPress = 0.0f;
			}

			// Check to see if someone wants to join.
			CheckSomeoneWantsToJoin();
		}
		/// <summary>
		/// Checked every frame. With player 1 Selected and player 2 either NotEnabled or Selected,
		/// the race starts; if player 1's widget is NotEnabled, the menu goes back instead.
		/// </summary>
		protected override void ScreenUpdate()
		{
			// See if we can transition to the next screen.
			if(player1VehicleWidget.CurrState == VehicleSelectionWidget.State.Selected &&
			(player2VehicleWidget.CurrState == VehicleSelectionWidget.State.NotEnabled ||
				player2VehicleWidget.CurrState == VehicleSelectionWidget.State.Selected))
			{
				OnPlayGame();
			}
			// If the user cancels selection in the first, go back.
			else if(player1VehicleWidget.CurrState == VehicleSelectionWidget.State.NotEnabled)
			{
				OnGoBack();
			}
		}

		/// <summary>
		/// Ignored unless player 2 is still NotEnabled, so a repeated join press cannot
		/// reinitialise a widget already in use. Otherwise it hides the join message and starts
		/// player 2 choosing from the event's valid cars.
		/// </summary>
		public void AddPlayer2Vehicle(InputType inputType, Rewired.Player rewiredPlayer)
		{
			if(player2VehicleWidget.CurrState != VehicleSelectionWidget.State.NotEnabled)
			{
				return;
			}

			GameSetupInfo setupInfo = GameSetupInfo.Instance;

			player2JoinMsg.gameObject.SetActive(false);

			player2VehicleWidget.gameObject.SetActive(true);
			player2VehicleWidget.Init(inputType, rewiredPlayer, setupInfo.eventSetup.validCars);
			player2VehicleWidget.CurrState = VehicleSelectionWidget.State.Choosing;

		}

		/// <summary>
		/// Runs during activation before the widgets are initialised, so spare joysticks are
		/// already on the system player. The connect handler also sends joysticks plugged in later
		/// to the system player.
		/// </summary>
		protected void PrepareRewireInput()
		{
			Rewired.ReInput.ControllerConnectedEvent += OnControllerConnected;

			PrepareSystemPlayer(true); // When starting the menu, we always disable player 2, unless they are playing.
		}

		/// <summary>
		/// Walks every joystick Rewired reports and adds each one not owned by player 1 to the
		/// system player. With disablePlayer2 true, player 2's joysticks are added too; with false,
		/// they are skipped. Example: pad A on player 1, pad B on player 2 and pad C free; true
		/// adds B and C, false adds only C.
		/// </summary>
		protected void PrepareSystemPlayer(bool disablePlayer2)
		{
			Rewired.Player systemPlayer = Rewired.ReInput.players.GetSystemPlayer();
			rewiredPlayer1 = Rewired.ReInput.players.GetPlayer(0);
			rewiredPlayer2 = Rewired.ReInput.players.GetPlayer(1);

			foreach(Rewired.Joystick joystick in Rewired.ReInput.controllers.Joysticks)
			{
				bool joystickOwnedByPlayer1 = rewiredPlayer1 != null && rewiredPlayer1.controllers.ContainsController(joystick.type, joystick.id);
				bool joystickOwnedByPlayer2 = rewiredPlayer2 != null && rewiredPlayer2.controllers.ContainsController(joystick.type, joystick.id);
				if(!joystickOwnedByPlayer1 && (disablePlayer2 || !joystickOwnedByPlayer2))
				{
					systemPlayer.controllers.AddController<Rewired.Joystick>(joystick.id, true);
				}
			}
		}

		/// <summary>
		/// Only joysticks are handled; other controller types connecting are ignored. The new
		/// joystick is added to the system player so it can be used to join.
		/// </summary>
		public void OnControllerConnected(Rewired.ControllerStatusChangedEventArgs args)
		{
			if(args.controllerType != Rewired.ControllerType.Joystick)
			{
				return;
			}

			Rewired.ReInput.players.GetSystemPlayer().controllers.AddController<Rewired.Joystick>(Rewired.ReInput.controllers.GetJoystick(args.controllerId).id, true);
		}

		/// <summary>
		/// Polls the system player's "Join Game" action and, for each input source pressing it,
		/// configures Rewired player index 1 for that device. Nothing happens once player 2 has
		/// left NotEnabled. If several sources press in the same frame, the last accepted one sets
		/// the input type passed on.
		/// </summary>
		protected void CheckSomeoneWantsToJoin()
		{
			if(player2VehicleWidget.CurrState != VehicleSelectionWidget.State.NotEnabled)
			{
				return;
			}

			// Cache variables.
			InputType inputType = GameSetupInfo.Instance.userInfo.InputType;
			Rewired.Player newPlayer = null;
			InputType newPlayerInputType = InputType.NONE;

			Rewired.Player systemPlayer = Rewired.ReInput.players.GetSystemPlayer();
			if(systemPlayer.GetButton("Join Game"))
			{
				foreach(Rewired.InputActionSourceData inputActionData in systemPlayer.GetCurrentInputSources("Join Game"))
				{
					// A keyboard join is accepted only when player 1 is not on the keyboard. The
					// new player gets no mouse, the keyboard UI map enabled, the keyboard Default
					// map and joystick maps disabled, and is excluded from controller
					// auto-assignment.
					if(inputActionData.controllerType == Rewired.ControllerType.Keyboard && inputType != InputType.Keyboard)
					{
						newPlayerInputType = InputType.Keyboard;
						newPlayer = Rewired.ReInput.players.GetPlayer(1);
						newPlayer.isPlaying = true;

						newPlayer.controllers.hasMouse = false;

						newPlayer.controllers.maps.LoadMap(Rewired.ControllerType.Keyboard, 0, "Default", "UI", true);
						newPlayer.controllers.maps.LoadMap(Rewired.ControllerType.Keyboard, 0, "Default", "Default", true);

						newPlayer.controllers.excludeFromControllerAutoAssignment = true;
						newPlayer.controllers.maps.SetMapsEnabled(true, Rewired.ControllerType.Keyboard, "Default", "UI");
						newPlayer.controllers.maps.SetMapsEnabled(false, Rewired.ControllerType.Keyboard, "Default", "Default");
						newPlayer.controllers.maps.SetMapsEnabled(false, Rewired.ControllerType.Joystick, "Default");
					}
					else if(inputActionData.controllerType == Rewired.ControllerType.Joystick)
					{
						bool validController = true;
						// When player 1 plays on a gamepad and owns a joystick, a press from
						// player 1's first joystick is rejected, so player 1 cannot also join as
						// player 2; any other joystick is accepted.
						if(inputType >= InputType.Gamepad01 && inputType <= InputType.Gamepad04 &&
							rewiredPlayer1.controllers.joystickCount > 0)
						{
							validController = rewiredPlayer1.controllers.Joysticks[0].id != inputActionData.controller.id;
						}

						if(validController)
						{
							// Joystick joiners are recorded as Gamepad02 whichever pad they
							// pressed. The pad is added to player index 1, and only its joystick
							// Default map is left enabled.
							newPlayerInputType = InputType.Gamepad02;
							newPlayer = Rewired.ReInput.players.GetPlayer(1);
							newPlayer.isPlaying = true;
							newPlayer.controllers.AddController(inputActionData.controller, true);

							newPlayer.controllers.maps.SetMapsEnabled(true, Rewired.ControllerType.Joystick, "Default");
							newPlayer.controllers.maps.SetMapsEnabled(false, Rewired.ControllerType.Keyboard, "Default", "UI");
							newPlayer.controllers.maps.SetMapsEnabled(false, Rewired.ControllerType.Keyboard, "Default", "Default");
						}
					}
				}
			}

			// Update player 2's status, if we can.
			if(newPlayerInputType != InputType.NONE && newPlayer != null)
			{
				// Reached only after some source was accepted, since both values start unset and
				// are filled together.
				AddPlayer2Vehicle(newPlayerInputType, newPlayer);
			}
		}

		/// <summary>
		/// Returns early while either widget is still Choosing, so a call before both players have
		/// finished does nothing. Player 1's choice goes into players[0], and player 2's into
		/// players[1] only when Selected. ConfigureAIPlayers then runs before the game starts.
		/// </summary>
		public void OnPlayGame()
		{
			// Wait until both players are choosing before we let them progress.
			if(player1VehicleWidget.CurrState == VehicleSelectionWidget.State.Choosing ||
				player2VehicleWidget.CurrState == VehicleSelectionWidget.State.Choosing)
			{
				return;
			}

			// The manager is cast to MenuManagerUUI for its sound and navigation calls, so this
			// screen relies on being owned by that manager type.
			MenuManagerUUI menuManager = manager as MenuManagerUUI;
			menuManager.PlayAcceptSound();

			GameSetupInfo setupInfo = GameSetupInfo.Instance;

			// Configure player 1.
			player1VehicleWidget.ConfigurePlayerSetupInfo(setupInfo.players[0]);

			// Configure player 2, if needed.
			if(player2VehicleWidget.CurrState == VehicleSelectionWidget.State.Selected)
			{
				player2VehicleWidget.ConfigurePlayerSetupInfo(setupInfo.players[1]);
			}

			// Fill remaining players with AI players.
			setupInfo.ConfigureAIPlayers();

			// Also, go to the game.
			menuManager.GoToGame();
		}

		/// <summary>
		/// Returns to track selection and clears the background's car for both player slots, so no
		/// previewed vehicle stays on screen.
		/// </summary>
		public void OnGoBack()
		{
			MenuManagerUUI menuManager = manager as MenuManagerUUI;
			menuManager.PlayCancelSound();
			menuManager.ChangeScreen(MenuScreenType.SingleRaceChooseTrack);

			MenuBackground menuBg = menuManager.MenuBg;
			menuBg.SetCarForPlayerInSingleRace(0, null);
			menuBg.SetCarForPlayerInSingleRace(1, null);
		}

		/// <summary>
		/// Only a cancel from the widget whose playerIndex is 1 is handled here. Player 1 leaving
		/// the screen is driven by ScreenUpdate through its NotEnabled state.
		/// </summary>
		public void OnVehicleSelectionCancelled(VehicleSelectionWidget widget)
		{
			if(widget.playerIndex == 1)
			{
				// 2nd player cancelled, so we need to re-enable the "READY" part.
				player2JoinMsg.gameObject.SetActive(true);
				widget.gameObject.SetActive(false);

				// Releases player 2's controllers and marks it not playing. It then hands all
				// spare joysticks back to the system player so a new join can be detected.
				rewiredPlayer2.controllers.ClearAllControllers();
				rewiredPlayer2.isPlaying = false;
				PrepareSystemPlayer(true);
			}
		}
	}
}
