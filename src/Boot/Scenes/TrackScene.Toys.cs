using UnityEngine;
using Shared.Gameplay;
using Vehicle;

namespace Boot
{
    // The arena toys (BaseInteractiveElems: RaceManager switches them off in normal races and time trials) and the
    // loose props (DynamicObj, listed by the DynamicObjectsManager) the cars push and the magnet grabs. Each moving
    // part that hits cars is a collider on a kinematic body (a car it hits takes its speed) with a HazardCollider (the
    // damage of a hit, a car's whole health). The destruction derby arena (a ring of radius 45 around the origin, its
    // wall 16 m outside) has the roulette in its middle with the spinning top going round it, the octopus, the
    // scissors, the barbecue and the corn half-pipe around them, and a block in front of each starting car; the bedroom
    // has a toy train crossing the road twice, a barrier before each crossing; the kitchen has scissors across the road
    // and a barbecue lobbing coals onto it; the race tracks have blocks on the road.
    public static partial class TrackScene
    {
        const int RouletteSides = 24;
        const int TrainTrackNodes = 6;
        const int TrainWagons = 4;

        static partial void BuildToys(TrackInfo track)
        {
            new GameObject("DynamicObjectsManager").AddComponent<DynamicObjectsManager>();
            Transform toys = new GameObject("Toys").transform;
            Vector3[] layout = track.layout;
            if (track.sceneName == "Arena_Playroom")
            {
                Roulette(toys, Vector3.zero, 12.0f);
                SpinningTop spinningTop = Toy<SpinningTop>(toys, Vector3.zero, Vector3.forward);
                spinningTop.ellipseRadii = new Vector2(16.0f, 16.0f);
                spinningTop.rotTransform = SceneBuilder.Child(spinningTop.transform, "Top");
                Capsule(Hazard(spinningTop.rotTransform.gameObject), 2.5f, 5.0f, 1).center = new Vector3(0.0f, 2.5f, 0.0f);
                Octopus(toys, new Vector3(0.0f, 0.0f, 52.0f), -Vector3.forward);
                Scissors(toys, new Vector3(-38.0f, 0.0f, -38.0f), new Vector3(1.0f, 0.0f, 1.0f), 22.0f);
                // The barbecue lobs its coals into the middle clear of the checkpoints (triggers a coal bursts on)
                Barbecue(toys, new Vector3(47.6f, 0.0f, -27.5f), new Vector3(-47.6f, 0.0f, 27.5f), 50.0f, new Vector3(16.0f, 0.0f, 16.0f));
                CornHalfPipe(toys, new Vector3(32.0f, 0.0f, -32.0f), new Vector3(1.0f, 0.0f, 1.0f), 30.0f);
                for (int i = 0; i < 8; i++)
                {
                    Prop(toys, Quaternion.Euler(0.0f, i * 45.0f, 0.0f) * -Vector3.forward * 21.0f, i);
                }
                return;
            }

            if (track.sceneName == "Track_Bedroom")
            {
                // Round a ring across the north straight (points 7 to 9), over the road 30 m either side of its middle
                MovingToyTrain train = Train(toys, new Vector3(0.0f, 0.0f, 52.14f), 30.0f);
                TrainLevelCrossing crossing = Toy<TrainLevelCrossing>(toys, new Vector3(30.0f, 0.0f, 52.14f), layout[8] - layout[7]);
                crossing.barrier = Barrier(crossing.transform);
                crossing.trainTrack = train.trainTrack;
                crossing.trains = new[] { train };
                crossing.trainLength = TrainWagons * train.distBetweenWagons;
                crossing.fadeDuration = 1.5f;
                TrainLevelCrossingTrigger crossingTrigger = Toy<TrainLevelCrossingTrigger>(toys, new Vector3(-30.0f, 0.0f, 52.14f),
                    layout[9] - layout[8]);
                Box(crossingTrigger.gameObject, Vector3.zero, new Vector3(30.0f, 6.0f, 30.0f)).isTrigger = true;
                crossingTrigger.barrier = Barrier(crossingTrigger.transform);
                crossingTrigger.fadeDuration = 1.5f;

                // A toy robot beside the road after the first turn, its lights switching through its emission maps
                ToyRobotLightsController robot = Toy<ToyRobotLightsController>(toys, layout[4] + EdgeNormal(layout, 4) * 12.0f, -EdgeNormal(layout, 4));
                robot.emissionMaps = new Texture2D[3];
                for (int i = 0; i < robot.emissionMaps.Length; i++)
                {
                    robot.emissionMaps[i] = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "RobotLights" + i };
                }
                Material robotBody = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                robotBody.SetTexture("_EmissionMap", robot.emissionMaps[0]);
                SceneBuilder.Child(robot.transform, "Body").gameObject.AddComponent<MeshRenderer>().sharedMaterial = robotBody;
            }
            else if (track.sceneName == "Track_Kitchen")
            {
                // The scissors' pivot in the wall right of the first straight; the barbecue between road and wall
                Vector3 middle = Vector3.Lerp(layout[1], layout[2], 0.5f);
                Scissors(toys, middle + EdgeNormal(layout, 1) * 14.0f, -EdgeNormal(layout, 1), 28.0f);
                middle = Vector3.Lerp(layout[10], layout[11], 0.5f);
                Barbecue(toys, middle + EdgeNormal(layout, 10) * 10.0f, -EdgeNormal(layout, 10), 10.0f, new Vector3(20.0f, 0.0f, 12.0f));
            }
            // A block on the road every fourth point, beside the racing line
            for (int i = 2; i < layout.Length; i += 4)
            {
                Prop(toys, layout[i] + EdgeNormal(layout, i) * 3.0f, i);
            }
        }

