using System;
using UnityEngine;
using Menus;
using Vehicle;

namespace Boot
{
    // A track scene, built from the track's layout (src/Data/Tracks/tracks.txt): the ground, the logic and AI tracks
    // along the centre line, the road, the start grid, the ring of lap triggers, the race manager and what it finds
    // (cameras, effects, sounds and the in-game UI).
    public static partial class TrackScene
    {
        const float RoadWidth = 16.0f;
        const float TriggerDepth = 8.0f;
        const float TriggerHeight = 10.0f;
        const float TriggerOffset = 3.0f;  // A car's centre is past its node when its body reaches the box
        const int NumCheckpoints = 3;
        const float CornerAcceleration = 12.0f;  // m/s^2 the cars hold in a turn
        const float TightTurnSpeedKmh = 80.0f;

        static readonly string[] SFXEvents =
        {
            "RaceCountDown", "PowerUpAquired", "BoostActivated", "MissileFired", "MissileExplosion", "IncomingMissile", "EMPActivated",
            "ShieldUp", "CarHealing", "Ball8Roll", "DefaultCarCrash", "MinorCarCrash", "BigCarCrash", "CarDestroyed", "ScissorsClosing"
        };

        public static void Build(TrackInfo track)
        {
            Vector3[] layout = track.layout;

            GameObject ground = new GameObject("Ground");
            ground.layer = LayerMask.NameToLayer("Ground");
            ground.AddComponent<BoxCollider>().size = new Vector3(1000.0f, 1.0f, 1000.0f);
            ground.transform.position = new Vector3(0.0f, -0.5f, 0.0f);

            // The logic track and the AI track follow the centre line, one node a point, closed on the first
            TrackSection logicTrack = new GameObject("LogicTrack").AddComponent<TrackSection>();
            AITrackSection aiTrack = new GameObject("AITrack").AddComponent<AITrackSection>();
            TrackNode[] logicNodes = new TrackNode[layout.Length];
            AITrackNode[] aiNodes = new AITrackNode[layout.Length];
            for (int i = 0; i < layout.Length; i++)
            {
                logicNodes[i] = Node(logicTrack.transform, "TrackNode" + i, layout, i).AddComponent<TrackNode>();
                logicNodes[i].width = RoadWidth + TrackSection.ExtraWidthNodes;
                aiNodes[i] = Node(aiTrack.transform, "AITrackNode" + i, layout, i).AddComponent<AITrackNode>();
                aiNodes[i].width = RoadWidth;
            }
            for (int i = 0; i < layout.Length; i++)
            {
                logicNodes[i].next = logicNodes[(i + 1) % layout.Length];
                aiNodes[i].next = new[] { aiNodes[(i + 1) % layout.Length] };
            }
            aiNodes[0].forceFullThrottle = true;

            // The speed the cars can hold through each node's turn (the turn's radius from the points around it)
            for (int i = 0; i < layout.Length; i++)
            {
                Vector3 before = layout[i] - layout[(i + layout.Length - 1) % layout.Length];
                Vector3 after = layout[(i + 1) % layout.Length] - layout[i];
                float radius = 0.5f * (before.magnitude + after.magnitude) / Mathf.Max(Vector3.Angle(before, after) * Mathf.Deg2Rad, 1e-3f);
                aiNodes[i].maxSpeedKmh = Mathf.Min(aiNodes[i].maxSpeedKmh, 3.6f * Mathf.Sqrt(CornerAcceleration * radius));
            }

            // A drift zone where each tight turn begins, for the AI to drift through it
            for (int i = 0; i < layout.Length; i++)
            {
                int prev = (i + layout.Length - 1) % layout.Length;
                if (aiNodes[i].maxSpeedKmh < TightTurnSpeedKmh && aiNodes[prev].maxSpeedKmh >= TightTurnSpeedKmh)
                {
                    DriftAITrigger drift = Zone(Node(null, "DriftZone" + i, layout, prev)).AddComponent<DriftAITrigger>();
                    drift.minSpeedForDriftingKmh = TightTurnSpeedKmh - 10.0f;
                    drift.timeToKeepHandbrakePressed = 0.8f;
                    drift.driftRight = Vector3.Cross(layout[i] - layout[prev], layout[(i + 1) % layout.Length] - layout[i]).y > 0.0f;
                }
            }
            logicTrack.startNode = logicNodes[0];
            logicTrack.endNode = logicNodes[0];
            logicTrack.aiTrackSection = aiTrack;
            aiTrack.startNode = aiNodes[0];

            Road road = new GameObject("Road").AddComponent<Road>();
            road.track = aiTrack;
            aiTrack.associatedRoad = road;

            StartGrid grid = Node(null, "StartGrid", layout, 0).AddComponent<StartGrid>();
            grid.transform.position -= grid.transform.forward * 4.0f;
            grid.carHeight = 0.1f;

            // The start line and the checkpoints, each leading to the next one around the track
            TrackProgressTrigger[] triggers = new TrackProgressTrigger[NumCheckpoints + 1];
            for (int i = 0; i < triggers.Length; i++)
            {
                int point = i * layout.Length / triggers.Length;
                triggers[i] = Zone(Node(null, i == 0 ? "StartLine" : "Checkpoint" + i, layout, point)).AddComponent<TrackProgressTrigger>();
            }
            for (int i = 0; i < triggers.Length; i++)
            {
                triggers[i].nextTrigger = triggers[(i + 1) % triggers.Length];
            }

            BuildCameras();
            BuildWalls(track);
            BuildEventObjects(track);
            BuildPickUps(track);
            BuildPads(track);
            BuildToys(track);

            VehicleGenericFXManager effects = new GameObject("VehicleGenericFXManager").AddComponent<VehicleGenericFXManager>();
            effects.sparksVFX = SceneBuilder.Child(effects.transform, "sparksVFX").gameObject.AddComponent<ParticleSystem>();

            // The sound effects the race code plays by name, each a blank one-second clip
            new GameObject("STC2SFXManager").AddComponent<STC2SFXManager>().sfxEvents = Array.ConvertAll(SFXEvents,
                name => new Shared.Audio.SFXManager.SFXEvent { name = name, clip = AudioClip.Create(name, 44100, 1, 44100, false) });

            BuildInGameUI();

            // The cars' physics and per-frame logic, in the scene before the race manager (VehiclesPhysicsSystem.Create finds it)
            new GameObject("Vehicle Physics System", typeof(VehiclesPhysicsSystem));

            RaceManager race = new GameObject("RaceManager").AddComponent<RaceManager>();
            race.grid = grid;
            race.startLineTrigger = triggers[0];
            race.logicTrack = logicTrack;
            race.aiTrack = aiTrack;
            race.road = road;
            race.minimap = Minimap(track);
            BuildRender(track);
        }

