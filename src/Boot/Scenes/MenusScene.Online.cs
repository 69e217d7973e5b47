using UnityEngine;
using TMPro;
using Shared.Inputs;
using Menus;

namespace Boot
{
    public static partial class MenusScene
    {
        static void BuildOnlineScreens(Transform canvas)
        {
            OnlineMainMenuScreen main = SceneBuilder.Screen<OnlineMainMenuScreen>(canvas);
            GameObject createGame = SceneBuilder.Button(main.transform, "createLobbyButton", "CREATE_LOBBY", main.OnCreateOnlineGame).gameObject;
            main.searchLobbyButton = SceneBuilder.Button(main.transform, "searchLobbyButton", "SEARCH_LOBBY", main.OnSearchOnlineGame);
            main.iterativeWidgets = new[] { createGame, main.searchLobbyButton.gameObject };

            SceneBuilder.FillUILeaves(SceneBuilder.Screen<OnlineErrorScreen>(canvas));

            // Lobby list: the screen moves over it with up/down itself
            OnlineChooseLobbyScreen choose = SceneBuilder.Screen<OnlineChooseLobbyScreen>(canvas);
            choose.backButton = SceneBuilder.KeyButton(choose.transform, "backButton", GamepadButtonType.B, "BACK", choose.OnGoBackToMenu);
            choose.selectButton = SceneBuilder.KeyButton(choose.transform, "selectButton", GamepadButtonType.A, "JOIN_LOBBY", choose.OnSelectLobby);
            choose.lobbyTypeButton = SceneBuilder.KeyButton(choose.transform, "lobbyTypeButton", GamepadButtonType.X, null, choose.OnChangeLobbyType);
            choose.waitingLabel = SceneBuilder.Label(choose.transform, "waitingLabel", "WAITING_FOR_LOBBIES");
            choose.joiningLobbyLabel = SceneBuilder.Label(choose.transform, "joiningLobbyLabel", "JOINING_LOBBY");
            choose.lobbyNameLabels = new TextMeshProUGUI[7];
            for (int i = 0; i < choose.lobbyNameLabels.Length; i++)
            {
                choose.lobbyNameLabels[i] = SceneBuilder.Label(choose.transform, "lobbyNameLabel" + i);
            }

            // Lobby settings, chosen with up/down and A
            OnlineCreateLobbyScreen create = SceneBuilder.Screen<OnlineCreateLobbyScreen>(canvas);
            create.backButton = SceneBuilder.KeyButton(create.transform, "backButton", GamepadButtonType.B, "BACK", create.OnGoBackToMenu);
            create.lobbyTypeButton = SceneBuilder.Button(create.transform, "lobbyTypeButton", null, create.OnChangeLobbyType);
            create.gameModeButton = SceneBuilder.Button(create.transform, "gameModeButton", null, create.OnChangeGameMode);
            create.validVehiclesButton = SceneBuilder.Button(create.transform, "validVehiclesButton", null, create.OnChangeValidVehicles);
            create.createLobbyButton = SceneBuilder.Button(create.transform, "createLobbyButton", "CREATE_LOBBY", create.OnCreateLobby);
            create.iterativeWidgets = new[] { create.lobbyTypeButton.gameObject, create.gameModeButton.gameObject, create.validVehiclesButton.gameObject, create.createLobbyButton.gameObject };

            // The lobby room: the players, the race, the local car and the leave dialog
            OnlineInLobbyScreen lobby = SceneBuilder.Screen<OnlineInLobbyScreen>(canvas);
            lobby.backButton = SceneBuilder.KeyButton(lobby.transform, "backButton", GamepadButtonType.B, "LEAVE_LOBBY", lobby.OnGoBackToMenu);
            lobby.lockCarButton = SceneBuilder.KeyButton(lobby.transform, "lockCarButton", GamepadButtonType.A, "READY", lobby.OnLockVehicle);
            lobby.unlockCarButton = SceneBuilder.KeyButton(lobby.transform, "unlockCarButton", GamepadButtonType.B, "NOT_READY", lobby.OnUnlockVehicle);
            lobby.changePaintjobButton = SceneBuilder.KeyButton(lobby.transform, "changePaintjobButton", GamepadButtonType.X, "CHANGE_PAINTJOB", lobby.OnChangePaintjob);
            lobby.inviteButton = SceneBuilder.KeyButton(lobby.transform, "inviteButton", GamepadButtonType.Y, "INVITE_FRIENDS", lobby.OnInvitePlayer);
            lobby.startButton = SceneBuilder.KeyButton(lobby.transform, "startButton", GamepadButtonType.A, "START_RACE", lobby.OnStartGame);
            lobby.confirmExitDialogRoot = SceneBuilder.Label(lobby.transform, "confirmExitDialogRoot", "CONFIRM_LEAVE_LOBBY").gameObject;
            lobby.confirmExitYesButton = SceneBuilder.KeyButton(lobby.confirmExitDialogRoot.transform, "confirmExitYesButton", GamepadButtonType.A, "YES", lobby.OnConfirmExit);
            lobby.confirmExitNoButton = SceneBuilder.KeyButton(lobby.confirmExitDialogRoot.transform, "confirmExitNoButton", GamepadButtonType.B, "NO", lobby.OnCancelExit);
            lobby.inRaceNotification = SceneBuilder.Label(lobby.transform, "inRaceNotification", "LOBBY_IN_RACE").gameObject;
            lobby.lobbyPlayers = new InLobbyPlayerInfoWidget[8];
            for (int i = 0; i < lobby.lobbyPlayers.Length; i++)
            {
                lobby.lobbyPlayers[i] = SceneBuilder.FillUILeaves(SceneBuilder.Child(lobby.transform, "lobbyPlayer" + i).gameObject.AddComponent<InLobbyPlayerInfoWidget>());
                lobby.lobbyPlayers[i].numberLabel.text = (i + 1).ToString();
            }
            SceneBuilder.FillUILeaves(lobby);
            lobby.nextVehicleButton.onClick.AddListener(lobby.OnNextVehicle);
            lobby.prevVehicleButton.onClick.AddListener(lobby.OnPrevVehicle);
        }
    }
}
