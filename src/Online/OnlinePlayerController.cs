/*
 * Keeps one peer of an online race in step with this machine, with one instance per network
 * player. An instance for the local player listens to its car's power-up, crash and respawn events
 * (and, for the lobby owner, those of the AI cars), turns them into vehicle event messages and
 * broadcasts them. It also sends a vehicle state snapshot to every remote player on every sixth
 * tick. An instance for a remote player receives that peer's messages through HandleOnlineMessage,
 * applies snapshots and events to the cars, acks events, resends its own pending event until acked
 * or expired, and measures lag with periodic pings. Init must run before Update, and ShutDown
 * unsubscribes everything and nulls the references Update and the handlers read.
 */
using System;
using Shared.Networking;
using Vehicle;
using UnityEngine;


namespace Online {
    public class OnlinePlayerController {
        private OnlineRaceController onlineRaceCtrl;
        private NetworkManager networkMgr;
        private NetworkPlayer networkPlayer;
        private RaceCar car;
        private OnlineInputController carInputController;
        private bool readyToStartRace;

        public OnlineRaceController OnlineRaceCtrl => onlineRaceCtrl;
        public NetworkPlayer NetworkPlayer => networkPlayer;
        public RaceCar Car => car;
        public bool PlayerConnected { get => playerConnected; internal set => playerConnected = value; }
        public bool ReadyToStartRace => readyToStartRace;
        public bool IsLobbyOwner => networkPlayer.IsLobbyOwner;
        public int PlayerIndex => playerIndex;
        public float AvgLag => lagAggregator.Avg;
        public float MinLag => lagAggregator.Min;
        public float MaxLag => lagAggregator.Max;
        /// <summary>
        /// Wires the controller to its car and player. A remote car's input controller must be an
        /// OnlineInputController, or the call on the next lines throws. The event and P2P
        /// subscriptions made here are the ones ShutDown removes.
        /// </summary>
        public void Init(OnlineRaceController raceCtrl, RaceCar car, NetworkPlayer networkPlayer) {
            networkMgr = NetworkManager.Instance;

            onlineRaceCtrl = raceCtrl;
            this.car = car;
            this.networkPlayer = networkPlayer;

            // For a remote lobby owner, every AI car is switched to online inputs tied to this
            // controller, so the owner's snapshots drive those cars here.
            if (networkPlayer.Type == NetworkPlayerType.Remote) {
                carInputController = car.InputController as OnlineInputController;
                carInputController.SetOnlinePlayerController(this);
                if (networkPlayer.IsLobbyOwner) {
                    SwapAIInputsForOnline();
                }
            } else {
                // A local player has no online input controller; its own car events are what this
                // instance turns into outgoing vehicle event messages.
                carInputController = null;
                RegisterToGameEventsForCar(car, true);

                // The lobby owner also broadcasts events for AI cars, so its local instance
                // subscribes to every car whose input type is currently AI.
                if (networkPlayer.IsLobbyOwner) {
                    foreach (RaceCar aiCar in raceCtrl.RaceMgr.Cars) { //make sure to listen to game events from the player controllers when swapping back to AI
                        if (aiCar.InputType == Shared.Inputs.InputType.AI) {
                            RegisterToGameEventsForCar(aiCar, true);
                        }
                    }
                }
            }

            // Cached index, used to validate incoming vehicle events and to tag outgoing pings; it
            // stays -1 until Init runs.
            playerIndex = car.Player.PlayerIndex;

            // Without the matching removal in ShutDown, the network manager would keep calling a
            // controller whose references are null.
            networkMgr.P2PConnectionAccepted += OnP2PConnectionAccepted;
            networkMgr.P2PConnectionFailed += OnP2PConnectionFailed;
        }


