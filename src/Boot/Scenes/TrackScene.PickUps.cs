using UnityEngine;

namespace Boot
{
    // The power-up pick-up boxes: rows across the road, a box a lane, a quarter of the centre line apart (the first an
    // eighth in), on layer "PowerUps" (the cars' ground rays ignore them). Where the race type lets a box choose
    // (PowerUpPickUp.UseCustomPowerUpChances) the first two rows give each lane its own power-up, left to right Boost,
    // Spring, Shield, Magnet, then Missile, 8-ball, EMP, Repair; the other rows, and every row in the other race types,
    // draw from VehicleManager.powerUpAssignmentInfo. A normal race removes them all (RaceManager.RemovePowerUps).
    public static partial class TrackScene
    {
        const int PickUpRows = 4;
        const int PickUpLanes = 4;
        const float PickUpSize = 2.5f;
        static readonly PowerUpType[][] LanePowerUps =
        {
            new[] { PowerUpType.Boost, PowerUpType.Spring, PowerUpType.Shield, PowerUpType.Magnet },
            new[] { PowerUpType.Missile, PowerUpType.EightBall, PowerUpType.EMP, PowerUpType.Repair }
        };

        static partial void BuildPickUps(TrackInfo track)
        {
            Vector3[] layout = track.layout;
            for (int row = 0; row < PickUpRows; row++)
            {
                int point = (2 * row + 1) * layout.Length / (2 * PickUpRows);
                Vector3 next = layout[(point + 1) % layout.Length];
                Quaternion rotation = Quaternion.LookRotation(next - layout[point]);
                for (int lane = 0; lane < PickUpLanes; lane++)
                {
                    GameObject box = new GameObject("PickUp" + row + "." + lane);
                    box.layer = LayerMask.NameToLayer("PowerUps");
                    box.transform.SetPositionAndRotation(0.5f * (layout[point] + next) + rotation * new Vector3((lane + 0.5f - 0.5f * PickUpLanes) * RoadWidth / PickUpLanes, 0.0f, 0.0f), rotation);
                    BoxCollider trigger = box.AddComponent<BoxCollider>();
                    trigger.isTrigger = true;
                    trigger.size = new Vector3(PickUpSize, PickUpSize, PickUpSize);
                    trigger.center = new Vector3(0.0f, 0.5f * PickUpSize, 0.0f);

                    // The power-up inside flies to the car that breaks the box
                    PowerUpPickUp pickUp = box.AddComponent<PowerUpPickUp>();
                    pickUp.movableRoot = SceneBuilder.Child(box.transform, "PowerUp");
                    pickUp.movableRoot.localPosition = trigger.center;
                    pickUp.breakableRoot = SceneBuilder.Child(box.transform, "Box");
                    pickUp.breakingFX = SceneBuilder.Child(box.transform, "BreakingFX").gameObject.AddComponent<ParticleSystem>();
                    if (row < LanePowerUps.Length)
                    {
                        pickUp.useCustomPowerUpChances = true;
                        pickUp.powerUpChances.Add(new PairPowerUpChances { powerUp = LanePowerUps[row][lane], chances = 1.0f });
                    }
                }
            }
        }
    }
}
