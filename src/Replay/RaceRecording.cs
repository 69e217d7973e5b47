/*
 * Records a race as a list of timestamped keyframes plus a list of race events, and plays it back.
 * While recording, RecordKeyframe takes pooled objects from a GameRecorder and captures cars,
 * prioritised dynamic objects and, at a slower rate, interactive element states. For playback,
 * StartPlayback must be called first; UpdatePlayback then finds the two keyframes around the
 * playback time, blends them into one working keyframe, and executes events that are due.
 * ForceSetState jumps to a keyframe, undoes later events and places the cars. Recordings are
 * written with BinaryFormatter through custom ISerializable methods, and on load a binder
 * restricts which types may appear.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using Vehicle;

namespace Replay
{
    /// <summary>
    /// One snapshot of the race at a moment of recording. It is used both for stored keyframes and
    /// as the working keyframe that playback rebuilds each frame.
    /// </summary>
    [Serializable]
    public class RaceKeyframe : ISerializable
    {
        /// <summary>
        /// Time on the recorder's clock when the snapshot was taken. Playback searches and
        /// interpolates on this value, not on raceTime.
        /// </summary>
        public float recordingTimer;
        public float raceTime;
        /// <summary>
        /// One entry per car, in the same order as RaceManager.Cars. ForceSetState and Interpolate
        /// depend on that index matching.
        /// </summary>
        public CarKeyframe[] cars;
        /// <summary>
        /// Left empty on frames where interactive elements were not sampled. Playback checks this
        /// through the Count test in UpdatePlayback.
        /// </summary>
        public List<BaseInteractiveElemState> interactiveElemsState = new List<BaseInteractiveElemState>();
        public List<DynamicObjInfo> dynamicObjects = new List<DynamicObjInfo>();
        
        public RaceKeyframe()
        {

        }

        /// <summary>
        /// Fills this keyframe from the live race. Car and dynamic-object entries come from the
        /// recorder's pools, so a reused keyframe gets a new cars array sized to the current car
        /// count. The two lists are cleared before they are refilled.
        /// </summary>
        public void RecordCurrentFrame(GameRecorder recorder, bool recordInteractiveElems, List<DynamicObj> topPriorityObjs)
        {
            RaceManager raceMgr = recorder.RaceMgr;

            recordingTimer = recorder.RecordingTimer;
            raceTime = raceMgr.RaceTime;

            Vehicle.RaceCar[] cars = raceMgr.Cars;
            this.cars = new CarKeyframe[cars.Length];
            for (int i = 0; i < cars.Length; i++)
            {
                // The pooled CarKeyframe is overwritten by RecordData, so any data it held before
                // is replaced.
                CarKeyframe car = recorder.CarKeyframesPool.Pop();
                car.RecordData(cars[i]);
                this.cars[i] = car;
            }

            dynamicObjects.Clear();
            for (int i = 0; i < topPriorityObjs.Count; i++)
            {
                DynamicObjInfo objInfo = recorder.DynObjInfoPool.Pop();
                DynamicObj obj = topPriorityObjs[i];
                objInfo.FillFromDynamicObj(obj);
                dynamicObjects.Add(objInfo);
            }

            interactiveElemsState.Clear();
            // Interactive elements are sampled only on the frames chosen by
            // RaceRecording.RecordKeyframe, so most keyframes carry an empty list.
            if (recordInteractiveElems)
            {
                foreach (BaseInteractiveElem elem in raceMgr.InteractiveElems)
                {
                    BaseInteractiveElemState state = elem.GetState();
                    // Elements that return no state are skipped, so the list can be shorter than
                    // InteractiveElems.
                    if (state != null)
                    { 
                        interactiveElemsState.Add(state);
                    }
                }
            }
        }

        /// <summary>
        /// Copies other into this keyframe. The cars array is only reallocated when the car count
        /// differs, which lets the working playback keyframe keep its CarKeyframe objects between
        /// calls. The two lists take the same entries as other's lists instead of copies of them.
        /// </summary>
        public void CopyFrom(RaceKeyframe other)
        {
            recordingTimer = other.recordingTimer;
            raceTime = other.raceTime;
            // If the array is reused, each CarKeyframe.CopyFrom overwrites its slot. Otherwise
            // fresh CarKeyframes are created first so that CopyFrom has a target.
            if (cars == null || cars.Length != other.cars.Length)
            {
                cars = new CarKeyframe[other.cars.Length];
                for (int i = 0; i < cars.Length; i++)
                {
                    cars[i] = new CarKeyframe();
                }
            }
            for (int i = 0; i < cars.Length; i++)
            {
                cars[i].CopyFrom(other.cars[i]);
            }

            dynamicObjects.Clear();
            dynamicObjects.AddRange(other.dynamicObjects);

            interactiveElemsState.Clear();
            for (int i = 0; i < other.interactiveElemsState.Count; i++)
            {
                interactiveElemsState.Add(other.interactiveElemsState[i]);
            }
        }

        /// <summary>
        /// Blends a and b at fraction t, where 0 gives a and 1 gives b. Timers and cars are lerped.
        /// For example, timers 2.0 and 2.1 at t = 0.5 give 2.05. Lists cannot be blended, so they
        /// are taken from whichever keyframe is nearer.
        /// </summary>
        public void Interpolate(RaceKeyframe a, RaceKeyframe b, float t)
        {
            recordingTimer = Mathf.Lerp(a.recordingTimer, b.recordingTimer, t);
            raceTime = Mathf.Lerp(a.raceTime, b.raceTime, t);
            // Sized from a alone, so a and b are expected to hold the same number of cars.
            if (cars == null || cars.Length != a.cars.Length)
            {
                cars = new CarKeyframe[a.cars.Length];
                for (int i = 0; i < cars.Length; i++)
                {
                    cars[i] = new CarKeyframe();
                }
            }
            for (int i = 0; i < cars.Length; i++)
            {
                cars[i].Interpolate(a.cars[i], b.cars[i], t);
            }

            interactiveElemsState.Clear();
            dynamicObjects.Clear();
            // Discrete data switches at the midpoint: t = 0.3 takes a's lists and t = 0.7 takes
            // b's.
            if (t <= 0.5f)
            {
                interactiveElemsState.AddRange(a.interactiveElemsState);
                dynamicObjects.AddRange(a.dynamicObjects);
            }
            else
            {
                interactiveElemsState.AddRange(b.interactiveElemsState);
                dynamicObjects.AddRange(b.dynamicObjects);
            }
        }

        #region Serialization methods
        /// <summary>
        /// Deserialization constructor. It reads the same keys, in the same order, that
        /// GetObjectData writes.
        /// </summary>
        public RaceKeyframe(SerializationInfo info, StreamingContext context)
        {
            recordingTimer = info.GetSingle("recordingTimer");
            raceTime = info.GetSingle("raceTime");
            // Cars are stored as individual entries keyed "cars[0]", "cars[1]" and so on, with
            // their count kept under numCars so they can be read back.
            int numCars = info.GetInt32("numCars");
            cars = new CarKeyframe[numCars];
            for (int i = 0; i < numCars; i++)
            {
                string key = string.Format("cars[{0}]", i);
                cars[i] = (CarKeyframe)info.GetValue(key, typeof(CarKeyframe));
            }
            interactiveElemsState = (List<BaseInteractiveElemState>)info.GetValue("interactiveElemsState", typeof(List<BaseInteractiveElemState>));
            dynamicObjects = (List<DynamicObjInfo>)info.GetValue("dynamicObjects", typeof(List<DynamicObjInfo>));
        }

        /// <summary>
        /// Writes the timers, the car count, one entry per car and both lists. Any key renamed here
        /// must also be renamed in the constructor above.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("recordingTimer", recordingTimer);
            info.AddValue("raceTime", raceTime);
            info.AddValue("numCars", cars.Length);
            for (int i = 0; i < cars.Length; i++)
            {
                string key = string.Format("cars[{0}]", i);
                info.AddValue(key, cars[i], typeof(CarKeyframe));
            }
            info.AddValue("interactiveElemsState", interactiveElemsState, typeof(List<BaseInteractiveElemState>));
            info.AddValue("dynamicObjects", dynamicObjects, typeof(List<DynamicObjInfo>));
        }
        #endregion
    }

    /// <summary>
    /// A full race recording: the race setup, keyframes in recording order, and events in time
    /// order. Only raceConfig, keyframes and events are written to file. Fields marked
    /// NonSerialized hold recording or playback state that exists only at runtime.
    /// </summary>
    [Serializable]
    public class RaceRecording : ISerializable
    {
        /// <summary>
        /// Upper limit passed to DynamicObjectsManager.GetTopPriorityObjs for each keyframe.
        /// </summary>
        public const int MaxDynObjsInFrame = 15;
        public const int DefaultListKeyframesSize = 8192;
        public const int DefaultEventsListSize = 1024;
        /// <summary>
        /// Ceiling on how far ahead of playbackTime CheckTriggerEvents looks for events to fire.
        /// </summary>
        public const float maxEventExtraTime = 0.001f;

        public RaceConfigInfo raceConfig;

        /// <summary>
        /// True only for recordings made through StartRecording.
        /// </summary>
        [NonSerialized]
        private bool isRecording;
        [NonSerialized]
        private DateTime recordingTime;
        [NonSerialized]
        private string filename;
        /// <summary>
        /// Starts at -1 so that the first RecordKeyframe call at timer 0 samples interactive
        /// elements whenever the period is under 1.
        /// </summary>
        [NonSerialized]
        private float lastInteractiveElemsRecordTime = -1f;

        /// <summary>
        /// Current playback position on the recorder's clock. It is clamped between iniPlaybackTime
        /// and endPlaybackTime.
        /// </summary>
        [NonSerialized]
        private float playbackTime;
        /// <summary>
        /// Index of the keyframe at or before playbackTime. UpdatePlayback blends it with the
        /// keyframe at index + 1.
        /// </summary>
        [NonSerialized]
        private int playbackFrameIndex;
        /// <summary>
        /// Working keyframe that UpdatePlayback overwrites each call. It is created in
        /// StartPlayback, which must run before UpdatePlayback or ForceSetState.
        /// </summary>
        [NonSerialized]
        private RaceKeyframe currKeyframe;
        [NonSerialized]
        private float iniPlaybackTime;
        [NonSerialized]
        private float endPlaybackTime = 1f;
        /// <summary>
        /// Set by UpdatePlayback when the blended frame holds interactive states and sits near a
        /// real keyframe.
        /// </summary>
        [NonSerialized]
        private bool mustUpdateInteractiveElems;
        /// <summary>
        /// Index of the first event that may still need to fire. Events before it are not examined
        /// again while playing forward.
        /// </summary>
        [NonSerialized]
        private int firstNonTriggeredEvent;
        /// <summary>
        /// Reused buffer that receives the top priority dynamic objects for each recorded keyframe.
        /// </summary>
        [NonSerialized]
        private List<DynamicObj> topPriorityDynObjs = new List<DynamicObj>(MaxDynObjsInFrame);

        public DateTime RecordingTime { get { return recordingTime; } }
        public bool IsRecording { get { return isRecording; } }
        public string Filename { get { return filename; } }
        public float PlaybackTime { get { return playbackTime; } }
        public RaceKeyframe CurrKeyframe { get { return currKeyframe; } }
        public float IniPlaybackTime { get { return iniPlaybackTime; } }
        public float EndPlaybackTime { get { return endPlaybackTime; } }
        /// <summary>
        /// True once playback has reached the last keyframe's timer.
        /// </summary>
        public bool FinishedPlayback { get { return playbackTime >= endPlaybackTime; } }
        public bool MustUpdateInteractiveElems { get { return mustUpdateInteractiveElems; } }

        /// <summary>
        /// Appended in recording order, so recordingTimer rises with the index. The playback search
        /// depends on that order.
        /// </summary>
        public List<RaceKeyframe> keyframes = new List<RaceKeyframe>(DefaultListKeyframesSize);
        /// <summary>
        /// Expected in time order. CheckTriggerEvents stops at the first pending event that lies in
        /// the future, and ForceSetState stops at the first event, counting from the end, that is
        /// not later than the target time.
        /// </summary>
        public List<RaceEventInfo> events = new List<RaceEventInfo>(DefaultEventsListSize);

        public RaceRecording()
        {
            isRecording = false;
        }

        /// <summary>
        /// Used by StartRecording. The object initializer there then sets recordingTime.
        /// </summary>
        private RaceRecording(bool isRecording)
        {
            this.isRecording = isRecording;
        }

        /// <summary>
        /// Resets playback to the first keyframe and takes the playback range from the first and
        /// last keyframe timers. It needs at least one keyframe.
        /// </summary>
        public void StartPlayback()
        {
            playbackTime = 0f;
            playbackFrameIndex = 0;
            firstNonTriggeredEvent = 0;
            currKeyframe = new RaceKeyframe();
            // The working keyframe is a separate copy so that Interpolate never writes into a
            // stored keyframe.
            currKeyframe.CopyFrom(keyframes[0]);
            iniPlaybackTime = keyframes[0].recordingTimer;
            endPlaybackTime = keyframes[keyframes.Count - 1].recordingTimer;
        }
        
        /// <summary>
        /// Advances playback by dt, which may be negative, and rebuilds currKeyframe. When there is
        /// only one keyframe, iniPlaybackTime equals endPlaybackTime, so the else branch always
        /// runs and index + 1 is never read.
        /// </summary>
        public void UpdatePlayback(float dt, ReplayManager replayMgr)
        {
            // For example, with timers 0 to 30 and playbackTime 29.99, a dt of 0.02 stops at 30.
            playbackTime = Mathf.Clamp(playbackTime + dt, iniPlaybackTime, endPlaybackTime);
            if (playbackTime > iniPlaybackTime)
            {
                int oldPlaybackFrameIndex = playbackFrameIndex;

                // Backward or in-place case: the time is still at or before the next keyframe, so
                // the index can only need to move down.
                if (playbackTime <= keyframes[playbackFrameIndex + 1].recordingTimer)
                {
                    // Manually handle the case when we are going backwards and the playback time goes to an ealier keyframe
                    while (keyframes[playbackFrameIndex].recordingTimer > playbackTime && playbackFrameIndex > 0)
                    {
                        playbackFrameIndex--;
                    }
                }
                else
                {
                    // Forward case: step until the following keyframe is at or after playbackTime,
                    // and stop at Count - 2 so that index + 1 stays in range. With timers 0, 0.1,
                    // 0.2, 0.3, index 0 and time 0.25, the index stops at 2.
                    do
                    {
                        playbackFrameIndex++;
                    }
                    while (keyframes[playbackFrameIndex + 1].recordingTimer < playbackTime &&
                           playbackFrameIndex < keyframes.Count - 2);
                }

                // Interpolate between the found frames
                float a = keyframes[playbackFrameIndex].recordingTimer;
                float b = keyframes[playbackFrameIndex + 1].recordingTimer;
                // Continuing the example, a = 0.2 and b = 0.3 give t = (0.25 - 0.2) / 0.1 = 0.5.
                float t = Mathf.Clamp01((playbackTime - a) / (b - a));
                currKeyframe.Interpolate(keyframes[playbackFrameIndex], keyframes[playbackFrameIndex + 1], t);
                // Interactive states are applied only within a quarter of either keyframe. For
                // example, t = 0.2 or t = 0.8 sets the flag, but t = 0.5 does not.
                mustUpdateInteractiveElems = (currKeyframe.interactiveElemsState.Count > 0 && (t <= 0.25f || t >= 0.75f));

                // Runs after the interpolation, so events fire against the updated playbackTime.
                CheckTriggerEvents(dt, replayMgr);

                // Dynamic objects are updated only when the keyframe pair has changed.
                if (playbackFrameIndex != oldPlaybackFrameIndex)
                {
                    UpdateDynamicObjects();
                }
            }
            else
            { 
                // We're playing before the start of recording, just use the first keyframe
                playbackFrameIndex = 0;
                // Before the recording start the working keyframe simply mirrors keyframe 0.
                currKeyframe.CopyFrom(keyframes[0]);
            }
        }

        /// <summary>
        /// Fires every pending event whose time is at or before playbackTime plus a small margin,
        /// continuing from firstNonTriggeredEvent.
        /// </summary>
        private void CheckTriggerEvents(float dt, ReplayManager replayMgr)
        {
            // The margin is a tenth of the step, capped at maxEventExtraTime. At dt = 1/60 the cap
            // of 0.001 applies; at dt = 0.005 the margin is 0.0005. A negative dt gives a negative
            // margin.
            float extraTime = Mathf.Min(maxEventExtraTime, 0.1f * dt);
            float triggerTime = playbackTime + extraTime;
            for (int i = firstNonTriggeredEvent; i < events.Count; i++)
            {
                RaceEventInfo info = events[i];
                // Because events are in time order, the first untriggered event that lies in the
                // future ends the scan.
                if (!info.Triggered && info.time > triggerTime)
                {
                    break;
                }
                if (!info.Triggered)
                { 
                    // Need to trigger this event
                    info.ExecuteEvent(replayMgr.RaceMgr);
                }
                // Moves past this index whether the event fired now or had fired earlier, so it is
                // not checked again.
                firstNonTriggeredEvent = i + 1;
            }
        }

        private void UpdateDynamicObjects()
        {
        }

        /// <summary>
        /// Jumps playback to keyframe index. It undoes events recorded after that time and places
        /// each car at its recorded state. Out-of-range indices are ignored, and currKeyframe must
        /// already exist.
        /// </summary>
        public void ForceSetState(int index, RaceManager raceMgr)
        {
            if (index < 0 || index >= keyframes.Count)
            {
                return;
            }

            RaceKeyframe keyframe = keyframes[index];
            playbackTime = keyframe.recordingTimer;
            playbackFrameIndex = index;
            currKeyframe.CopyFrom(keyframe);

            // Undo the events after the new time, the latest first, so they trigger again when playing forward
            for (int i = events.Count - 1; i >= 0 && events[i].time > playbackTime; i--)
            {
                // Events are walked from the end and stop at the first one not later than the new
                // time. Undoing the latest first reverses their effects in the opposite order to
                // how they were applied.
                if (events[i].Triggered)
                {
                    events[i].UndoEvent(raceMgr);
                }
                // Moves the trigger cursor back to the earliest undone event so that
                // CheckTriggerEvents reaches it again.
                firstNonTriggeredEvent = Mathf.Min(firstNonTriggeredEvent, i);
            }

            Vehicle.RaceCar[] cars = raceMgr.Cars;
            for (int i = 0; i < cars.Length; i++)
            {
                // Only as many cars as both the race and the keyframe hold are set; any extra cars
                // on either side are left as they are.
                if (i >= keyframe.cars.Length)
                { 
                    break;
                }

                CarKeyframe carKeyframe = keyframe.cars[i];
                Vehicle.RaceCar car = cars[i];

                // Resets the car before the transform, rigidbody velocities, gear and RPM are
                // written.
                car.ResetCar();

                Transform carTr = car.transform;
                carTr.position = carKeyframe.position;
                carTr.rotation = carKeyframe.rotation;
                car.RB.velocity = carKeyframe.velocity;
                car.RB.angularVelocity = carKeyframe.angularVel;
                
                car.gearbox.ForceSetGear(carKeyframe.gear);
                car.engine.RPM = carKeyframe.engineRPM;
            }
        }


        #region Serialization methods

        /// <summary>
        /// Adds one keyframe for the current moment. The keyframe comes from the recorder's pool,
        /// and interactive elements are sampled only when more than interactiveElemsRecordPeriod
        /// has passed since the last sample. For example, with a period of 0.5 and the last sample
        /// at 1.0, a timer of 1.4 skips the sample and 1.6 takes it.
        /// </summary>
        public void RecordKeyframe(GameRecorder recorder)
        {
            RaceKeyframe keyframe = recorder.RaceKeyframesPool.Pop();
            
            bool recordInteractiveElems = (recorder.RecordingTimer - lastInteractiveElemsRecordTime > recorder.interactiveElemsRecordPeriod);
            if (recordInteractiveElems)
            { 
                lastInteractiveElemsRecordTime = recorder.RecordingTimer;
            }

            // The dynamic-objects manager is found through the shared object tracker and may not
            // exist in the scene.
            DynamicObjectsManager dynObjsMgr = Shared.ObjectTracker.GetObject<DynamicObjectsManager>();
            if (dynObjsMgr != null)
            {
                dynObjsMgr.GetTopPriorityObjs(RaceRecording.MaxDynObjsInFrame, ref topPriorityDynObjs);
            }
            keyframe.RecordCurrentFrame(recorder, recordInteractiveElems, topPriorityDynObjs);
            keyframes.Add(keyframe);
        }


        /// <summary>
        /// Builds the name from recordingTime: a four-digit year, then two-digit month, day,
        /// 24-hour hour, minute and second, zero-padded, with an underscore between the date and
        /// time parts and a .race extension.
        /// </summary>
        private string GenerateFilename()
        {
            return string.Format("Recording_{0:0000}{1:00}{2:00}_{3:00}{4:00}{5:00}.race", recordingTime.Year, recordingTime.Month,
                                 recordingTime.Day, recordingTime.Hour, recordingTime.Minute, recordingTime.Second);
        }

        /// <summary>
        /// Creates an empty recording marked as recording, stamped with the current local time and
        /// the current game setup.
        /// </summary>
        public static RaceRecording StartRecording()
        {
            RaceRecording recording = new RaceRecording(isRecording:true)
            {
                recordingTime = DateTime.Now
            };
            // Runs after the initializer has set recordingTime, which GenerateFilename reads.
            recording.filename = recording.GenerateFilename();
            recording.raceConfig = RaceConfigInfo.CreateFromGameSetupInfo();
            
            return recording;
        }

        /// <summary>
        /// Writes the whole recording to path and overwrites any existing file. Failures are
        /// logged, not thrown, so the caller cannot tell whether the write succeeded.
        /// </summary>
        public static void SerializeToFile(string path, RaceRecording recording)
        {
            FileStream fs = null;

            try
            {
                fs = new FileStream(path, FileMode.Create, FileAccess.Write);
                BinaryFormatter formatter = new BinaryFormatter();	
                formatter.Serialize(fs, recording);
                fs.Flush();
            }
            catch (Exception e)
            {
                // The stream is closed in the finally block whether or not serialization failed.
                Debug.LogFormat("Error serializing recording to file [{0}]: {1}", path, e.ToString());
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
                fs = null;
            }
        }

        /// <summary>
        /// Loads a recording from path and returns null on any failure, including a type rejected
        /// by RecordingBinder. Playback state is not restored, so StartPlayback is needed before
        /// use.
        /// </summary>
        public static RaceRecording DeserializeFromFile(string path)
        {
            FileStream aFile = null;
            RaceRecording recording = null;

            try
            {
                aFile = new FileStream(path, FileMode.Open);

                aFile.Position = 0;
                BinaryFormatter formatter = new BinaryFormatter();
                // The binder is consulted for every type named in the stream before that type is
                // used.
                formatter.Binder = new RecordingBinder();
                recording = (RaceRecording)formatter.Deserialize(aFile);
            }
            catch (Exception e)
            {
                Debug.LogFormat("Error deserializing recording from file [{0}]: {1}", path, e.ToString());
                recording = null;
            }
            finally
            {
                if (aFile != null)
                {
                    aFile.Close();
                }
                aFile = null;
            }

            return recording;
        }

        /// <summary>
        /// Deserialization constructor. Field initializers still run, so the runtime-only fields
        /// get their declared defaults, and the keyframes and events lists are then replaced by the
        /// stored ones.
        /// </summary>
        public RaceRecording(SerializationInfo info, StreamingContext context)
        {
            raceConfig = (RaceConfigInfo)info.GetValue("raceConfig", typeof(RaceConfigInfo));
            keyframes = (List<RaceKeyframe>)info.GetValue("keyframes", typeof(List<RaceKeyframe>));
            events = (List<RaceEventInfo>)info.GetValue("events", typeof(List<RaceEventInfo>));
        }

        /// <summary>
        /// Writes only the three persistent members. The keys must match those read by the
        /// constructor above.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("raceConfig", raceConfig, typeof(RaceConfigInfo));
            info.AddValue("keyframes", keyframes, typeof(List<RaceKeyframe>));
            info.AddValue("events", events, typeof(List<RaceEventInfo>));
        }

        // A recording file may only hold the game's own types, and lists and arrays of them
        private sealed class RecordingBinder : SerializationBinder
        {
            /// <summary>
            /// Resolves the type named in the stream. It throws SerializationException if the type
            /// cannot be found or fails IsRecordingType, and DeserializeFromFile catches that
            /// exception.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType returns null when the type or its assembly cannot be resolved, and
                // such a type is then rejected.
                Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                if (type == null || !IsRecordingType(type))
                {
                    throw new SerializationException(string.Format("Type not allowed in a recording: {0}", typeName));
                }
                return type;
            }

            /// <summary>
            /// Arrays and List&lt;T&gt; are allowed only when their element type passes, checked
            /// recursively; for example, List&lt;CarKeyframe[]&gt; checks CarKeyframe. Apart from
            /// those, only primitive types, string and types from this class's own assembly pass.
            /// </summary>
            private static bool IsRecordingType(Type type)
            {
                if (type.IsArray)
                {
                    return IsRecordingType(type.GetElementType());
                }
                // List<> itself lives outside this assembly, so its generic argument is tested in
                // its place.
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    return IsRecordingType(type.GetGenericArguments()[0]);
                }
                return type.IsPrimitive || type == typeof(string) || type.Assembly == typeof(RaceRecording).Assembly;
            }
        }

        #endregion
    }

    /// <summary>
    /// Replays a player picking up a power-up. Undo removes the power-up the player holds.
    /// </summary>
    public class AcquirePowerUpEvent : BaseRaceEvent
    {
        public override RaceEventType Type { get { return RaceEventType.AcquirePowerUp; } }

        public AcquirePowerUpEvent(RaceEventInfo data) : base(data)
        {
        }

        public override void Execute(RaceManager raceMgr)
        {
            RaceCar car = raceMgr.Cars[data.playerIndex];
            car.Player.AcquirePowerUp(data.powerUp);
            base.Execute(raceMgr);
        }

        public override void Undo(RaceManager raceMgr)
        {
            RaceCar car = raceMgr.Cars[data.playerIndex];
            car.Player.RemovePowerUp();
            base.Undo(raceMgr);
        }

        /// <summary>
        /// Stores the player index as a byte, limited to 0 to 255, and the power-up type as an
        /// sbyte, limited to -128 to 127.
        /// </summary>
        public override void Serialize(SerializationInfo info, StreamingContext context)
        {
            byte playerIndexSer = (byte)data.playerIndex;
            sbyte powerUpSer = (sbyte)data.powerUp;
            info.AddValue("playerIndex", playerIndexSer);
            info.AddValue("powerUp", powerUpSer);
        }

        public override void Deserialize(SerializationInfo info, StreamingContext context)
        {
            data.playerIndex = info.GetByte("playerIndex");
            data.powerUp = (PowerUpType)info.GetSByte("powerUp");
        }
    }

    /// <summary>
    /// Base for replayable race events. It wraps the recorded data and tracks whether the event is
    /// currently applied. Subclasses do their work first and then call the base Execute or Undo,
    /// which sets or clears the triggered flag.
    /// </summary>
    public abstract class BaseRaceEvent
    {
        protected RaceEventInfo data;
        private bool triggered;

        public abstract RaceEventType Type { get; }
        public RaceEventInfo Data { get { return data; } }
        public bool Triggered { get { return triggered; } }

        public BaseRaceEvent(RaceEventInfo data)
        {
            this.data = data;
        }

        public virtual void Execute(RaceManager raceMgr)
        { 
            triggered = true;
        }

        public virtual void Undo(RaceManager raceMgr)
        { 
            triggered = false;
        }

        public abstract void Serialize(SerializationInfo info, StreamingContext context);
        public abstract void Deserialize(SerializationInfo info, StreamingContext context);

        /// <summary>
        /// Maps an event type to its event class. Any type not listed returns null.
        /// </summary>
        public static BaseRaceEvent CreateEvent(RaceEventType type, RaceEventInfo data)
        {
            BaseRaceEvent ev = null;
            switch (type)
            {
                case RaceEventType.AcquirePowerUp:
                    ev = new AcquirePowerUpEvent(data);
                    break;

                case RaceEventType.TriggerPowerUp:
                    ev = new TriggerPowerUpEvent(data);
                    break;

                case RaceEventType.StartCrash:
                    ev = new StartCrashEvent(data);
                    break;
                case RaceEventType.Respawn:
                    ev = new RespawnEvent(data);
                    break;
                case RaceEventType.EliminatePlayer:
                    ev = new EliminatePlayerEvent(data);
                    break;
            }
            return ev;
        }
    }

    /// <summary>
    /// Replays a player's elimination. Undo reverses it through the race manager.
    /// </summary>
    public class EliminatePlayerEvent : BaseRaceEvent
    {
        public override RaceEventType Type { get { return RaceEventType.EliminatePlayer; } }

        public EliminatePlayerEvent(RaceEventInfo data) : base(data)
        {
        }

        public override void Execute(RaceManager raceMgr)
        {
            raceMgr.ForceEliminatePlayer(data.playerIndex);
            base.Execute(raceMgr);
        }

        public override void Undo(RaceManager raceMgr)
        {
            raceMgr.ForceUnEliminatePlayer(data.playerIndex);
            base.Undo(raceMgr);
        }

        public override void Serialize(SerializationInfo info, StreamingContext context)
        {
            byte playerIndexSer = (byte)data.playerIndex;
            info.AddValue("playerIndex", playerIndexSer);
        }

        public override void Deserialize(SerializationInfo info, StreamingContext context)
        {
            data.playerIndex = info.GetByte("playerIndex");
        }
    }

    /// <summary>
    /// Replays a respawn at the recorded position, direction and speed. Undo only clears the
    /// triggered flag.
    /// </summary>
    public class RespawnEvent : BaseRaceEvent
    {
        public override RaceEventType Type { get { return RaceEventType.Respawn; } }

        public RespawnEvent(RaceEventInfo data) : base(data)
        {
        }

        public override void Execute(RaceManager raceMgr)
        {
            RaceCar car = raceMgr.Cars[data.playerIndex];
            LogicPlayer player = car.Player;
            
            player.ForceRespawnAtPosition(data.respawnPos, data.respawnDir, data.respawnSpeed);

            // Car damage is reset only if the car has a destruction component and its health has
            // reached zero or less.
            RaceCarDestruction carDestruction = car.GetComponent<RaceCarDestruction>();
            if (carDestruction != null && carDestruction.Health <= 0f)
            { 
                carDestruction.ResetDestruction();
            }

            base.Execute(raceMgr);
        }

        public override void Undo(RaceManager raceMgr)
        {
            base.Undo(raceMgr);
        }

        public override void Serialize(SerializationInfo info, StreamingContext context)
        {
            byte playerIndexSer = (byte)data.playerIndex;
            info.AddValue("playerIndex", playerIndexSer);
            Shared.Utils.SerializeVector3(info, "respawnPos", data.respawnPos);
            Shared.Utils.SerializeVector3(info, "respawnDir", data.respawnDir);
            info.AddValue("respawnSpeed", data.respawnSpeed);
        }

        public override void Deserialize(SerializationInfo info, StreamingContext context)
        {
            data.playerIndex = info.GetByte("playerIndex");
            data.respawnPos = Shared.Utils.DeserializeVector3(info, "respawnPos");
            data.respawnDir = Shared.Utils.DeserializeVector3(info, "respawnDir");
            data.respawnSpeed = info.GetSingle("respawnSpeed");
        }
    }

    /// <summary>
    /// Replays the start of a crash from the recorded point, damage, damage type and random seed.
    /// Undo only clears the triggered flag.
    /// </summary>
    public class StartCrashEvent : BaseRaceEvent
    {
        public override RaceEventType Type { get { return RaceEventType.StartCrash; } }

        public StartCrashEvent(RaceEventInfo data) : base(data)
        {
        }

        public override void Execute(RaceManager raceMgr)
        {
            raceMgr.Cars[data.playerIndex].ForceStartCrash(data.crashPoint, data.damage, data.damageType, data.randomSeed);
            base.Execute(raceMgr);
        }

        public override void Undo(RaceManager raceMgr)
        {
            base.Undo(raceMgr);
        }

        /// <summary>
        /// Writes only the player index and the power-up type, using the same byte and sbyte
        /// narrowing as the other events.
        /// </summary>
        public override void Serialize(SerializationInfo info, StreamingContext context)
        {
            byte playerIndexSer = (byte)data.playerIndex;
            sbyte powerUpSer = (sbyte)data.powerUp;
            info.AddValue("playerIndex", playerIndexSer);
            info.AddValue("powerUp", powerUpSer);
        }

        public override void Deserialize(SerializationInfo info, StreamingContext context)
        {
            data.playerIndex = info.GetByte("playerIndex");
            data.powerUp = (PowerUpType)info.GetSByte("powerUp");
        }
    }

    /// <summary>
    /// Replays a player using their power-up. Before firing, it restores the missile target or
    /// magnet object that was recorded.
    /// </summary>
    public class TriggerPowerUpEvent : BaseRaceEvent
    {
        public override RaceEventType Type { get { return RaceEventType.TriggerPowerUp; } }

        public TriggerPowerUpEvent(RaceEventInfo data) : base(data)
        {
        }

        public override void Execute(RaceManager raceMgr)
        {
            RaceCar car = raceMgr.Cars[data.playerIndex];
            LogicPlayer playerComp = car.Player;
            BasePowerUp powerUp = playerComp.PowerUp;
            if (powerUp != null)
            {
                // The target is restored only when both the recorded type and the held power-up
                // are a missile, or both are a magnet. The power-up is then executed in either
                // case.
                if (data.powerUp == PowerUpType.Missile && powerUp.Type == PowerUpType.Missile)
                {
                    MissilePowerUp missile = powerUp as MissilePowerUp;
                    FillMissilePowerUpInfo(raceMgr, missile);
                }
                else if (data.powerUp == PowerUpType.Magnet && powerUp.Type == PowerUpType.Magnet)
                {
                    MagnetPowerUp magnet = powerUp as MagnetPowerUp;
                    FillMagnetPowerUpInfo(magnet);
                }
            }
            playerComp.ExecutePowerUp();

            base.Execute(raceMgr);
        }

        /// <summary>
        /// Gives the player a new power-up of the recorded type so that it can be triggered again.
        /// </summary>
        public override void Undo(RaceManager raceMgr)
        {
            RaceCar car = raceMgr.Cars[data.playerIndex];
            car.Player.AcquirePowerUp(data.powerUp);   // We create again the same powerup
            base.Undo(raceMgr);
        }

        /// <summary>
        /// Writes the player index and target player index as bytes, the power-up type as an sbyte,
        /// and the target object id at full int width.
        /// </summary>
        public override void Serialize(SerializationInfo info, StreamingContext context)
        {
            byte playerIndexSer = (byte)data.playerIndex;
            sbyte powerUpSer = (sbyte)data.powerUp;
            byte targetPlayerIndexSer = (byte)data.targetPlayerIndex;
            
            info.AddValue("playerIndex", playerIndexSer);
            info.AddValue("powerUp", powerUpSer);
            info.AddValue("targetPlayerIndex", targetPlayerIndexSer);
            info.AddValue("targetDynObjId", data.targetDynObjId);
        }

        public override void Deserialize(SerializationInfo info, StreamingContext context)
        {
            data.playerIndex = info.GetByte("playerIndex");
            data.powerUp = (PowerUpType)info.GetSByte("powerUp");
            data.targetPlayerIndex = info.GetByte("targetPlayerIndex");
            data.targetDynObjId = info.GetInt32("targetDynObjId");
        }


        private void FillMissilePowerUpInfo(RaceManager raceMgr, MissilePowerUp powerUp)
        {
            // A missile aimed at its own player gets no target. A target index outside the car
            // array is ignored as well.
            if (powerUp == null || data.playerIndex == data.targetPlayerIndex)
            { 
                return; 
            }

            if (data.targetPlayerIndex >= 0 && data.targetPlayerIndex < raceMgr.Cars.Length)
            {
                RaceCar target = raceMgr.Cars[data.targetPlayerIndex];
                powerUp.Target = target;
            }
        }

        /// <summary>
        /// Finds the recorded target object by id through the dynamic-objects manager. Nothing is
        /// set if the manager or the object is missing.
        /// </summary>
        private void FillMagnetPowerUpInfo(MagnetPowerUp powerUp)
        {
            DynamicObjectsManager dynObjsMgr = Shared.ObjectTracker.GetObject<DynamicObjectsManager>();
            if (powerUp == null || dynObjsMgr == null)
            { 
                return; 
            }

            DynamicObj obj = dynObjsMgr.FindObjById(data.targetDynObjId);
            // The object is assigned only while the magnet is still in its SelectingObject state.
            if (obj != null && powerUp.CurrState == MagnetPowerUp.State.SelectingObject)
            {
                powerUp.SelectedObj = obj;
            }
        }
    }
}