        /// <summary>
        /// Tears the controller down in reverse of Init. The unsubscriptions need car,
        /// networkPlayer and onlineRaceCtrl, so they must run before those fields are nulled at the
        /// end.
        /// </summary>
        public void ShutDown() {
            if (networkPlayer.Type != NetworkPlayerType.Local) {
                networkMgr.CloseP2PConnection(networkPlayer);
            }

            networkMgr.P2PConnectionAccepted -= OnP2PConnectionAccepted;
            networkMgr.P2PConnectionFailed -= OnP2PConnectionFailed;

            RegisterToGameEventsForCar(car, false);

            // Mirrors the AI-car registration Init does for a lobby owner, picking the AI cars by
            // their input type at shutdown time.
            if (networkPlayer != null && networkPlayer.IsLobbyOwner) {
                foreach (RaceCar aiCar in onlineRaceCtrl.RaceMgr.Cars) {
                    if (aiCar.InputType == Shared.Inputs.InputType.AI) {
                        RegisterToGameEventsForCar(aiCar, false);
                    }
                }
            }

            networkPlayer = null;
            onlineRaceCtrl = null;
            networkMgr = null;
            car = null;
            carInputController = null;
        }


        /// <summary>
        /// The local variable car shadows the field; each AI car in the race manager is handed this
        /// controller as its online input source.
        /// </summary>
        private void SwapAIInputsForOnline() {
            RaceManager raceMgr = onlineRaceCtrl.RaceMgr;
            for (int i = 0; i < raceMgr.Cars.Length; ++i) {
                var car = raceMgr.Cars[i];
                if (car.InputType == Shared.Inputs.InputType.AI) {
                    car.SwapAIInputsForOnlineInputs(this);
                }
            }
        }

        /// <summary>
        /// Both branches touch the same four events. Registering a car twice would make each of its
        /// events produce two messages, because C# event handlers stack.
        /// </summary>
        private void RegisterToGameEventsForCar(RaceCar car, bool register) {
            if (register) {
                car.Player.PlayerAcquiredPowerUp += OnPlayerAcquiredPowerUp;
                car.Player.PlayerTriggeredPowerUp += OnPlayerTriggeredPowerUp;
                car.Player.CarRespawned += OnCarRespawned;
                car.CarStartedCrash += OnCarStartedCrash;
            } else {
                car.Player.PlayerAcquiredPowerUp -= OnPlayerAcquiredPowerUp;
                car.Player.PlayerTriggeredPowerUp -= OnPlayerTriggeredPowerUp;
                car.Player.CarRespawned -= OnCarRespawned;
                car.CarStartedCrash -= OnCarStartedCrash;
            }
        }


        public delegate void VehicleEventDelegate(MsgVehicleEvent msg, OnlinePlayerController playerCtrl);        

        /// <summary>
        /// Raised after an incoming vehicle event has been applied and acked, with this controller
        /// as the source.
        /// </summary>
        public event VehicleEventDelegate VehicleEventMsgReceived;

        /// <summary>
        /// The local instance sends snapshots and retries its game events; a remote instance
        /// retries its vehicle events and measures lag.
        /// </summary>
        public void Update(float dt) {
            if (networkPlayer.Type == NetworkPlayerType.Local) {
                UpdateVehiclesMsg(dt);
                UpdatePendingGameEventMsgs(dt);
                UpdatePendingVehicleEventMsgs(dt);
            } else {
                UpdatePendingVehicleEventMsgs(dt);
                UpdateLag();
            }
        }

