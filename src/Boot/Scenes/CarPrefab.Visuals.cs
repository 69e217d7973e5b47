using System.Reflection;
using UnityEngine;
using Shared.Render;
using Shared.Vehicle;
using Vehicle;

namespace Boot
{
    public static partial class CarPrefab
    {
        // What the car looks and sounds like: a decal for each paintjob but the default one (RaceCarVisuals.AssignPaintjob
        // shows the chosen one's), the steering wheel and the driver's arms reaching it, the suspension arms, the body's
        // dents, the coat effects of the power-ups, the drift smoke and sparks at the rear wheels, the exhaust flames, the
        // engine sounds and the pad's rumble
        static partial void BuildLooksAndSounds(VehicleInfo vehicle, RaceCarVisuals visuals, GameObject body, VehicleEffectsController effects, WheelVisualInfo[] wheels)
        {
            Decals(vehicle, visuals);

            // A flat steering wheel turning about its up axis; the driver's arms (bones found by name, as an avatar's) reach its rim
            visuals.steeringWheel = Visual(visuals.visualsRoot, "SteeringWheel").transform;
            visuals.steeringWheel.localPosition = new Vector3(-0.35f, 1.0f, 0.2f);
            Animator driver = SceneBuilder.Child(visuals.visualsRoot, "Driver").gameObject.AddComponent<Animator>();
            driver.transform.localPosition = new Vector3(-0.35f, 0.5f, -0.3f);
            visuals.driverAnimators = new[] { driver };
            DriverIKController ik = driver.gameObject.AddComponent<DriverIKController>();
            ik.leftHandTarget = Arm(driver.transform, "LeftUpperArm", visuals.steeringWheel, -1.0f);
            ik.rightHandTarget = Arm(driver.transform, "RightUpperArm", visuals.steeringWheel, 1.0f);

            // Each suspension arm stretches from the chassis to its wheel
            foreach (WheelVisualInfo wheel in wheels)
            {
                SuspensionBone arm = SceneBuilder.Child(visuals.visualsRoot, wheel.name + "Suspension").gameObject.AddComponent<SuspensionBone>();
                arm.transform.localPosition = Vector3.Scale(wheel.transform.localPosition, new Vector3(0.5f, 1.0f, 1.0f));
                arm.axisOrientated = Axis.X;
                arm.targetBone = wheel.transform;
            }

            // The body dents where it hits: a skinned shell over a grid of bones held by springs to their neighbours, with a
            // trigger around it on its own layer
            DeformableMesh shell = body.AddComponent<DeformableMesh>();
            shell.meshBounds = new Bounds(new Vector3(0.0f, 0.6f, 0.0f), new Vector3(1.8f, 0.7f, 4.2f));
            Transform root = SceneBuilder.Child(body.transform, "Root");
            Transform[] bones = new Transform[shell.numDivsX * shell.numDivsY * shell.numDivsZ + 1];
            bones[0] = root;
            for (int i = 1; i < bones.Length; i++)
            {
                shell.GetBoneXYZ(i - 1, out int x, out _, out int z);
                DeformableMeshBone bone = SceneBuilder.Child(root, "Bone" + x + z).gameObject.AddComponent<DeformableMeshBone>();
                bone.transform.localPosition = new Vector3(0.9f * (x - 1), 0.6f, 1.0f * (z - 2));
                bones[i] = bone.transform;
                Spring(bone, DeformableMeshBone.ConnectionDir.Left, x > 0 ? bones[i - shell.numDivsZ] : null, DeformableMeshBone.ConnectionDir.Right);
                Spring(bone, DeformableMeshBone.ConnectionDir.Backward, z > 0 ? bones[i - 1] : null, DeformableMeshBone.ConnectionDir.Forward);
            }
            body.GetComponent<SkinnedMeshRenderer>().bones = bones;
            BoxCollider dentTrigger = SceneBuilder.Child(body.transform, "DentTrigger").gameObject.AddComponent<BoxCollider>();
            dentTrigger.gameObject.layer = LayerMask.NameToLayer("CarCrashCol");
            dentTrigger.isTrigger = true;
            dentTrigger.center = shell.meshBounds.center;
            dentTrigger.size = shell.meshBounds.size + new Vector3(0.2f, 0.2f, 0.2f);
            dentTrigger.gameObject.AddComponent<DeformableMeshTrigger>();

            // The coat the power-ups light up, one blank material per effect
            effects.coatFX = SceneBuilder.Child(effects.transform, "CoatFX").gameObject.AddComponent<RaceCarCoatFXController>();
            effects.coatFX.mesh = Visual(effects.coatFX.transform, "Coat").GetComponent<MeshRenderer>();
            effects.coatFX.mesh.gameObject.SetActive(false);
            foreach (FieldInfo field in typeof(RaceCarCoatFXController).GetFields())
            {
                if (field.FieldType == typeof(Material))
                {
                    field.SetValue(effects.coatFX, new Material(Shader.Find("Vehicle/Vehicle Coat FX")) { name = field.Name });
                }
            }

            // Smoke where the rear wheels drift, and the sparks of each drift boost tier
            effects.normalDriftFX = new ParticleSystem[2];
            for (int i = 0; i < 2; i++)
            {
                Transform at = SceneBuilder.Child(effects.transform, "Drift" + WheelNames[2 + i]);
                at.localPosition = new Vector3(WheelPositions[2 + i].x, 0.0f, WheelPositions[2 + i].z);
                effects.normalDriftFX[i] = SceneBuilder.Child(at, "Smoke").gameObject.AddComponent<ParticleSystem>();
                WheelDriftVFXController sparks = at.gameObject.AddComponent<WheelDriftVFXController>();
                sparks.wheelIndex = WheelIndex.BackLeft + i;
                foreach (FieldInfo field in typeof(WheelDriftVFXController).GetFields())
                {
                    if (field.FieldType == typeof(AutoDisablePartSystem))
                    {
                        field.SetValue(sparks, SceneBuilder.Child(at, field.Name).gameObject.AddComponent<AutoDisablePartSystem>());
                    }
                }
            }

            // Two exhausts whose flames burn at the gear shifts and in the boosts (VehicleEffectsController turns them on)
            effects.exhaustEffects = new ExhaustFireFX[2];
            for (int i = 0; i < effects.exhaustEffects.Length; i++)
            {
                GameObject exhaust = Visual(effects.transform, "Exhaust" + i);
                exhaust.transform.localPosition = new Vector3(0.4f * (2 * i - 1), 0.4f, -2.2f);
                SceneBuilder.Child(exhaust.transform, "Flame").gameObject.AddComponent<ParticleSystem>();
                effects.exhaustEffects[i] = exhaust.AddComponent<ExhaustFireFX>();
                exhaust.SetActive(false);
            }

            // The engine: a low slab fading out as the revs rise and a high one fading in, both pitched up with the revs
            RaceCarAudio audio = visuals.gameObject.AddComponent<RaceCarAudio>();
            audio.engineSlabs.Add(new RaceCarEngineSlabAudio { clip = Clip("EngineLow"), minRevs = 1000.0f, maxRevs = 5000.0f,
                volumeVsRevs = new AnimationCurve(new Keyframe(0.0f, 1.0f), new Keyframe(1.0f, 0.0f)), pitchVsRevs = new AnimationCurve(new Keyframe(0.0f, 0.8f), new Keyframe(1.0f, 1.6f)) });
            audio.engineSlabs.Add(new RaceCarEngineSlabAudio { clip = Clip("EngineHigh"), minRevs = 3000.0f, maxRevs = 7000.0f,
                volumeVsRevs = new AnimationCurve(new Keyframe(0.0f, 0.0f), new Keyframe(1.0f, 1.0f)), pitchVsRevs = new AnimationCurve(new Keyframe(0.0f, 0.8f), new Keyframe(1.0f, 1.5f)) });
            audio.gearShiftUpClip = Clip("GearShiftUp");
            audio.gearShiftDownClip = Clip("GearShiftDown");
            audio.exhaustPopClips = new[] { Clip("ExhaustPop") };
            audio.driftSound = Clip("Drift");
            visuals.gameObject.AddComponent<RaceCarRumbling>();
        }

