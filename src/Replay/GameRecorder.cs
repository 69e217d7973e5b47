/*
 * Records a race for replay. Init stores the RaceManager and subscribes to the crash, power-up,
 * respawn and elimination events of every car and its player. StartRecording opens a RaceRecording
 * and derives the keyframe period from the fixed timestep. While recording in the InRace state,
 * FixedUpdate asks for a new keyframe once the timer has moved past the period since the last one.
 * Each event handler takes a RaceEventInfo from a pool, stamps it with the same timer and appends
 * it, and StopRecording writes the recording to a file.
 */
using UnityEngine;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Vehicle;
using System;
using UnityEngine.SceneManagement;
using Shared.Inputs;
using Shared;

namespace Replay
{
    public class GameRecorder : MonoBehaviour
    {
        public const int DefaultKeyframesPoolSize = 8192; // each keyframe is ~64 bytes, therefore the pool is ~524ko per RaceCar in the game plus the possible events
        public const int DefaultEventsListSize = 1024;

        /// <summary>
        /// Folder for the finished recording; StopRecording combines it with the recording's own
        /// file name.
        /// </summary>
        [UnityEngine.HideInInspector]
        public string recordingsFolder = "";

        /// <summary>
        /// Values below 1 are treated as 1 when StartRecording computes the period.
        /// </summary>
        [UnityEngine.Tooltip("Every how many physics (fixed) ticks are we going to record the data")]
        public int fixedTicksRecordPeriod = 2;
        
        [UnityEngine.Tooltip("The time between recordings of the states of the interactive elements")]
        public float interactiveElemsRecordPeriod = 1f;

        public bool beginRecordingAtStart = true;

        private bool initialized = false;

        private bool isRecording = false;
        private RaceManager raceMgr = null;
        private RaceRecording recording = null;
       
        /// <summary>
        /// Placeholder until StartRecording sets it to the tick count times Time.fixedDeltaTime.
        /// </summary>
        private float timeBetweenKeyframes = 0.05f;
        /// <summary>
        /// Race time since recording began. It advances only during FixedUpdate ticks in the InRace
        /// state, so other race states add no time, and it stamps both keyframes and events.
        /// </summary>
        private float recordingTimer = 0f;

        private BasicPool<RaceKeyframe> raceKeyframesPool = new 
            BasicPool<RaceKeyframe>(DefaultKeyframesPoolSize);
        /// <summary>
        /// Eight times the race keyframe pool, or 65536 entries.
        /// </summary>
        private BasicPool<CarKeyframe> carKeyframesPool = new 
            BasicPool<CarKeyframe>(DefaultKeyframesPoolSize * 8);
        private BasicPool<RaceEventInfo> raceEventsPool = new 
            BasicPool<RaceEventInfo>(DefaultEventsListSize);
        /// <summary>
        /// Eight times fifteen times the race keyframe pool, or 983040 entries.
        /// </summary>
        private BasicPool<DynamicObjInfo> dynObjInfoPool = new 
            BasicPool<DynamicObjInfo>(DefaultKeyframesPoolSize * 8 * 15);

        //------------------------------------
        #region Properties
        //-----------------------------

        public RaceManager RaceMgr { get { return raceMgr; } }

        public bool Initialized { get { return initialized; } }
        public bool IsRecording { get { return isRecording; } }

        public float RecordingTimer { get { return recordingTimer; } }
        /// <summary>
        /// Returns the timer of the newest keyframe, or -1000 when there is none. The first tick
        /// after StartRecording therefore always records, since 0 - (-1000) exceeds any normal
        /// period.
        /// </summary>
        float LastRecordingTime
        {
            get 
            {
                if ((recording != null) && (recording.keyframes.Count > 0))
                {
                    return recording.keyframes[recording.keyframes.Count - 1].recordingTimer;
                }
                else return -1000f;
            }
        }

