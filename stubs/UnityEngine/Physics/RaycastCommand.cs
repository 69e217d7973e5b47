// Stand-in for UnityEngine's RaycastCommand: ScheduleBatch runs the whole batch at once (Unity engine is not rebuilt; see README).
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public struct RaycastCommand
    {
        public Vector3 from { get; }
        public Vector3 direction { get; }
        public float distance { get; }
        public int layerMask { get; }
        public int maxHits { get; }

        public RaycastCommand(Vector3 from, Vector3 direction, float distance = float.MaxValue, int layerMask = Physics.DefaultRaycastLayers, int maxHits = 1)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
            this.maxHits = maxHits;
        }

        // Results of command i fill [i * maxHits, (i + 1) * maxHits), nearest first; unused slots have a null collider.
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn = default(JobHandle))
        {
            // The batch runs against one snapshot of the world, as the job does
            System.Collections.Generic.List<Collider> colliders = new System.Collections.Generic.List<Collider>(
                Physics.Queryable(~0, QueryTriggerInteraction.UseGlobal));
            System.Collections.Generic.List<RaycastHit> hits = new System.Collections.Generic.List<RaycastHit>();
            for (int i = 0; i < commands.Length; i++)
            {
                RaycastCommand cmd = commands[i];
                int maxHits = System.Math.Max(cmd.maxHits, 1);
                Physics.RayAll(cmd.from, cmd.direction, cmd.distance, cmd.layerMask, colliders, hits);
                for (int k = 0; k < maxHits && i * maxHits + k < results.Length; k++)
                {
                    results[i * maxHits + k] = k < hits.Count ? hits[k] : new RaycastHit();
                }
            }
            return new JobHandle();
        }
    }
}