        // A decal for each paintjob but the default one
        static void Decals(VehicleInfo vehicle, RaceCarVisuals visuals)
        {
            for (int i = 1; i < vehicle.paintjobs.Length; i++)
            {
                Visual(visuals.visualsRoot, vehicle.paintjobs[i].name + "Decal").AddComponent<PaintjobPart>().paintjobsForPart = new[] { vehicle.paintjobs[i].name };
            }
        }

        // An arm of three bones along their up axes from the shoulder to the hand (the IK turns each bone's up to the next one), the first
        // named as the avatar's; returns the hand's target on the wheel's rim
        static Transform Arm(Transform driver, string shoulderName, Transform wheel, float side)
        {
            Transform bone = SceneBuilder.Child(driver, shoulderName);
            bone.localPosition = new Vector3(0.2f * side, 0.5f, 0.0f);
            for (int i = 0; i < DriverIKController.NumIKBonesInArm - 1; i++)
            {
                bone = SceneBuilder.Child(bone, i == 0 ? "Elbow" : "Hand");
                bone.localPosition = new Vector3(0.0f, 0.3f, 0.0f);
            }
            Transform target = SceneBuilder.Child(wheel, side < 0.0f ? "LeftHandTarget" : "RightHandTarget");
            target.localPosition = new Vector3(0.18f * side, 0.0f, 0.0f);
            return target;
        }

        // Two neighbour bones held by a spring, each on the other's side
        static void Spring(DeformableMeshBone bone, DeformableMeshBone.ConnectionDir dir, Transform other, DeformableMeshBone.ConnectionDir otherDir)
        {
            if (other != null)
            {
                bone.springs[(int)dir] = new DeformableMeshBone.SpringInfo { bone = other.GetComponent<DeformableMeshBone>() };
                other.GetComponent<DeformableMeshBone>().springs[(int)otherDir] = new DeformableMeshBone.SpringInfo { bone = bone };
            }
        }

        static AudioClip Clip(string name)
        {
            return AudioClip.Create(name, 44100, 1, 44100, false);
        }
    }
}