        /// <summary>
        /// Ignores null messages and any message that arrives after ShutDown has cleared
        /// onlineRaceCtrl. Only messages from this controller's player, or with no sender, are
        /// dispatched.
        /// </summary>
        public void HandleOnlineMessage(NetworkPlayer from, BaseOnlineMessage msg) {
            if (msg == null || onlineRaceCtrl == null) {
                return;
            }

            // Only handle remote players here - for local players, the message might loop back at somewhere after network update
            if (from == networkPlayer || from == null) {
                switch (msg.Type) {
                    case MessageType.VehiclesUpdate: {
                        MsgVehiclesUpdate vehiclesMsg = msg as MsgVehiclesUpdate;
                        HandleVehiclesUpdateMsg(vehiclesMsg);
                    } break;
                    case MessageType.VehicleEvent: {
                        MsgVehicleEvent eventMsg = msg as MsgVehicleEvent;
                        HandleVehicleEventMsg(eventMsg);
                    } break;
                    case MessageType.VehicleEventAck: {
                        MsgVehicleEventAck ackMsg = msg as MsgVehicleEventAck;
                        HandleVehicleEventAckMessage(ackMsg);
                    } break;
                    // Any other message type is logged and dropped here.
                    default:
                        Logger.LogWarningFormat(LogChannels.Online, "Error! Received message for handling in the team controller of type {0} (which shouldn't be handled here)", msg.Type);
                        break;
                }
            }
        }

        // Vehicle messages
        #region Vehicles Update Message
        private MsgVehiclesUpdate vehiclesMsg = new MsgVehiclesUpdate();
        public const float PeriodToSendUpdateMsg = 0.05f;
        public const int MaxExtrapolationTicks = 30;

        /// <summary>
        /// Reuses one message object. While the race is in progress or paused, it sends on ticks 0,
        /// 6, 12 and so on. Slot 0 is always this car; for the lobby owner, slots 1 and up hold the
        /// AI cars in race manager order. The list grows on demand, and its entries are refilled in
        /// place.
        /// </summary>
        private void UpdateVehiclesMsg(float dt) {
            RaceManager raceMgr = onlineRaceCtrl.RaceMgr;
            if (raceMgr.CurrState == RaceState.InRace || raceMgr.CurrState == RaceState.Paused) {
                if (onlineRaceCtrl.TicksSinceGameStart % 6 == 0) {
                    int ticks = onlineRaceCtrl.TicksSinceGameStart;
                    float gameTime = raceMgr.RaceTime;
                    vehiclesMsg.ticksSinceStart = ticks;
                    vehiclesMsg.gameTime = gameTime;
                    if (vehiclesMsg.players.Count < 1) {
                        vehiclesMsg.players.Add(new MsgPlayerInfo());
                    }
                    vehiclesMsg.players[0].FillFromVehicle(car);
                    if (networkPlayer.IsLobbyOwner) {
                        int iMsgPlayer = 1;
                        for (int i = 0; i < raceMgr.Cars.Length; ++i) {
                            RaceCar otherCar = raceMgr.Cars[i];
                            if (otherCar.InputType == Shared.Inputs.InputType.AI) {
                                if (vehiclesMsg.players.Count <= iMsgPlayer) {
                                    vehiclesMsg.players.Add(new MsgPlayerInfo());
                                }
                                vehiclesMsg.players[iMsgPlayer].FillFromVehicle(otherCar);
                                iMsgPlayer++;
                            }
                        }
                    }

                    // The same snapshot object goes to every remote player in turn.
                    foreach (var otherPlayer in onlineRaceCtrl.RemotePlayers) {
                        vehiclesMsg.SendMessage(otherPlayer.networkPlayer);
                    }
                }
            }
        }

        /// <summary>
        /// Each entry picks its car by index into the race manager's car list, and out-of-range
        /// indices are skipped. Only cars driven by an OnlineInputController take the data, so an
        /// entry for a locally driven car has no effect.
        /// </summary>
        private void HandleVehiclesUpdateMsg(MsgVehiclesUpdate vehiclesMsg) {
            RaceManager raceMgr = onlineRaceCtrl.RaceMgr;
            int msgTickStart = vehiclesMsg.ticksSinceStart;
            _ = vehiclesMsg.gameTime;
            for (int i = 0; i < vehiclesMsg.players.Count; ++i) {
                var playerMsg = vehiclesMsg.players[i];
                int playerIndex = playerMsg.index;
                if (playerIndex < 0 || playerIndex >= raceMgr.Cars.Length) {
                    continue;
                }
                var playerCar = raceMgr.Cars[playerIndex];
                if (playerCar.InputController is OnlineInputController onlineInputCtrl) {
                    onlineInputCtrl.UpdateInfoWithMessage(playerMsg, msgTickStart);
                }
            }
        }
        #endregion

