using UnityEngine;

namespace Boot
{
    // The power-ups' prefabs, pooled by VehicleManager.Start: each on layer "PowerUps" (the cars' ground rays ignore it, and
    // a pick-up box the colliders on it, as the EMP's riding on its car), with the colliders, bodies and parts its script
    // reads; the effects are particle systems. With them, the chances a pick-up box draws its power-up from
    // (VehicleManager.powerUpAssignmentInfo) and when the AI fires the one it holds (AIGeneralInfo).
    public static partial class MenusScene
    {
        static partial void BuildPowerUpPrefabs(PowerUpPrefabs prefabs)
        {
            SceneBuilder.LoadFields(VehicleManager.Instance, SceneBuilder.DataText("PowerUps", "assignment.txt"));
            SceneBuilder.LoadFields(new GameObject("AIGeneralInfo").AddComponent<AIGeneralInfo>(), SceneBuilder.DataText("PowerUps", "ai.txt"));
            using (UnityPlayer.PrefabScope())
            {
                // The 8-ball grows to 40 times its size: a 2 m radius ball, heavier than a car
                Ball8 ball8 = PowerUp<Ball8>("Ball8");
                ball8.gameObject.AddComponent<SphereCollider>().radius = 0.05f;
                ball8.gameObject.AddComponent<Rigidbody>().mass = 2000.0f;
                prefabs.ball8Prefab = ball8.gameObject;

                // The missile steers its own flight and explodes in the first solid collider its trigger enters
                Missile missile = PowerUp<Missile>("Missile");
                missile.gameObject.AddComponent<Rigidbody>().useGravity = false;
                missile.gameObject.AddComponent<SphereCollider>().isTrigger = true;
                missile.missileVisuals = PowerUpPart(missile.transform, "Visuals").gameObject;
                prefabs.missilePrefab = missile.gameObject;

                // The spring trap lies on the road: a trigger as wide as a car, its spring's animator pops it
                SpringTrap springTrap = PowerUp<SpringTrap>("SpringTrap");
                BoxCollider trap = springTrap.gameObject.AddComponent<BoxCollider>();
                trap.isTrigger = true;
                trap.size = new Vector3(2.5f, 1.0f, 2.5f);
                trap.center = new Vector3(0.0f, 0.5f, 0.0f);
                springTrap.animator = PowerUpPart(springTrap.transform, "Spring").gameObject.AddComponent<Animator>();
                prefabs.springTrapPrefab = springTrap.gameObject;

                prefabs.shieldPrefab = PowerUp<Shield>("Shield").gameObject;
                prefabs.repairPrefab = PowerUp<Repair>("Repair").gameObject;

                // The EMP's ring on the ground and heat distortion grow with its scalable part; its push, a trigger sphere, grows
                // by itself. Its own kinematic body keeps the sphere out of its car's body.
                EMP emp = PowerUp<EMP>("EMP");
                emp.gameObject.AddComponent<Rigidbody>().isKinematic = true;
                emp.scalableParent = PowerUpPart(emp.transform, "Scalable");
                emp.groundFX = PowerUpRenderer(emp.scalableParent, "GroundFX");
                emp.distortionMesh = PowerUpRenderer(emp.scalableParent, "Distortion");
                SphereCollider push = PowerUpPart(emp.transform, "Push").gameObject.AddComponent<SphereCollider>();
                push.isTrigger = true;
                push.radius = push.gameObject.AddComponent<ExplosionPhysicsEffect>().defaultRadius;
                prefabs.empPrefab = emp.gameObject;

                // The magnet's beams to the object it points at
                MagnetSplinesController magnet = PowerUp<MagnetSplinesController>("Magnet");
                magnet.splineRenderers = new[] { PowerUpRenderer(magnet.transform, "Beam").gameObject.AddComponent<SplineRenderer>() };
                prefabs.magnetPrefab = magnet.gameObject;

                prefabs.ball8DestructionPrefab = PowerUp<ParticleSystem>("Ball8Destruction").gameObject;
                prefabs.springTrapTriggerFXPrefab = PowerUp<ParticleSystem>("SpringTrapTriggerFX").gameObject;
                prefabs.missileExplosionPrefab = PowerUp<ParticleSystem>("MissileExplosion").gameObject;
            }
        }

        static T PowerUp<T>(string name) where T : Component
        {
            GameObject powerUp = new GameObject(name);
            powerUp.layer = LayerMask.NameToLayer("PowerUps");
            return powerUp.AddComponent<T>();
        }

        static Transform PowerUpPart(Transform parent, string name)
        {
            Transform part = SceneBuilder.Child(parent, name);
            part.gameObject.layer = parent.gameObject.layer;
            return part;
        }

        // A part drawn with its own material (a blank one)
        static MeshRenderer PowerUpRenderer(Transform parent, string name)
        {
            MeshRenderer renderer = PowerUpPart(parent, name).gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("FX/" + name));
            return renderer;
        }
    }
}
