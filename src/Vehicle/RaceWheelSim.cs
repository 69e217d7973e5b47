using Shared;
using Shared.Event;
using Shared.Vehicle;
using Unity.Collections;
using UnityEngine;

namespace Vehicle
{
    // Adds to the wheel sim basic implementation extra stuff useful for the game
    public class RaceWheelSim : WheelSim
    {
        ////////////////////////////////////// Constants ///////////////////////////////////////////
        public const string RoadTag = "Road";

        ////////////////////////////////////// Protected Members ///////////////////////////////////
        protected Road road;

        protected bool isInGrassGround;
        
        /////////////////////////////////////////////////////////
        // Public Properties
        public Road Road {
            get { return road; }
            set { road = value; }
        }
        
        public bool IsInGrassGround
        {
            get { return isInGrassGround; }
        }

        protected override void OnDrawGizmos()
        {
            base.OnDrawGizmos();
        }

        public override void Init()
        {
            // The guard keeps the wheel from being registered with the physics system more than
            // once.
            if (initialized) return;
            
            ObjectTracker.GetObject<VehiclesPhysicsSystem>().RegisterWheelSim(this);
            base.Init();
        }

        public override void AnalyzeRaycastResults(float closestHitDist, float raycastDist)
        {
            // A broken wheel keeps its previous ground state. Both the base analysis and the road
            // normal lookup are skipped.
            if (isBroken)
            {
                return;
            }
            
            base.AnalyzeRaycastResults(closestHitDist, raycastDist);
            isInGrassGround = isGrounded && raycastHit.collider != null && 
                              raycastHit.collider.CompareTag("GrassGround");
            
            // This portion is to get the per-triangle normal using the UVs:
            // The integer part of the UV's y coordinate tells us the index of the road link the triangle belongs to
            // Then query the normal atlas of that link for it
            // If we can't find a normal this way, we still can use the regular normal we get from RaycastHit (flat terrain section case)
            if (isGrounded && raycastHit.collider != null && raycastHit.collider.CompareTag(RoadTag))
            {
                Vector2 uvs = raycastHit.textureCoord;
                int index = Mathf.FloorToInt(uvs.y);
                RoadLink link = road.GetIndexedLink(index);
                if (link != null)
                {
                    // Example: uv.y 3.25 selects link 3 and looks up the normal at a local y of
                    // 0.25.
                    uvs.y -= index;
                    groundNormal = link.GetNormalAtUV(uvs);
                }
            }
        }

        /// <summary>
        /// Checks the two hit slots starting at offset. Hits beyond normalRaycastDist count only on
        /// the ground layer. With no valid hit, this returns float.MaxValue and leaves raycastHit
        /// unchanged.
        /// </summary>
        public float GetClosestRaycastHit(float normalRaycastDist, NativeArray<RaycastHit> hits, int offset)
        {
            float closestHitDist = float.MaxValue;
            for (int i = offset; i < offset+2; ++i)
            {
                // Stop when we reach a non-filled raycast
                if (hits[i].collider == null) break;

                // Analyze the valid raycast
                if (hits[i].distance < closestHitDist && IsValidCollider(hits[i].collider) &&
                    (hits[i].distance < normalRaycastDist || hits[i].collider.gameObject.layer == groundLayer))
                {
                    closestHitDist = hits[i].distance;
                    raycastHit = hits[i];
                }
            }

            return closestHitDist;
        }

        internal void SetRaycastHit(RaycastHit hit)
        {
            raycastHit = hit;
        }
    }
}