        #region VehicleEvent messages
        /// <summary>
        /// Seconds since the pending vehicle event was last sent, compared against
        /// TimeToResendVehicleEventMsg.
        /// </summary>
        private float vehicleEventTimer = 0;
        /// <summary>
        /// Last event this side acked, used to drop a resend of that same id.
        /// </summary>
        private MsgVehicleEvent lastAckVehicleEventMsg = null;
        private MsgVehicleEvent pendingVehicleEventMsg = null;  //just accept one until receive ack
        /// <summary>
        /// Starts at 1 and increases with each send. Being a short, it wraps to -32768 after 32767
        /// in the default unchecked context.
        /// </summary>
        private short vehicleEventNextId = 1;
        /// <summary>
        /// Lifetime of a pending event, counted from the tick stored in the message itself.
        /// </summary>
        public const int MaxTicksToKeepPendingVehicleEventMsg = 60;
        public const float TimeToResendVehicleEventMsg = 0.15f;

        /// <summary>
        /// Example: an event stamped at tick 100 is resent every 0.15 s of accumulated dt through
        /// tick 159. At tick 160 it is sent one last time and dropped, acked or not.
        /// </summary>
        private void UpdatePendingVehicleEventMsgs(float dt) {
            if (pendingVehicleEventMsg != null) {
                if ((onlineRaceCtrl.TicksSinceGameStart - pendingVehicleEventMsg.ticksSinceStart) < MaxTicksToKeepPendingVehicleEventMsg) {
                    vehicleEventTimer += dt;
                    if (vehicleEventTimer >= TimeToResendVehicleEventMsg) {
                        pendingVehicleEventMsg.SendMessage(networkPlayer);
                        vehicleEventTimer = 0;
                    }
                } else {
                    pendingVehicleEventMsg.SendMessage(networkPlayer);
                    pendingVehicleEventMsg = null;
                    vehicleEventTimer = 0;
                }
            }
        }

        /// <summary>
        /// Local instances never send here. A new event replaces any pending one, so an earlier
        /// event that has not been acked stops being retried.
        /// </summary>
        public void SendVehicleEventMessage(MsgVehicleEvent msg) {
            if (networkPlayer.Type == NetworkPlayerType.Local) {
                return;
            }
            pendingVehicleEventMsg = msg;
            pendingVehicleEventMsg.id = vehicleEventNextId;
            vehicleEventNextId++;
            pendingVehicleEventMsg.SendMessage(networkPlayer);
        }

        /// <summary>
        /// Validates the event, applies it, acks it and notifies listeners, in that order. The
        /// event must be for this player's car. The only exception is a lobby owner sending for an
        /// AI car.
        /// </summary>
        public void HandleVehicleEventMsg(MsgVehicleEvent msg) {
            RaceManager raceMgr = onlineRaceCtrl.RaceMgr;
            if (msg.playerIndex < 0 || msg.playerIndex >= raceMgr.Cars.Length) {
                return;
            }

            RaceCar car = raceMgr.Cars[msg.playerIndex];

            //make sure the event relates to the car this controller is associated to
            if (playerIndex != msg.playerIndex) {
                //allow spoofing player index only for lobby owners, they might need to update AI cars too
                if (car.InputType != Shared.Inputs.InputType.AI || !networkPlayer.IsLobbyOwner) {
                    Logger.LogWarningFormat(LogChannels.Online, "Invalid player index in the message ({0}). It's not the player's index ({1}) and this is not lobby owner or the player index is not an AI player!", msg.playerIndex, playerIndex);
                    return;
                }
            }

            // Only the last acked id is remembered. A repeat of that id returns here without being
            // applied or acked again, while older ids are not caught.
            if (lastAckVehicleEventMsg != null && lastAckVehicleEventMsg.id == msg.id) {
                return; //we already done this (perhaps we were to slow sending back the ACK?)
            }

            DoHandleVehicleEvent(msg, car);
            SendVehicleEventAckMessage(msg);

            if (VehicleEventMsgReceived != null) {
                VehicleEventMsgReceived(msg, this);
            }
        }

