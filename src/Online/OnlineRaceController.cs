/*
 * Runs the networked side of an online race. Init pairs each networked player in GameSetupInfo
 * with the race car at the same index, as one local controller and a list of remote ones. It
 * subscribes to the network manager's P2P events and requests a connection to each remote.
 * Incoming bytes are decoded and dispatched to the matching remote controller. The lobby owner
 * broadcasts game events and, every few fixed ticks, the state of the top-priority dynamic
 * objects. FixedUpdate advances the tick counter and each controller. ShutDown unsubscribes and
 * drops every reference.
 */
using Shared;
using Shared.Networking;
using Vehicle;

namespace Online
{
    public class OnlineRaceController
    {
        private NetworkManager networkMgr;
        private OnlinePlayerController localPlayer = null;
        private System.Collections.Generic.List<OnlinePlayerController> remotePlayers = new System.Collections.Generic.List<OnlinePlayerController>();

        /// <summary>
        /// Stays -1 until ResetStartTimeToNow, and FixedUpdate only counts once it is 0 or more.
        /// For example, 100 ticks at a 0.02 s fixed step give a TimeSinceGameStart of 2 s.
        /// </summary>
        private int ticksSinceGameStart = -1;
        public int TicksSinceGameStart { get { return ticksSinceGameStart; } }
        public float TimeSinceGameStart { get { return ticksSinceGameStart * UnityEngine.Time.fixedDeltaTime; } }

        private RaceManager raceMgr;

        // Dynamic Objects Stuff
        private int lastDynObjUpdateTicks = -1;
        private MsgDynObjsUpdate dynObjUpdateMsg = new MsgDynObjsUpdate();
        private System.Collections.Generic.List<DynamicObj> topDynObjs = new System.Collections.Generic.List<DynamicObj>(15);

        /// <summary>
        /// Reports false after ShutDown, which clears raceMgr.
        /// </summary>
        public bool Initialized { get { return raceMgr != null; } }

        public RaceManager RaceMgr { get { return raceMgr; } }
        public NetworkManager NetworkMgr { get { return networkMgr; } }
        public OnlinePlayerController LocalPlayer { get { return localPlayer; } }
        public System.Collections.Generic.List<OnlinePlayerController> RemotePlayers { get { return remotePlayers; } }
        public bool IsLobbyOwner { get { return localPlayer.NetworkPlayer.IsLobbyOwner; } }

        public OnlineRaceController() { }

        public bool Init(RaceManager raceMgr)
        {
            this.raceMgr = raceMgr;
            networkMgr = NetworkManager.Instance;
            if (networkMgr == null || networkMgr.Lobby == null)
            {
                Logger.LogWarning("The network manager must exist and it has to have a valid lobby if we're initializing the OnlineGameController. If it's not like that it's most likely because we disconnected");
                return false;
            }
            Logger.Log(LogChannels.Online, "Online Game Controller starting initialization");

            GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;

            // Players without a network player are skipped; players[i] is assumed to drive
            // raceMgr.Cars[i].
            for (int i = 0; i < gameSetupInfo.players.Length; ++i)
            {
                PlayerSetupInfo player = gameSetupInfo.players[i];

                if (player.networkPlayer != null)
                {
                    RaceCar raceCar = raceMgr.Cars[i];

                    if (player.networkPlayer.Type == NetworkPlayerType.Local)
                    {
                        localPlayer = new OnlinePlayerController();
                        localPlayer.Init(this, raceCar, player.networkPlayer);
                    }
                    else
                    {
                        OnlinePlayerController remotePlayer = new OnlinePlayerController();
                        remotePlayer.Init(this, raceCar, player.networkPlayer);
                        remotePlayers.Add(remotePlayer);
                    }
                }
            }
            // An online race needs the local player plus at least one remote, otherwise everything
            // created so far is shut down.
            if (localPlayer == null || remotePlayers.Count == 0)
            {
                ShutDown();
                return false;
            }

            networkMgr.P2PConnectionRequest += OnP2PConnectionRequest;
            networkMgr.P2PMessageReceived += OnP2PMessageReceived;

            bool success = true;
            foreach(OnlinePlayerController player in remotePlayers)
            {
                // The request comes before the && so it is still made for every remote after an
                // earlier one failed.
                success = networkMgr.RequestP2PConnection(player.NetworkPlayer) && success;
            }

            // Marks the local player as not ready.
            localPlayer.NetworkPlayer.SetPlayerData("IsReady", 0); // 0 means not ready; 1 means it is

            Logger.LogFormat(LogChannels.Online, "Online Game Controller successfully initialized ({0}) and P2P Connection already requested with remote players", success);
            return success;
        }