        // A toy at the position, facing forward
        static T Toy<T>(Transform parent, Vector3 position, Vector3 forward) where T : Component
        {
            T toy = SceneBuilder.Child(parent, typeof(T).Name).gameObject.AddComponent<T>();
            toy.transform.SetPositionAndRotation(position, Quaternion.LookRotation(forward));
            return toy;
        }

        // A part that hits the cars it touches
        static GameObject Hazard(GameObject part)
        {
            part.AddComponent<Rigidbody>().isKinematic = true;
            part.AddComponent<HazardCollider>();
            return part;
        }

        static BoxCollider Box(GameObject part, Vector3 center, Vector3 size)
        {
            BoxCollider box = part.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            return box;
        }

        static CapsuleCollider Capsule(GameObject part, float radius, float height, int direction)
        {
            CapsuleCollider capsule = part.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            capsule.direction = direction;
            return capsule;
        }

        // Giant scissors lying with their jaw upright, the pivot just off the ground, pointing across: open, the upper
        // blade is over the cars and the lower one under the floor; closing, both sweep to the pivot's height. A
        // blade's length runs along its -Y (ToyScissors' angles turn it about Z from there).
        static void Scissors(Transform parent, Vector3 pivot, Vector3 across, float length)
        {
            ToyScissors scissors = Toy<ToyScissors>(parent, pivot + Vector3.up * 0.8f, across);
            scissors.upScissor = Box(Hazard(SceneBuilder.Child(scissors.transform, "UpScissor").gameObject),
                new Vector3(0.0f, -0.5f * length, 0.0f), new Vector3(0.8f, length, 1.0f)).transform;
            scissors.downScissor = Box(Hazard(SceneBuilder.Child(scissors.transform, "DownScissor").gameObject),
                new Vector3(0.0f, -0.5f * length, 0.0f), new Vector3(0.8f, length, 1.0f)).transform;
            scissors.finishedClosingFX = SceneBuilder.Child(scissors.transform, "FinishedClosingFX").gameObject.AddComponent<ParticleSystem>();
            scissors.finishedClosingFX.transform.localPosition = new Vector3(0.0f, 0.0f, 0.5f * length);
            scissors.shockwave.center = scissors.finishedClosingFX.transform;
        }

        // The octopus facing forward, its tentacles fanned out in front of it; a tentacle lies along its -Z, rolled up
        // until it rises and slams down (ToyOctopusTentacle moves and scales its colBox)
        static void Octopus(Transform parent, Vector3 position, Vector3 forward)
        {
            ToyOctopus octopus = Toy<ToyOctopus>(parent, position, forward);
            Capsule(octopus.gameObject, 4.0f, 10.0f, 1).center = new Vector3(0.0f, 5.0f, 0.0f);
            octopus.headAnim = SceneBuilder.Child(octopus.transform, "Head").gameObject.AddComponent<Animator>();
            octopus.headAnim.transform.localPosition = new Vector3(0.0f, 8.0f, 0.0f);
            octopus.tentacles = new ToyOctopusTentacle[5];
            for (int i = 0; i < octopus.tentacles.Length; i++)
            {
                Quaternion fan = Quaternion.Euler(0.0f, (i - 2) * 20.0f, 0.0f);
                ToyOctopusTentacle tentacle = SceneBuilder.Child(octopus.transform, "Tentacle" + i).gameObject.AddComponent<ToyOctopusTentacle>();
                tentacle.transform.localPosition = fan * Vector3.forward * 4.0f;
                tentacle.transform.localRotation = fan * Quaternion.Euler(0.0f, 180.0f, 0.0f);
                tentacle.animator = tentacle.gameObject.AddComponent<Animator>();
                tentacle.colBox = Box(Hazard(SceneBuilder.Child(tentacle.transform, "ColBox").gameObject),
                    new Vector3(0.0f, 0.75f, -8.0f), new Vector3(3.0f, 1.5f, 16.0f));
                tentacle.endAttackShockwave.center = tentacle.transform;
                octopus.tentacles[i] = tentacle;
            }
        }