        /// <summary>
        /// Replays a remote car's event on the local copy of that car. Event types not listed in
        /// the switch are ignored.
        /// </summary>
        private void DoHandleVehicleEvent(MsgVehicleEvent msg, RaceCar car) {
            switch (msg.eventType) {
                case OnlineVehicleEventType.AcquirePowerUp:
                    car.Player.AcquirePowerUp(msg.powerUpType);
                    break;
                // The target travels with the trigger, so it is set on the local power-up before
                // execution; that way the remote effect uses the sender's choice.
                case OnlineVehicleEventType.TriggerPowerUp: {
                    //set info first
                    BasePowerUp powerUp = car.Player.PowerUp;
                    if (powerUp != null) {
                        if (powerUp.Type == PowerUpType.Missile) {
                            RaceManager raceMgr = onlineRaceCtrl.RaceMgr;
                            MissilePowerUp missilePU = powerUp as MissilePowerUp;
                            // An index of -1, which the sender uses for no target, or any
                            // out-of-range index leaves the missile's current target unchanged.
                            RaceCar targetCar = (msg.targetPlayerIndex >= 0 && msg.targetPlayerIndex < raceMgr.Cars.Length) ? raceMgr.Cars[msg.targetPlayerIndex] : null;
                            if (missilePU != null && targetCar != null) {
                                missilePU.Target = targetCar;
                            }
                        } else if (powerUp.Type == PowerUpType.Magnet) {
                            DynamicObjectsManager dynObjMgr = Shared.ObjectTracker.GetObject<DynamicObjectsManager>();
                            MagnetPowerUp magnetPU = powerUp as MagnetPowerUp;
                            DynamicObj target = dynObjMgr.FindObjById(msg.targetDynObjId);
                            // The magnet's selection is overwritten only while it is still
                            // selecting an object and the id resolves to an object.
                            if (magnetPU != null && target != null && magnetPU.CurrState == MagnetPowerUp.State.SelectingObject) {
                                magnetPU.SelectedObj = target;
                            }
                        }
                    }

                    //now actually trigger
                    car.Player.ExecutePowerUp();
                }
                break;
                case OnlineVehicleEventType.EnterCrashState:
                    // Crash point, damage, damage type and seed are passed through exactly as the
                    // sender captured them.
                    car.ForceStartCrash(msg.crashPoint, msg.damage, msg.damageType, msg.randomSeed);
                    break;
                case OnlineVehicleEventType.Respawn:
                    car.Player.ForceRespawnAtPosition(msg.respawnPos, msg.respawnDir, msg.respawnSpeed);
                    break;
            }
        }

        /// <summary>
        /// Records the event as last acked for duplicate checks. The ack echoes the event's type,
        /// player index and id, stamped with this side's current tick and race time.
        /// </summary>
        public void SendVehicleEventAckMessage(MsgVehicleEvent eventMsg) {
            lastAckVehicleEventMsg = eventMsg;
            MsgVehicleEventAck ackMsg = new MsgVehicleEventAck() {
                ticksSinceStart = onlineRaceCtrl.TicksSinceGameStart,
                gameTime = onlineRaceCtrl.RaceMgr.RaceTime,
                eventType = eventMsg.eventType,
                playerIndex = eventMsg.playerIndex,
                id = eventMsg.id
            };
            ackMsg.SendMessage(networkPlayer);
        }

        /// <summary>
        /// Clears the pending event when the ack's event type matches; the id is not compared.
        /// </summary>
        public void HandleVehicleEventAckMessage(MsgVehicleEventAck ackMsg) {
            if (pendingVehicleEventMsg != null && pendingVehicleEventMsg.eventType == ackMsg.eventType) {
                pendingVehicleEventMsg = null;
            }
        }
        #endregion