        public BasicPool<RaceKeyframe> RaceKeyframesPool { get { return raceKeyframesPool; } }
        public BasicPool<CarKeyframe> CarKeyframesPool { get { return carKeyframesPool; } }
        public BasicPool<RaceEventInfo> RaceEventsPool { get { return raceEventsPool; } }
        public BasicPool<DynamicObjInfo> DynObjInfoPool { get { return dynObjInfoPool; } }
        #endregion
        //-------------------------
        #region Unity callbacks
        //--------------------------

        void Start()
        {
            Destroy(this.gameObject);
        }
        void OnDestroy()
        {
            // Saving also happens here, so a recording still running when this object is destroyed
            // is written out.
            if (isRecording) StopRecording();
        }
        void FixedUpdate()
        {
            if (!initialized || !isRecording) return;

            if (raceMgr.CurrState == RaceState.InRace)
            {
                // Compares against the timer stored in the newest keyframe rather than counting
                // ticks.
                if (recordingTimer - LastRecordingTime > timeBetweenKeyframes)
                {
                    recording.RecordKeyframe(this);
                }
                recordingTimer += Time.fixedDeltaTime;
            }
        }
        #endregion
        //--------------
        #region Methods
        //-------------

        /// <summary>
        /// This should only be called after calling the raceMgr.Init function.
        /// It connects itself to some events that the race manager is going to call when occuring.
        /// </summary>
        public void Init(RaceManager raceMgr)
        {
            this.raceMgr = raceMgr;

            //----
            raceKeyframesPool.AllowNews = true;
            carKeyframesPool.AllowNews = true;
            raceEventsPool.AllowNews = true;
            //-----

            RegisterToEvents();
            // Set only after RegisterToEvents, which returns at once when initialized is true, so
            // a second Init never subscribes twice.
            initialized = true;
        }

        public void StartRecording()
        {
            // Ignored before Init and while already recording, so a running recording is never
            // replaced.
            if (!initialized || isRecording) return;

            recording = RaceRecording.StartRecording();
            // Example: fixedTicksRecordPeriod 2 with a 0.02 s fixed step gives 0.04 s between
            // keyframes.
            timeBetweenKeyframes = Mathf.Max(1, fixedTicksRecordPeriod) * Time.fixedDeltaTime;
            recordingTimer = 0f;
            isRecording = true;
        }

        public void StopRecording()
        {
            if (!isRecording) return;
            // Cleared first, so after this call FixedUpdate and the event handlers add nothing
            // more to this recording.
            isRecording = false;

            RaceRecording.SerializeToFile(Path.Combine(recordingsFolder, recording.Filename), recording);
        }

        private void RegisterToEvents()
        {
            if (initialized) return;

            // Requires raceMgr.Cars to be filled already, hence the rule that Init follows
            // raceMgr.Init; cars added later get no handlers.
            foreach (var car in raceMgr.Cars)
            {
                LogicPlayer player = car.Player;
                car.CarStartedCrash += OnCarStartedCrash;
                player.PlayerAcquiredPowerUp += OnPlayerAcquiredPowerUp;
                player.PlayerTriggeredPowerUp += OnPlayerTriggeredPowerUp;
                player.CarRespawned += OnPlayerRespawned;
                player.PlayerEliminated += OnPlayerEliminated;
            }
        }

        private void UnregisterToEvents()
        {
            // Removes the same five handlers from the same list of cars.
            foreach (var car in raceMgr.Cars)
            {
                LogicPlayer player = car.Player;
                car.CarStartedCrash -= OnCarStartedCrash;
                player.PlayerAcquiredPowerUp -= OnPlayerAcquiredPowerUp;
                player.PlayerTriggeredPowerUp -= OnPlayerTriggeredPowerUp;
                player.CarRespawned -= OnPlayerRespawned;
                player.PlayerEliminated -= OnPlayerEliminated;
            }
        }
        #endregion
        //------------------------
        #region Event methods
        //------------------------