        /// <summary>
        /// Safe to call from Init's failure paths: removing handlers that were never added does
        /// nothing, and GameEventMessageReceived subscribers are cleared too.
        /// </summary>
        public void ShutDown()
        {
            Logger.Log(LogChannels.Online, "Online Game Controller shutting down");

            if (localPlayer != null)
                localPlayer.ShutDown();
            foreach(OnlinePlayerController dstPlayer in remotePlayers)
            {
                dstPlayer.ShutDown();
            }
            
            if(networkMgr != null)
            {
                networkMgr.P2PConnectionRequest -= OnP2PConnectionRequest;
                networkMgr.P2PMessageReceived -= OnP2PMessageReceived;
            }

            GameEventMessageReceived = null;
            raceMgr = null;
            localPlayer = null;
            remotePlayers.Clear();
            remotePlayers = null;
            networkMgr = null;
        }

        public void FixedUpdate(float dt)
        {
            if (ticksSinceGameStart >= 0)
                ++ticksSinceGameStart;

            localPlayer.Update(dt);
            foreach(OnlinePlayerController dstPlayer in remotePlayers)
            {
                dstPlayer.Update(dt);
            }

            UpdateVoiceChat(dt);
        }

        public void ResetStartTimeToNow()
        {
            this.ticksSinceGameStart = 0;
        }

        /// <summary>
        /// Linear search returning the first remote whose PlayerIndex matches, or null if none
        /// does.
        /// </summary>
        public OnlinePlayerController FindRemotePlayer(int playerIndex)
        {
            OnlinePlayerController foundPlayer = null;
            for(int i = 0; foundPlayer == null && i < remotePlayers.Count; ++i)
            {
                OnlinePlayerController remPlayer = remotePlayers[i];
                if (remPlayer.PlayerIndex == playerIndex)
                {
                    foundPlayer = remPlayer;
                }
            }
            return foundPlayer;
        }

        public OnlinePlayerController FindRemotePlayer(NetworkPlayer player)
        {
            return remotePlayers.Find(p => p.NetworkPlayer == player);
        }

        /// <summary>
        /// Ping, acknowledgement and vehicle messages go to the remote that sent them, while game
        /// events are routed by the player index inside the message. Messages from unknown senders
        /// and unlisted types are dropped.
        /// </summary>
        public void HandleOnlineMessage(NetworkPlayer from, BaseOnlineMessage msg)
        {
            OnlinePlayerController remPlayer;
            MsgPing pingMsg;
            MsgGameEvent gameEventMsg;
            MsgGameEventAck gameEventAckMsg;
            MsgDynObjsUpdate msgDynObjsUpdate;

            MessageType msgType = msg.Type;
            switch(msgType)
            {
                case MessageType.Ping:
                    pingMsg = (MsgPing)msg;
                    remPlayer = FindRemotePlayer(from);
                    if(remPlayer != null)
                    {
                        remPlayer.HandlePingMessage(pingMsg);
                    }
                    break;
                case MessageType.GameEvent:
                    gameEventMsg = (MsgGameEvent)msg;
                    HandleGameEventMessage(gameEventMsg);
                    break;
                case MessageType.AcknowledgeGameEvent:
                    gameEventAckMsg = (MsgGameEventAck)msg;
                    HandleGameEventAckMessage(from, gameEventAckMsg);
                    break;
                case MessageType.VehiclesUpdate:
                    remPlayer = FindRemotePlayer(from);
                    if (remPlayer != null)
                    {
                        remPlayer.HandleOnlineMessage(from, msg);
                    }
                    break;
                case MessageType.VehicleEvent:
                    remPlayer = FindRemotePlayer(from);
                    if (remPlayer != null)
                    {
                        remPlayer.HandleOnlineMessage(from, msg);
                    }
                    break;
                case MessageType.VehicleEventAck:
                    remPlayer = FindRemotePlayer(from);
                    if (remPlayer != null)
                    {
                        remPlayer.HandleOnlineMessage(from, msg);
                    }
                    break;
                case MessageType.DynObjsUpdate:
                    msgDynObjsUpdate = (MsgDynObjsUpdate)msg;
                    HandleDynObjsUpdateMessage(msgDynObjsUpdate);
                    break;
            }
        }