        // Game event messages
        #region GameEvent messages
        private MsgGameEvent lastAckGameEventMsg = null;
        /// <summary>
        /// Same one-slot retry scheme as vehicle events, with a longer lifetime and slower resend;
        /// these messages carry no id.
        /// </summary>
        private MsgGameEvent pendingGameEventMsg = null;  //just accept one until receive ack
        private float gameEventTimer = 0;
        /// <summary>
        /// 300 ticks, against 60 for vehicle events.
        /// </summary>
        public const int MaxTicksToKeepPendingGameEventMsg = 300;
        public const float TimeToResendGameEventMsg = 0.25f;

        /// <summary>
        /// Update calls this only on the local instance. Example: a message stamped at tick 1000 is
        /// resent every 0.25 s through tick 1299, gets a final send at tick 1300 and is dropped.
        /// </summary>
        private void UpdatePendingGameEventMsgs(float dt) {
            if (pendingGameEventMsg != null) {
                if ((onlineRaceCtrl.TicksSinceGameStart - pendingGameEventMsg.ticksSinceStart) < MaxTicksToKeepPendingGameEventMsg) {
                    gameEventTimer += dt;
                    if (gameEventTimer >= TimeToResendGameEventMsg) {
                        pendingGameEventMsg.SendMessage(networkPlayer);
                        gameEventTimer = 0;
                    }
                } else {
                    pendingGameEventMsg.SendMessage(networkPlayer);
                    pendingGameEventMsg = null;
                    gameEventTimer = 0;
                }
            }
        }

        /// <summary>
        /// With no id, a duplicate is recognised by matching both event type and send tick against
        /// the last acked message. Anything else goes to the race controller, which is left to ack
        /// it.
        /// </summary>
        public void HandleGameEventMessage(MsgGameEvent msg) {
            bool wasAck = false;
            if (lastAckGameEventMsg != null) {
                wasAck = (lastAckGameEventMsg.eventType == msg.eventType && lastAckGameEventMsg.ticksSinceStart == msg.ticksSinceStart);
            }

            if (!wasAck) {
                onlineRaceCtrl.TriggerGameEventMessageRecieved(msg, this);
            }
        }

        /// <summary>
        /// Replaces any pending game event and sends it at once; the resend timer is not reset
        /// here.
        /// </summary>
        public void SendGameEventMessage(MsgGameEvent msg) {
            pendingGameEventMsg = msg;
            pendingGameEventMsg.SendMessage(networkPlayer);
        }

        /// <summary>
        /// The ack carries this controller's player index, not one from the event, and the tick and
        /// time of when it is sent.
        /// </summary>
        public void SendGameEventAckMessage(MsgGameEvent eventMsg) {
            lastAckGameEventMsg = eventMsg;
            MsgGameEventAck ackMsg = new MsgGameEventAck() {
                ticksSinceStart = onlineRaceCtrl.TicksSinceGameStart,
                gameTime = onlineRaceCtrl.RaceMgr.RaceTime,
                eventType = eventMsg.eventType,
                playerIndex = playerIndex
            };
            ackMsg.SendMessage(networkPlayer);
        }

        /// <summary>
        /// Clears the pending message on a matching event type. An ack for PlayerReadyToStart marks
        /// this player ready, and every ack is also passed on to the race controller.
        /// </summary>
        public void HandleGameEventAckMessage(MsgGameEventAck ackMsg) {
            if (pendingGameEventMsg != null && pendingGameEventMsg.eventType == ackMsg.eventType) {
                pendingGameEventMsg = null;
            }

            if (ackMsg.eventType == OnlineGameEventType.PlayerReadyToStart) {
                readyToStartRace = true;
            }

            onlineRaceCtrl.TriggerGameEventMessageRecieved(ackMsg, this);
        }
        #endregion

        #region Lag messages