        // A roulette wheel flush with the floor, turning about the up axis (rouletteVisuals turns about its Z); the
        // wheel the cars drive on is a flat polygon tagged for their wheels (RaceCar.UpdateInteractiveElemDriving), the
        // ball runs round the other way
        static void Roulette(Transform parent, Vector3 position, float radius)
        {
            DrivableRoulette roulette = Toy<DrivableRoulette>(parent, position, Vector3.forward);
            roulette.rouletteVisuals = SceneBuilder.Child(roulette.transform, "RouletteVisuals");
            roulette.rouletteVisuals.localEulerAngles = new Vector3(-90.0f, 0.0f, 0.0f);
            Transform ballTrack = SceneBuilder.Child(roulette.transform, "BallTrack");
            ballTrack.gameObject.AddComponent<ContinuousRotation>().angVelDegs = 120.0f;
            SceneBuilder.Child(ballTrack, "Ball").localPosition = new Vector3(0.0f, 0.3f, radius - 1.0f);

            Vector3[] vertices = new Vector3[RouletteSides + 1];
            int[] triangles = new int[3 * RouletteSides];
            vertices[0] = new Vector3(0.0f, 0.02f, 0.0f);
            for (int i = 0; i < RouletteSides; i++)
            {
                vertices[i + 1] = Quaternion.Euler(0.0f, i * 360.0f / RouletteSides, 0.0f) * new Vector3(0.0f, 0.02f, radius);
                triangles[3 * i + 1] = i + 1;
                triangles[3 * i + 2] = (i + 1) % RouletteSides + 1;
            }
            GameObject wheel = SceneBuilder.Child(roulette.transform, "Wheel").gameObject;
            wheel.tag = RaceCar.InteractiveElemTag;
            wheel.AddComponent<MeshCollider>().sharedMesh = new Mesh { name = "RouletteWheel", vertices = vertices, triangles = triangles };
        }

        // The half-pipe's corn: a helix along it that turns (its Animator's clip, not in the data: a ContinuousRotation
        // about its length), a roller the cars run into
        static void CornHalfPipe(Transform parent, Vector3 position, Vector3 forward, float length)
        {
            CornHalfPipe corn = Toy<CornHalfPipe>(parent, position, forward);
            corn.movingCorn = SceneBuilder.Child(corn.transform, "MovingCorn").gameObject;
            corn.movingCorn.transform.localPosition = new Vector3(0.0f, 0.3f, 0.0f);
            corn.movingCorn.AddComponent<Animator>();
            corn.movingCorn.AddComponent<Rigidbody>().isKinematic = true;
            Capsule(corn.movingCorn, 1.2f, length, 2);
            ContinuousRotation helix = corn.movingCorn.AddComponent<ContinuousRotation>();
            helix.localAxis = Vector3.forward;
            helix.angVelDegs = 250.0f;
        }