        // The walls along the track (TrackScene.Walls.cs) and what each event type needs on it (TrackScene.Events.cs)
        static partial void BuildWalls(TrackInfo track);
        static partial void BuildEventObjects(TrackInfo track);

        // The power-up pick-ups (TrackScene.PickUps.cs), the speed-up pads and trigger volumes (TrackScene.Pads.cs),
        // the arena toys and props (TrackScene.Toys.cs)
        static partial void BuildPickUps(TrackInfo track);
        static partial void BuildPads(TrackInfo track);
        static partial void BuildToys(TrackInfo track);

        // The scenery's rendering helpers and the development tools, after the race manager (TrackScene.Render.cs)
        static partial void BuildRender(TrackInfo track);

        // A trigger box across the road, ahead of the object
        static GameObject Zone(GameObject node)
        {
            BoxCollider box = node.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(RoadWidth * 2.0f, TriggerHeight, TriggerDepth);
            box.center = new Vector3(0.0f, 0.5f * TriggerHeight, 0.5f * TriggerDepth + TriggerOffset);
            return node;
        }

        // An object on the centre line's point, facing the next point
        static GameObject Node(Transform parent, string name, Vector3[] layout, int point)
        {
            GameObject node = new GameObject(name);
            node.transform.SetParent(parent, false);
            node.transform.position = layout[point];
            node.transform.rotation = Quaternion.LookRotation(layout[(point + 1) % layout.Length] - layout[point]);
            return node;
        }
    }
}