        private int playerIndex = -1;
        /// <summary>
        /// Starts true and is changed only by the two P2P handlers below.
        /// </summary>
        private bool playerConnected = true;
        private LagAggregator lagAggregator = new LagAggregator();
        private MsgPing pingMsg = new MsgPing();
        /// <summary>
        /// Real time at which the latest ping was sent; the round trip is measured from it.
        /// </summary>
        private float lastLagCheckRealTime = 0;
        /// <summary>
        /// Id of the latest ping sent. It differs from lastLagIdAck while that ping is still
        /// unanswered.
        /// </summary>
        private int lastLagId = 0;
        private int lastLagIdAck = 0;
        public const float IntervalToCheckLag = 2; //seconds

        
        /// <summary>
        /// Runs only for a remote player with an open P2P connection, at most once every 2 s of
        /// real time. Realtime is not affected by time scale, so pauses do not stop it. Example:
        /// ping 3 sent at 10.0 s gets no reply; at 12.1 s a lag of 2 is recorded as a lower bound,
        /// and ping 4 is sent.
        /// </summary>
        private void UpdateLag() {
            if (networkPlayer == null || networkPlayer.Type != NetworkPlayerType.Remote) {
                return;
            }
            float realTime = Time.realtimeSinceStartup;
            if (realTime - lastLagCheckRealTime > IntervalToCheckLag && networkPlayer.P2PConnectionOpen) {
                lastLagCheckRealTime = realTime;
                if (lastLagId != lastLagIdAck) {
                    lagAggregator.AddLag(IntervalToCheckLag); //we didn't get the reply so we assume that the lag is at least this much
                }
                lastLagId++;
                pingMsg.ack = false;
                pingMsg.id = lastLagId;
                pingMsg.playerIndex = playerIndex;
                pingMsg.SendMessage(networkPlayer);
            }
        }

        /// <summary>
        /// An incoming ping is echoed back only if it names the local player's index, and the same
        /// message object is sent back with ack set. A reply counts only if it answers the latest
        /// ping, so late replies to older pings are dropped.
        /// </summary>
        public void HandlePingMessage(MsgPing msg) {
            if (!msg.ack) {
                if (msg.playerIndex == onlineRaceCtrl.LocalPlayer.PlayerIndex) {
                    //send it back
                    msg.ack = true;
                    msg.SendMessage(networkPlayer);
                }
            } else {
                //check if msg is valid and update latency info
                if (msg.id == lastLagId) {
                    lastLagIdAck = msg.id;
                    // Example: ping sent at 20.00 s and reply handled at 20.12 s adds a lag of
                    // 0.12.
                    float delta = Time.realtimeSinceStartup - lastLagCheckRealTime;
                    lagAggregator.AddLag(delta);
                }
            }
        }

        #endregion

        /// <summary>
        /// Sets the flag for whichever player's connection was accepted, because the player
        /// argument is not checked.
        /// </summary>
        public void OnP2PConnectionAccepted(NetworkPlayer player) {
            playerConnected = true;
        }

        /// <summary>
        /// Only a failure on this controller's own player clears the flag.
        /// </summary>
        public void OnP2PConnectionFailed(NetworkPlayer player) {
            if (player == networkPlayer) {
                playerConnected = false;
            }
        }

        /// <summary>
        /// Each of these handlers works only on the local instance. The message uses the index of
        /// the player that raised the event, so events for the owner's AI cars carry the AI car's
        /// index.
        /// </summary>
        public void OnPlayerAcquiredPowerUp(LogicPlayer player, PowerUpType powerUp) {
            if (networkPlayer.Type != NetworkPlayerType.Local) {
                return;
            }

            MsgVehicleEvent msgVehEvent = new MsgVehicleEvent();
            msgVehEvent.gameTime = onlineRaceCtrl.RaceMgr.RaceTime;
            msgVehEvent.ticksSinceStart = onlineRaceCtrl.TicksSinceGameStart;
            msgVehEvent.playerIndex = player.PlayerIndex;
            msgVehEvent.eventType = OnlineVehicleEventType.AcquirePowerUp;
            msgVehEvent.powerUpType = powerUp;

            onlineRaceCtrl.BroadcastVehicleEventMsg(msgVehEvent);
        }