        // A barbecue lobbing coals from over its grill onto the ground ahead of it, a blinking target marking where
        // each one lands: a coal that lands on a car hits it; where it lands it bursts into flames (an effect)
        static void Barbecue(Transform parent, Vector3 position, Vector3 forward, float targetDistance, Vector3 targetSize)
        {
            BarbecueFlyingCoals barbecue = Toy<BarbecueFlyingCoals>(parent, position, forward);
            Box(barbecue.gameObject, new Vector3(0.0f, 1.0f, 0.0f), new Vector3(3.0f, 2.0f, 3.0f));
            barbecue.sourceBounds = new Bounds(new Vector3(0.0f, 3.0f, 0.0f), new Vector3(2.0f, 0.5f, 2.0f));
            barbecue.targetBounds = new Bounds(new Vector3(0.0f, 0.0f, targetDistance), targetSize);
            using (UnityPlayer.PrefabScope())
            {
                GameObject coal = new GameObject("FlyingCoal");
                coal.AddComponent<SphereCollider>();
                coal.AddComponent<Rigidbody>().isKinematic = true;
                coal.AddComponent<HazardTrigger>();
                FlyingCoal flyingCoal = coal.AddComponent<FlyingCoal>();
                flyingCoal.coalMesh = SceneBuilder.Child(coal.transform, "CoalMesh");
                flyingCoal.coalFX = coal.AddComponent<ParticleSystem>();
                barbecue.flyingCoalPrefab = coal;

                barbecue.flyingCoalExplosionPrefab = new GameObject("CoalExplosion");
                barbecue.flyingCoalExplosionPrefab.AddComponent<ParticleSystem>();

                GameObject target = new GameObject("CoalTarget");
                MeshRenderer decal = target.AddComponent<MeshRenderer>();
                decal.sharedMaterial = new Material(Shader.Find("Unlit/Transparent")) { name = "CoalTarget" };
                target.AddComponent<CoalTarget>().targetRenderer = decal;
                barbecue.coalTargetPrefab = target;
            }
        }

        // A toy train going round a ring of track (TrainTrackNodes anticlockwise from the east, each with the tangent
        // that keeps the spline on the circle), starting (and standing, in a race without toys) with its front at the
        // north-west, clear of a road crossing the ring from east to west; its wagons are tagged "Train" for the
        // crossings' triggers
        static MovingToyTrain Train(Transform parent, Vector3 centre, float radius)
        {
            TrainTrackGen trainTrack = SceneBuilder.Child(parent, "TrainTrackGen").gameObject.AddComponent<TrainTrackGen>();
            TrainTrackNode[] nodes = new TrainTrackNode[TrainTrackNodes];
            for (int i = 0; i < nodes.Length; i++)
            {
                float angle = i * 2.0f * Mathf.PI / nodes.Length;
                nodes[i] = SceneBuilder.Child(trainTrack.transform, "TrainTrackNode" + i).gameObject.AddComponent<TrainTrackNode>();
                nodes[i].transform.SetPositionAndRotation(centre + radius * new Vector3(Mathf.Cos(angle), 0.0f, Mathf.Sin(angle)),
                    Quaternion.LookRotation(new Vector3(-Mathf.Sin(angle), 0.0f, Mathf.Cos(angle))));
                nodes[i].tangentSize = radius * 4.0f / 3.0f * (float)System.Math.Tan(0.5 * System.Math.PI / nodes.Length);
            }
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i].next = nodes[(i + 1) % nodes.Length];
            }
            trainTrack.startNode = nodes[0];

            MovingToyTrain train = SceneBuilder.Child(parent, "MovingToyTrain").gameObject.AddComponent<MovingToyTrain>();
            train.speed = 12.0f;
            train.iniDist = 0.75f * Mathf.PI * radius;
            train.trainTrack = trainTrack;
            train.wagons = new Transform[TrainWagons];
            for (int i = 0; i < train.wagons.Length; i++)
            {
                GameObject wagon = Hazard(SceneBuilder.Child(train.transform, "Wagon" + i).gameObject);
                wagon.tag = "Train";
                train.wagons[i] = Box(wagon, new Vector3(0.0f, 1.5f, -0.5f * train.distBetweenWagons),
                    new Vector3(3.0f, 3.0f, train.distBetweenWagons - 1.0f)).transform;
            }
            return train;
        }

        // A level crossing's barrier, 10 m before the rails on the road's right edge: open it lies along the road,
        // closed (turned -90 degrees) across it
        static Transform Barrier(Transform crossing)
        {
            Transform barrier = SceneBuilder.Child(crossing, "Barrier");
            barrier.localPosition = new Vector3(0.5f * RoadWidth, 0.0f, -10.0f);
            return barrier;
        }

        // A toy block: a loose body the cars push, harder than its weight alone (extraForceWhenCollidingWithCar)
        static void Prop(Transform parent, Vector3 position, int index)
        {
            GameObject block = SceneBuilder.Child(parent, "ToyBlock" + index).gameObject;
            block.transform.position = position + Vector3.up * 0.5f;
            block.AddComponent<Rigidbody>().mass = 30.0f;
            block.AddComponent<BoxCollider>();
            block.AddComponent<MeshRenderer>();
            block.AddComponent<DynamicObj>().extraForceWhenCollidingWithCar = 100.0f;
        }
    }
}
