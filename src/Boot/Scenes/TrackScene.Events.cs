using UnityEngine;

namespace Boot
{
    public static partial class TrackScene
    {
        const float ArenaStartRadius = 0.6f;  // of the distance from the arena's centre to its centre line

        // An arena (a track for destruction derbies) starts the cars around its centre, facing it: its start grid is a
        // DispersedStartGrid there, the centre the derby AI drives to (DDGoToCenter) and where wrecked cars respawn.
        // It replaces the race grid; RaceManager finds it when its own reference is gone.
        static partial void BuildEventObjects(TrackInfo track)
        {
            if (!track.IsValidForRaceType(RaceType.DestructionDerby))
            {
                return;
            }

            Vector3 middle = Vector3.zero;
            foreach (Vector3 point in track.layout)
            {
                middle += point / track.layout.Length;
            }
            float radius = 0.0f;
            foreach (Vector3 point in track.layout)
            {
                radius += ArenaStartRadius * Vector3.Distance(point, middle) / track.layout.Length;
            }

            StartGrid raceGrid = Object.FindObjectOfType<StartGrid>();
            GameObject centre = raceGrid.gameObject;
            Object.DestroyImmediate(raceGrid);
            centre.transform.SetPositionAndRotation(middle, Quaternion.identity);
            DispersedStartGrid grid = centre.AddComponent<DispersedStartGrid>();
            grid.startPositions = new Transform[MaxRacers];
            for (int i = 0; i < grid.startPositions.Length; i++)
            {
                Quaternion facing = Quaternion.Euler(0.0f, i * 360.0f / grid.startPositions.Length, 0.0f);
                grid.startPositions[i] = SceneBuilder.Child(centre.transform, "StartPosition" + i);
                grid.startPositions[i].SetPositionAndRotation(middle - facing * Vector3.forward * radius, facing);
            }
        }
    }
}
