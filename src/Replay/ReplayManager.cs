/*
 * Plays a recorded race back while firing timed camera and timeline events. Each ReplayKeyframe
 * fires once when playback reaches its time and is reversed when a seek lands before that time.
 * Playback speed and pause both drive Unity's time scale and fixed step together. Start sorts the
 * keyframes by time. Init must run after the race manager is ready, since RaceTime reads from it
 * when no recording is loaded. ForceSetTime moves the recording to a frame, then brings every
 * keyframe's applied state in line with that frame's time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using Vehicle;

namespace Replay
{
    public class ReplayManager : MonoBehaviour
    {
        public enum CameraBehaviour
        {
            None,
            SwitchToCinemachine,
            SwitchToRacing,

            Count
        }

        /// <summary>
        /// The declaration order matters, because Compare subtracts these values to break ties
        /// between keyframes with equal times.
        /// </summary>
        public enum ReplayKeyframeType
        {
            CameraBehavior,
            Timeline,
            ChangeCamLookAtTarget,
            ChangeCamFollowTarget,

            Count
        }

        [System.Serializable]
        public class ReplayKeyframe
        {
            /// <summary>
            /// Compared against the recording's playback time, not the race time.
            /// </summary>
            public float time;
            public ReplayKeyframeType type = ReplayKeyframeType.Timeline;

            public PlayableDirector timeline;
            public bool startTimeline = true;

            public CameraBehaviour camBehaviour;

            /// <summary>
            /// Copied as is into the camera's look-at or follow index; it is never range-checked
            /// here.
            /// </summary>
            public int vehicleIndex = -1;
            public SetVehicleTargetToCinemachineCam camInfo;

            /// <summary>
            /// Records that Apply has run. Seeking uses it to decide which keyframes need Apply or
            /// Undo, so each keyframe fires at most once per pass.
            /// </summary>
            bool applied = false;
            public bool Applied => applied;

            public void Apply()
            {
                switch (type)
                {
                    case ReplayKeyframeType.CameraBehavior: ApplyCameraBehavior(); break;
                    case ReplayKeyframeType.Timeline: ApplyTimeline(); break;
                    case ReplayKeyframeType.ChangeCamLookAtTarget: ApplyChangeCamLookAtTarget(); break;
                    case ReplayKeyframeType.ChangeCamFollowTarget: ApplyChangeCamFollowTarget(); break;
                }

                // Set even when nothing ran, for example a Timeline keyframe with no director.
                applied = true;
            }

            void ApplyCameraBehavior()
            {
                var camMgr = Shared.ObjectTracker.GetObject<CameraManager>();
                switch(camBehaviour)
                {
                    case CameraBehaviour.SwitchToCinemachine: camMgr.ActivateCinemachineCameras(); break;
                    case CameraBehaviour.SwitchToRacing: camMgr.ActivateRacingCameras(); break;
                }
            }

            void ApplyTimeline()
            {
                if(timeline == null)
                    return;
                
                if(startTimeline)
                    timeline.Play();
                else
                    timeline.Stop();
            }

            void ApplyChangeCamLookAtTarget()
            {
                if(camInfo != null)
                    camInfo.LookAtIndex = vehicleIndex;
            }

            void ApplyChangeCamFollowTarget()
            {
                if(camInfo != null)
                    camInfo.FollowIndex = vehicleIndex;
            }

            public void Undo()
            {
                switch (type)
                {
                    case ReplayKeyframeType.CameraBehavior: UndoCameraBehavior(); break;
                    case ReplayKeyframeType.Timeline: UndoTimeline(); break;
                    // Look-at and follow changes are not reverted, so a backward seek keeps the
                    // target set by the last applied change. Only the flag is cleared, so a later
                    // forward seek applies the change again.
                    case ReplayKeyframeType.ChangeCamLookAtTarget:  break;
                    case ReplayKeyframeType.ChangeCamFollowTarget:  break;
                }

                applied = false;
            }

            void UndoCameraBehavior()
            {
                var camMgr = Shared.ObjectTracker.GetObject<CameraManager>();
                switch(camBehaviour)
                {
                    case CameraBehaviour.SwitchToCinemachine: camMgr.ActivateRacingCameras(); break;
                    case CameraBehaviour.SwitchToRacing: camMgr.ActivateCinemachineCameras(); break;
                }
            }

            void UndoTimeline()
            {
                if(timeline == null)
                    return;
                
                if(!startTimeline)
                    timeline.Play();
                else
                    timeline.Stop();

            }

            /// <summary>
            /// Sorts by time, then by type declaration order. For two keyframes at the same time, a
            /// CameraBehavior keyframe comes before a Timeline keyframe.
            /// </summary>
            public static int Compare(ReplayKeyframe a, ReplayKeyframe b)
            {
                if(a.time < b.time)
                    return -1;
                else if(a.time > b.time)
                    return 1;
                else
                    return a.type - b.type;
            }
        }

        public bool loadReplayFileOnStart = false;
        public string replayFilePath = "";
        public List<ReplayKeyframe> keyframes = new List<ReplayKeyframe>();
        public float startMarkTime = 0.0f;
        public bool startAtMarkedTime = false;
        public bool replayAtEndTime = false;
        public float endMarkTime = 100.0f;

        bool initialized = false;
        RaceManager raceMgr;
        Vehicle.RaceCar[] cars;

        RaceRecording recording;
        Shared.Inputs.InputType[] origInputTypes;

        public bool Initialized => initialized;
        public bool IsValidPlayback => recording != null;

        public RaceManager RaceMgr => raceMgr;
        public Vehicle.RaceCar[] Cars => cars;
        public RaceRecording Recording => recording;

        /// <summary>
        /// With no recording these return 0 and 1, so code that uses the range still gets a
        /// non-zero span.
        /// </summary>
        public float IniRecordingTime {  get { return recording == null ? 0.0f : recording.IniPlaybackTime; } }
        public float EndRecordingTime {  get { return recording == null ? 1.0f : recording.EndPlaybackTime; } }

        public float PlaybackTime {  get { return recording == null ? 0.0f : recording.PlaybackTime; } }
        public RaceKeyframe PlaybackFrame {  get { return recording == null ? null : recording.CurrKeyframe; } }
        /// <summary>
        /// With no recording this reads raceMgr, so Init must have run first.
        /// </summary>
        public float RaceTime {  get { return recording == null ? raceMgr.RaceTime : recording.CurrKeyframe.raceTime; } }

        float replaySpeed = 1.0f;
        float defaultReplaySpeed = 1.0f;

        public float DefaultPlaybackSpeed => defaultReplaySpeed;
        public float PlaybackSpeed
        {
            get
            {
                return replaySpeed;
            }
            set
            {
                // The requested speed is always kept, but it only takes effect while playing; a
                // paused replay stays at speed 0 until it resumes.
                defaultReplaySpeed = value;
                replaySpeed = isPlaying ? defaultReplaySpeed : 0.0f;
                SetTimeValues();
            }
        }

        bool isPlaying = true;
        public bool IsPlaying 
        { 
            get
            {
                return isPlaying;
            }

            set
            {
                isPlaying = value;

                if(value)
                    replaySpeed = defaultReplaySpeed;
                else
                    replaySpeed = 0.0f;
                
                SetTimeValues();
            }
        }

        /// <summary>
        /// Holds the unscaled physics step, captured once in Start. SetTimeValues scales from it.
        /// </summary>
        float defaultFixedDT = 0.02f;

        // Start is called before the first frame update
        void Start()
        {
            // This must run before the PlaybackSpeed assignment, because its setter derives the
            // fixed step from this value.
            defaultFixedDT = Time.fixedDeltaTime;
            PlaybackSpeed = 1.0f;

            // CheckKeyframes and ForceSetTime walk the list by index, so sorting here keeps
            // keyframes firing in time order.
            keyframes.Sort(ReplayKeyframe.Compare);
        }

        // initialize this component right after loading the mission (do not call in Start, since it may happen before the manager is ready)
        public void Init(RaceManager raceMgr)
        {
            this.raceMgr = raceMgr;
            cars = raceMgr.Cars;
            // A fresh Init leaves no playback loaded, so IsValidPlayback is false until a
            // recording is assigned.
            recording = null;

            initialized = true;
        }

        private void FixedUpdate()
        {
            this.enabled = false;
        }

        void SetTimeValues()
        {
            Time.timeScale = replaySpeed;
            // This keeps the number of physics steps per real second constant. With a 0.02 default
            // step, speed 2 gives a 0.04 step. A pause gives 0.0002 instead of zero.
            Time.fixedDeltaTime = Mathf.Max(0.01f, replaySpeed) * defaultFixedDT;
        }

        void CheckKeyframes()
        {
            var currTime = recording.PlaybackTime;
            for(int i = 0; i < keyframes.Count; i++)
            {
                var key = keyframes[i];
                // This only applies keyframes and never undoes them, so it suits forward playback.
                // Backward moves go through ForceSetTime.
                if(!key.Applied && key.time <= currTime)
                    key.Apply();
            }
        }

        public void ForceSetTime(float time)
        {
            if(!IsValidPlayback)
                return;
            
            var currTime = recording.PlaybackTime;
            time = Mathf.Clamp(time, recording.IniPlaybackTime, recording.EndPlaybackTime);

            // The first guess assumes frames are spread evenly over the range. For example, a
            // 0–100 range with 1000 frames and time 25 gives index 250.
            var i = Mathf.FloorToInt((time - recording.IniPlaybackTime) / (recording.EndPlaybackTime - recording.IniPlaybackTime) * recording.keyframes.Count);
            i = Mathf.Clamp(i, 0, recording.keyframes.Count - 1);
            
            // Walks forward to the first frame whose timer reaches the target, or to the last
            // frame.
            for(; i < recording.keyframes.Count - 1 && recording.keyframes[i].recordingTimer < time; i++) {}
            // Then walks back to the last frame at or before the target, or to frame 0. The two
            // loops together fix a poor first guess.
            for(; i > 0 && recording.keyframes[i].recordingTimer > time; i--) {}

            recording.ForceSetState(i, raceMgr);
            // The target snaps to the chosen frame's exact time, so keyframes are judged against
            // the state actually restored.
            time = recording.keyframes[i].recordingTimer;
            
            // When seeking backward, keyframes are visited latest-first so undos run in reverse
            // time order. When seeking forward, earliest-first keeps applies in time order.
            if(time < currTime)
            {
                for(int j = keyframes.Count - 1; j >= 0; j--)
                {
                    var key = keyframes[j];
                    if(key.time <= time && !key.Applied)
                        key.Apply();
                    else if(key.time > time && key.Applied)
                        key.Undo();
                }
            }
            else
            {
                for(int j = 0; j < keyframes.Count; j++)
                {
                    var key = keyframes[j];
                    if(key.time <= time && !key.Applied)
                        key.Apply();
                    else if(key.time > time && key.Applied)
                        key.Undo();
                }
            }
        }
    }
}
