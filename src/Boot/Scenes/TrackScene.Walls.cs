using UnityEngine;

namespace Boot
{
    // The side walls: static boxes tagged "SideWall" (RaceCar.HandleCarToEnvCollision, RaceCarDestruction, RacingCamera)
    // along both edges of the logic track around the centre line; an arena (a Destruction Derby track) has only the
    // outer one, its boundary (on the right: the layouts run anticlockwise). A car hitting one plays its crash sound (CustomCrashAudio).
    public static partial class TrackScene
    {
        // High, for a car thrown by a crash to stay in; as deep in the ground and thick, for a car hitting a wall hard to be
        // pushed back out on the road's side, never under the ground
        const float WallHeight = 10.0f;
        const float WallThickness = 4.0f;

        static partial void BuildWalls(TrackInfo track)
        {
            Vector3[] layout = track.layout;
            Transform walls = new GameObject("Walls").transform;
            bool arena = track.validEventTypes == RaceTypeMask.DestructionDerbyMask;
            // Clear of the start grid's outer slots, behind the first point, where the centre line may already turn
            float halfWidth = arena ? RoadWidth : 0.5f * RoadWidth + TrackSection.ExtraWidthNodes;
            foreach (float side in arena ? new[] { 1.0f } : new[] { -1.0f, 1.0f })
            {
                // Each edge's corner at a point: out along the mean of the two segments' normals, as far as keeps the edge halfWidth away
                Vector3[] corners = new Vector3[layout.Length];
                for (int i = 0; i < layout.Length; i++)
                {
                    Vector3 before = EdgeNormal(layout, (i + layout.Length - 1) % layout.Length);
                    Vector3 after = EdgeNormal(layout, i);
                    Vector3 normal = (before + after).normalized;
                    corners[i] = layout[i] + normal * (side * halfWidth / Vector3.Dot(normal, after));
                }
                for (int i = 0; i < layout.Length; i++)
                {
                    Vector3 along = corners[(i + 1) % layout.Length] - corners[i];
                    GameObject wall = SceneBuilder.Child(walls, "Wall" + (side < 0.0f ? "L" : "R") + i).gameObject;
                    wall.tag = "SideWall";
                    wall.transform.position = 0.5f * (corners[i] + corners[(i + 1) % layout.Length])
                        + EdgeNormal(layout, i) * (side * 0.5f * WallThickness);
                    wall.transform.rotation = Quaternion.LookRotation(along);
                    wall.AddComponent<BoxCollider>().size = new Vector3(WallThickness, 2.0f * WallHeight, along.magnitude + WallThickness);
                    wall.AddComponent<CustomCrashAudio>();
                }
            }
        }

        // The horizontal normal to the right of the centre line's segment from point i to the next
        static Vector3 EdgeNormal(Vector3[] layout, int i)
        {
            Vector3 along = layout[(i + 1) % layout.Length] - layout[i];
            return new Vector3(along.z, 0.0f, -along.x).normalized;
        }
    }
}
