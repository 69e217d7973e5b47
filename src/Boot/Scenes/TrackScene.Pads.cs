using UnityEngine;
using STC2;
using Vehicle;

namespace Boot
{
    // The speed-up pads, trigger volumes and grass, at points of the track's centre line (track.layout): a speed-up pad
    // across the road after the start line and one that brings the cars to a speed half way round; on the outside of the
    // road, a fire a point after the first pad, wrecking the cars that run wide; the turn a quarter round: a stretch into
    // it where the cars stick to the ground and, on its outside, a pond at its apex and spikes at its exit, respawning and
    // damaging the cars running wide; a volume under the ground respawning a car that falls through; and grass beside the
    // road on both sides, from its edges to past the walls (strips over the ground tagged "GrassGround", which the wheels
    // and GrassManager find), slowing the cars on it.
    public static partial class TrackScene
    {
        const float PadHeight = 2.0f;
        const float PadLength = 8.0f;
        const float GrassWidth = 8.0f;
        const float GrassTop = 0.02f;  // Just over the ground, for the wheels' rays to hit the grass first
        const float GrassBoundsHeight = 30.0f;  // GrassManager's rays start above the walls

        static partial void BuildPads(TrackInfo track)
        {
            Vector3[] layout = track.layout;
            int quarter = layout.Length / 4;
            float roadEdge = 0.5f * RoadWidth;

            // At the toy cars' speeds (the defaults are for cars of 100-600 km/h)
            SpeedUpZone pad = Volume(layout, 1, "SpeedUpPad", 0.0f, new Vector3(RoadWidth, PadHeight, PadLength)).AddComponent<SpeedUpZone>();
            pad.minSpeedKmh = 20.0f;
            pad.maxSpeedKmh = 200.0f;
            pad.localForceToApply = new Vector3(0.0f, 0.0f, 15000.0f);
            pad.speedUpRenderer = pad.gameObject.AddComponent<MeshRenderer>();
            pad.speedUpRenderer.sharedMaterial = new Material(Shader.Find("SpeedUp"));
            SpeedUpToSpeedZone toSpeed = Volume(layout, 2 * quarter, "SpeedUpToSpeedPad", 0.0f, new Vector3(RoadWidth, PadHeight, PadLength)).AddComponent<SpeedUpToSpeedZone>();
            toSpeed.minSpeedKmh = 20.0f;
            toSpeed.maxSpeedKmh = 130.0f;
            toSpeed.minSpeedToReachTargetSpeedKmh = 40.0f;
            toSpeed.targetSpeedKmh = 130.0f;

            float across = 2.0f * (roadEdge + GrassWidth);
            Volume(layout, quarter - 1, "StickToGroundStretch", 0.0f, new Vector3(across, 4.0f, Vector3.Distance(layout[quarter - 1], layout[quarter]))).AddComponent<StuckToGroundTrigger>();

            Volume(layout, quarter, "RespawnPond", roadEdge + 3.0f, new Vector3(6.0f, 1.0f, 12.0f)).AddComponent<RespawnTrigger>();
            Volume(layout, 2, "HazardFire", roadEdge + 3.0f, new Vector3(6.0f, 1.0f, 8.0f)).AddComponent<HazardTrigger>();
            GameObject spikes = Volume(layout, quarter + 1, "HazardSpikes", roadEdge + 2.0f, new Vector3(4.0f, 1.0f, 4.0f));
            spikes.GetComponent<BoxCollider>().isTrigger = false;
            spikes.AddComponent<HazardCollider>().damage = 100.0f;
            BoxCollider underGround = new GameObject("RespawnUnderGround").AddComponent<BoxCollider>();
            underGround.isTrigger = true;
            underGround.center = new Vector3(0.0f, -20.0f, 0.0f);
            underGround.size = new Vector3(2000.0f, 10.0f, 2000.0f);
            underGround.gameObject.AddComponent<RespawnTrigger>();

            // The grass: a strip along each side of each segment but the two at the start line (the start grid's outer places
            // reach the road's edges), its ends no further than the corners of its edges mitred as the walls' (a strip never
            // reaches onto the next segment's road)
            Vector3 min = layout[0], max = layout[0];
            foreach (Vector3 point in layout)
            {
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
            GrassManager grass = new GameObject("Grass").AddComponent<GrassManager>();
            grass.transform.position = 0.5f * (min + max);
            grass.boundsSize = max - min + new Vector3(across, GrassBoundsHeight, across);
            grass.cellSizeSq = new Vector2(8.0f, 8.0f);
            for (int i = 1; i < layout.Length - 1; i++)
            {
                int next = i + 1;
                Vector3 along = (layout[next] - layout[i]).normalized;
                foreach (float side in new[] { -1.0f, 1.0f })
                {
                    float start = Mathf.Max(Vector3.Dot(Mitred(layout, i, side * roadEdge) - layout[i], along), Vector3.Dot(Mitred(layout, i, side * (roadEdge + GrassWidth)) - layout[i], along));
                    float end = Mathf.Min(Vector3.Dot(Mitred(layout, next, side * roadEdge) - layout[i], along), Vector3.Dot(Mitred(layout, next, side * (roadEdge + GrassWidth)) - layout[i], along));
                    GameObject strip = SceneBuilder.Child(grass.transform, "Grass" + (side < 0.0f ? "L" : "R") + i).gameObject;
                    strip.layer = LayerMask.NameToLayer("Ground");
                    strip.tag = RaceCar.GrassGroundTag;
                    strip.transform.SetPositionAndRotation(layout[i] + along * (0.5f * (start + end)) + EdgeNormal(layout, i) * (side * (roadEdge + 0.5f * GrassWidth))
                        + new Vector3(0.0f, GrassTop - 0.5f, 0.0f), Quaternion.LookRotation(along));
                    strip.AddComponent<BoxCollider>().size = new Vector3(GrassWidth, 1.0f, end - start);
                }
            }

            // Its look: blank blade meshes and materials
            GrassManager.GrassBladeTypeInfo[] blades = { new GrassManager.GrassBladeTypeInfo { mesh = new Mesh { name = "GrassBlade" } } };
            grass.grassBladeTypes100x100 = grass.grassBladeTypes50x50 = grass.grassBladeTypes25x25 = blades;
            grass.grassBladeSprites100x100 = grass.grassBladeSprites50x50 = grass.grassBladeSprites25x25 = blades[0];
            grass.opaqueMat = new Material(Shader.Find("Grass"));
            grass.alphaSpritesMat = new Material(Shader.Find("GrassSprites"));
        }

        // A trigger box from the centre line's point towards the next, moved right (outwards: the layouts run anticlockwise)
        static GameObject Volume(Vector3[] layout, int point, string name, float right, Vector3 size)
        {
            GameObject volume = Node(null, name, layout, point);
            volume.transform.position += volume.transform.right * right;
            BoxCollider box = volume.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = size;
            box.center = new Vector3(0.0f, 0.5f * size.y, 0.5f * size.z);
            return volume;
        }

        // The point of an edge parallel to the centre line (offset metres to its right) at the centre line's point,
        // mitred between the two segments there
        static Vector3 Mitred(Vector3[] layout, int point, float offset)
        {
            Vector3 after = EdgeNormal(layout, point);
            Vector3 normal = (EdgeNormal(layout, (point + layout.Length - 1) % layout.Length) + after).normalized;
            return layout[point] + normal * (offset / Vector3.Dot(normal, after));
        }
    }
}