        public delegate void OnlineMessageDelegate(BaseOnlineMessage msg, OnlinePlayerController playerCtrl);
        public event OnlineMessageDelegate GameEventMessageReceived;
        /// <summary>
        /// Raises GameEventMessageReceived only when there are subscribers.
        /// </summary>
        public void TriggerGameEventMessageRecieved(BaseOnlineMessage msg, OnlinePlayerController playerCtrl)
        {
            if(GameEventMessageReceived != null)
            {
                GameEventMessageReceived(msg, playerCtrl);
            }
        }

        private void HandleGameEventMessage(MsgGameEvent msg)
        {
            OnlinePlayerController sendingPlayer = FindRemotePlayer(msg.playerIndex);
            if(sendingPlayer != null)
            {
                sendingPlayer.HandleGameEventMessage(msg);
            }
        }

        private void HandleGameEventAckMessage(NetworkPlayer from, MsgGameEventAck msg)
        {
            OnlinePlayerController receivingPlayer = FindRemotePlayer(from);
            if(receivingPlayer != null)
            {
                receivingPlayer.HandleGameEventAckMessage(msg);
            }
        }

        public delegate void CountdownDelegate();
        public const float FinishAllPlayersCountdown = 30.0f;
        public const float RaceFinishedCountdown = 20.0f;
        public const float TimeToWaitAfterMutingToCheckAgain = 0.5f;

        /// <summary>
        /// Only the lobby owner announces ready and race start. Both events carry zero time because
        /// the race clock has not started.
        /// </summary>
        public void BroadcastReadyToStartGameMsg()
        {
            if(!localPlayer.IsLobbyOwner)
            {
                Logger.Log("Not sending ready to start because not the lobby owner!");
                return;
            }
            Logger.Log(LogChannels.Networking, "Broadcasting Ready-to-Start message");

            MsgGameEvent gameEventMsg = new MsgGameEvent();
            gameEventMsg.ticksSinceStart = 0;
            gameEventMsg.gameTime = 0.0f;
            gameEventMsg.playerIndex = localPlayer.PlayerIndex;
            gameEventMsg.eventType = OnlineGameEventType.PlayerReadyToStart;
            BroadcastGameEventMsg(gameEventMsg);
        }

        public void BroadcastStartRaceMsg()
        {
            if (!localPlayer.IsLobbyOwner)
            {
                Logger.Log("Not sending ready to start because not the lobby owner!");
                return;
            }

            MsgGameEvent gameEventMsg = new MsgGameEvent();
            gameEventMsg.ticksSinceStart = 0;
            gameEventMsg.gameTime = 0.0f;
            gameEventMsg.playerIndex = localPlayer.PlayerIndex;
            gameEventMsg.eventType = OnlineGameEventType.StartRace;
            BroadcastGameEventMsg(gameEventMsg);
        }

        /// <summary>
        /// Sends nothing until the local player has finished, then stamps the event with the
        /// current tick, race time and the player's total race time.
        /// </summary>
        public void BroadcastLocalPlayerFinishedRaceMsg()
        {
            LogicPlayer logicPlayer = localPlayer.Car.Player;
            if(!logicPlayer.FinishedRace)
            {
                return;
            }

            MsgGameEvent gameEventMsg = new MsgGameEvent();
            gameEventMsg.ticksSinceStart = ticksSinceGameStart;
            gameEventMsg.gameTime = raceMgr.RaceTime;
            gameEventMsg.playerIndex = logicPlayer.PlayerIndex;
            gameEventMsg.raceTime = logicPlayer.TotalRaceTime;

            gameEventMsg.eventType = OnlineGameEventType.PlayerFinishedRace;
            BroadcastGameEventMsg(gameEventMsg);
        }