        public void OnCarStartedCrash(RaceCar car, Vector3 crashPoint,
            float damage, DamageType dmgType, ulong seed)
        {
            // Each handler checks that a recording exists and that recording is on, so events
            // fired outside a recording are dropped without touching the pool.
            if ((recording != null) && isRecording)
            {
                RaceEventInfo eventInfo = raceEventsPool.Pop();
                eventInfo.type = RaceEventType.StartCrash;
                eventInfo.time = recordingTimer;
                eventInfo.playerIndex = car.Player.PlayerIndex;
                eventInfo.randomSeed = seed;

                eventInfo.crashPoint = crashPoint;
                eventInfo.damage = damage;
                eventInfo.damageType = dmgType;

                recording.events.Add(eventInfo);
            }
        }

        public void OnPlayerAcquiredPowerUp(LogicPlayer player, PowerUpType powerUpType)
        {
            if ((recording != null) && isRecording)
            {
                RaceEventInfo eventInfo = raceEventsPool.Pop();
                eventInfo.type = RaceEventType.AcquirePowerUp;
                eventInfo.time = recordingTimer;
                eventInfo.playerIndex = player.PlayerIndex;
                eventInfo.powerUp = powerUpType;

                recording.events.Add(eventInfo);
            }
        }

        public void OnPlayerTriggeredPowerUp(LogicPlayer player, BasePowerUp powerUp)
        {
            if ((recording != null) && (powerUp != null) && isRecording)
            {
                RaceEventInfo eventInfo = raceEventsPool.Pop();
                eventInfo.type = RaceEventType.TriggerPowerUp;
                eventInfo.time = recordingTimer;
                eventInfo.playerIndex = player.PlayerIndex;
                eventInfo.powerUp = powerUp.Type;
                // Both targets default to 0 and stay 0 when no missile target or magnet object is
                // found.
                eventInfo.targetPlayerIndex = 0;
                eventInfo.targetDynObjId = 0;

                // Only missiles record a target player and only magnets record a target object id;
                // other power-up types keep both zeros.
                if (eventInfo.powerUp == PowerUpType.Missile)
                {
                    MissilePowerUp missile = powerUp as MissilePowerUp;
                    if ((missile != null) && (missile.Target != null))
                    {
                        eventInfo.targetPlayerIndex = missile.Target.Player.PlayerIndex;
                    }
                }
                else if (eventInfo.powerUp == PowerUpType.Magnet)
                {
                    MagnetPowerUp magnet = powerUp as MagnetPowerUp;
                    if ((magnet != null) && (magnet.SelectedObj != null))
                    {
                        eventInfo.targetDynObjId = magnet.SelectedObj.ID;
                    }
                }

                recording.events.Add(eventInfo);
            }
        }

        public void OnPlayerRespawned(LogicPlayer player)
        {
            if ((recording != null) && isRecording)
            {
                RaceEventInfo eventInfo = raceEventsPool.Pop();
                eventInfo.type = RaceEventType.Respawn;
                eventInfo.time = recordingTimer;
                eventInfo.playerIndex = player.PlayerIndex;

                // Only position, facing and speed magnitude are stored, not the full velocity
                // vector.
                eventInfo.respawnPos = player.transform.position;
                eventInfo.respawnDir = player.transform.forward;
                eventInfo.respawnSpeed = player.Car.RB.velocity.magnitude;

                recording.events.Add(eventInfo);
            }
        }

        public void OnPlayerEliminated(LogicPlayer player)
        {
            if ((recording != null) && isRecording)
            {
                RaceEventInfo eventInfo = raceEventsPool.Pop();
                eventInfo.type = RaceEventType.EliminatePlayer;
                eventInfo.time = recordingTimer;
                eventInfo.playerIndex = player.PlayerIndex;

                recording.events.Add(eventInfo);
            }
        }
        #endregion
    }
}
