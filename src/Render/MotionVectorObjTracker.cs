using UnityEngine;

namespace Render
{
    // Keeps the object's object-to-world matrix of the previous and the current frame, what the motion vectors pass reads.
    public class MotionVectorObjTracker : MonoBehaviour
    {
        Matrix4x4 prevLocalToWorld;
        Matrix4x4 currLocalToWorld;

        void OnEnable()
        {
            // No movement on the first frame
            currLocalToWorld = transform.localToWorldMatrix;
            prevLocalToWorld = currLocalToWorld;
        }

        void LateUpdate()
        {
            prevLocalToWorld = currLocalToWorld;
            currLocalToWorld = transform.localToWorldMatrix;
        }
    }
}
