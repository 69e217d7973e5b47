using UnityEngine;

namespace Shared.Maths
{
    public class BezierSplineVector3 : BezierSpline<Vector3>
    {
        protected override Vector3 Add(Vector3 a, Vector3 b)
        {
            return a + b;
        }

        protected override Vector3 Scale(Vector3 a, float s)
        {
            return s * a;
        }
    }
}