        public void OnPlayerTriggeredPowerUp(LogicPlayer player, BasePowerUp powerUp) {
            if (networkPlayer.Type != NetworkPlayerType.Local) {
                return;
            }
            MsgVehicleEvent msgVehEvent = new MsgVehicleEvent();
            msgVehEvent.gameTime = onlineRaceCtrl.RaceMgr.RaceTime;
            msgVehEvent.ticksSinceStart = onlineRaceCtrl.TicksSinceGameStart;
            msgVehEvent.playerIndex = player.PlayerIndex;
            msgVehEvent.eventType = OnlineVehicleEventType.TriggerPowerUp;
            msgVehEvent.powerUpType = powerUp.Type;

            // Both targets default to -1. Only the field that fits the power-up type is then
            // filled, which is what the receiver reads before executing.
            msgVehEvent.targetPlayerIndex = -1;
            msgVehEvent.targetDynObjId = -1;
            if (powerUp.Type == PowerUpType.Magnet) {
                DynamicObj dynObj = (powerUp as MagnetPowerUp).SelectedObj;
                msgVehEvent.targetDynObjId = dynObj != null ? dynObj.ID : -1;
            } else if (powerUp.Type == PowerUpType.Missile) {
                RaceCar target = (powerUp as MissilePowerUp).Target;
                msgVehEvent.targetPlayerIndex = target != null ? target.Player.PlayerIndex : -1;
            }

            onlineRaceCtrl.BroadcastVehicleEventMsg(msgVehEvent);
        }

        /// <summary>
        /// The seed captured before the crash animation is sent along with the crash point, damage
        /// and type, for the receiver's ForceStartCrash.
        /// </summary>
        public void OnCarStartedCrash(RaceCar car, Vector3 crashPoint, float damage, DamageType damageType, ulong seedBeforeCrashAnim) {
            if (networkPlayer.Type != NetworkPlayerType.Local) {
                return;
            }

            MsgVehicleEvent msgVehEvent = new MsgVehicleEvent();
            msgVehEvent.gameTime = onlineRaceCtrl.RaceMgr.RaceTime;
            msgVehEvent.ticksSinceStart = onlineRaceCtrl.TicksSinceGameStart;
            msgVehEvent.playerIndex = car.Player.PlayerIndex;
            msgVehEvent.eventType = OnlineVehicleEventType.EnterCrashState;
            msgVehEvent.randomSeed = seedBeforeCrashAnim;
            msgVehEvent.crashPoint = crashPoint;
            msgVehEvent.damage = damage;
            msgVehEvent.damageType = damageType;

            onlineRaceCtrl.BroadcastVehicleEventMsg(msgVehEvent);
        }

        /// <summary>
        /// Sends position, forward direction and speed as a scalar. The receiver rebuilds the
        /// respawn from these three values through ForceRespawnAtPosition.
        /// </summary>
        public void OnCarRespawned(LogicPlayer player) {
            if (networkPlayer.Type != NetworkPlayerType.Local) {
                return;
            }

            MsgVehicleEvent msgVehEvent = new MsgVehicleEvent();
            msgVehEvent.gameTime = onlineRaceCtrl.RaceMgr.RaceTime;
            msgVehEvent.ticksSinceStart = onlineRaceCtrl.TicksSinceGameStart;
            msgVehEvent.playerIndex = player.PlayerIndex;
            msgVehEvent.eventType = OnlineVehicleEventType.Respawn;
            msgVehEvent.respawnPos = player.transform.position;
            msgVehEvent.respawnDir = player.transform.forward;
            msgVehEvent.respawnSpeed = player.Car.RB.velocity.magnitude;

            onlineRaceCtrl.BroadcastVehicleEventMsg(msgVehEvent);
        }
    }
}