        private void BroadcastGameEventMsg(MsgGameEvent msg)
        {
            foreach(OnlinePlayerController dstPlayer in remotePlayers)
            {
                dstPlayer.SendGameEventMessage(msg);
            }
        }

        public void BroadcastVehicleEventMsg(MsgVehicleEvent msg)
        {
            foreach(OnlinePlayerController dstPlayer in remotePlayers)
            {
                dstPlayer.SendVehicleEventMessage(msg);
            }
        }

        /// <summary>
        /// Only the lobby owner sends object state, and only while racing or paused. It sends at
        /// most once per 6 ticks: with the last send at tick 12, the next goes at tick 18.
        /// </summary>
        public void UpdateDynamicObjs()
        {
            if (localPlayer == null || !localPlayer.IsLobbyOwner)
                return;
            if (raceMgr.CurrState != RaceState.InRace && raceMgr.CurrState != RaceState.Paused)
                return;

            if (ticksSinceGameStart - lastDynObjUpdateTicks >= 6)
            {
                lastDynObjUpdateTicks = ticksSinceGameStart;

                FillDynObjsMessage();

                foreach (OnlinePlayerController dstPlayer in remotePlayers)
                {
                    dynObjUpdateMsg.SendMessage(dstPlayer.NetworkPlayer);
                }
            }
        }

        /// <summary>
        /// Copies up to the 15 highest-priority dynamic objects into the reused message, clearing
        /// it first, and stamps it with the current race time and tick.
        /// </summary>
        public void FillDynObjsMessage()
        {
            DynamicObjectsManager dynObjsMgr = Shared.ObjectTracker.GetObject<DynamicObjectsManager>();
            if (dynObjsMgr == null)
                return;
            dynObjsMgr.GetTopPriorityObjs(15, ref topDynObjs);

            dynObjUpdateMsg.objects.Clear();
            for(int i = 0; i < topDynObjs.Count; ++i)
            {
                dynObjUpdateMsg.objects.Add(new MsgDynObjInfo(topDynObjs[i]));
            }

            dynObjUpdateMsg.gameTime = raceMgr.RaceTime;
            dynObjUpdateMsg.ticksSinceStart = ticksSinceGameStart;
        }

        /// <summary>
        /// Messages stamped with a tick older than the last accepted update are ignored. Each known
        /// object then interpolates toward the received state at the message's game time, and
        /// unknown ids are skipped.
        /// </summary>
        public void HandleDynObjsUpdateMessage(MsgDynObjsUpdate msg)
        {
            DynamicObjectsManager dynObjsMgr = Shared.ObjectTracker.GetObject<DynamicObjectsManager>();
            if (dynObjsMgr == null || msg.ticksSinceStart < lastDynObjUpdateTicks)
                return;
            lastDynObjUpdateTicks = ticksSinceGameStart;

            for (int i = 0; i < msg.objects.Count; ++i)
            {
                MsgDynObjInfo objInfo = msg.objects[i];
                DynamicObj dynObj = dynObjsMgr.FindObjById(objInfo.id);

                if (dynObj != null)
                {
                    dynObj.StartInterpolating(msg.gameTime, objInfo.position, objInfo.rotation, objInfo.velocity, objInfo.angularVel);
                }
            }
        }

        private void UpdateVoiceChat(float dt)
        {
        }

        /// <summary>
        /// A remote is marked connected only when accepting its connection succeeds and it belongs
        /// to this race.
        /// </summary>
        public void OnP2PConnectionRequest(NetworkPlayer player)
        {
            if(networkMgr.AcceptP2PConnection(player))
            {
                OnlinePlayerController remPlayer = FindRemotePlayer(player);
                if(remPlayer != null)
                {
                    remPlayer.PlayerConnected = true;
                }
            }
        }

        /// <summary>
        /// Bytes that do not decode into a message are discarded.
        /// </summary>
        public void OnP2PMessageReceived(NetworkPlayer player, byte[] msg, uint msgSize)
        {
            BaseOnlineMessage baseMessage = BaseOnlineMessage.ConvertToMessage(msg, msgSize);
            if(baseMessage != null)
            {
                HandleOnlineMessage(player, baseMessage);
            }
        }
    }
}
