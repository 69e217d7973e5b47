using UnityEngine;

namespace Shared.Maths
{
    public static class MathUtils
    {
        // Same angle in (-PI, PI]
        public static float NormalizeAngle(float rad)
        {
            return WrapAngle(rad, Mathf.PI);
        }

        // Same angle in (-180, 180]
        public static float NormalizeAngleDegs(float degs)
        {
            return WrapAngle(degs, 180.0f);
        }

        // Same angle in (-halfTurn, halfTurn]
        static float WrapAngle(float a, float halfTurn)
        {
            a %= 2.0f * halfTurn;
            if (a > halfTurn)
            {
                a -= 2.0f * halfTurn;
            }
            else if (a <= -halfTurn)
            {
                a += 2.0f * halfTurn;
            }
            return a;
        }

        public static Vector3 NormalizeAnglesDegs(Vector3 degs)
        {
            return new Vector3(NormalizeAngleDegs(degs.x), NormalizeAngleDegs(degs.y), NormalizeAngleDegs(degs.z));
        }

        // Distance from the point to the ray (a half line: points behind the origin measure to the origin)
        public static float DistRayToPoint(Ray ray, Vector3 point)
        {
            Vector3 dir = ray.direction.normalized;
            float t = Mathf.Max(0.0f, Vector3.Dot(point - ray.origin, dir));
            return (point - (ray.origin + t * dir)).magnitude;
        }

        // Where the matrix takes the origin: its translation column (for the affine matrices it is used on)
        public static Vector3 MatrixTranslation(Matrix4x4 m)
        {
            return m.MultiplyPoint(Vector3.zero);
        }

        // Orthonormal frame keeping the direction of fwd; up is made perpendicular to it (Unity's left-handed axes)
        public static void CalculateOrthoNormalAxiiFwdTentativeUp(Vector3 fwd, ref Vector3 up, out Vector3 right)
        {
            Vector3 f = fwd.normalized;
            right = Vector3.Cross(up, f).normalized;
            up = Vector3.Cross(f, right);
        }

        // Orthonormal frame keeping the direction of up; fwd is made perpendicular to it
        public static void CalculateOrthoNormalAxiiUpTentativeFwd(Vector3 up, ref Vector3 fwd, out Vector3 right)
        {
            Vector3 u = up.normalized;
            right = Vector3.Cross(u, fwd).normalized;
            fwd = Vector3.Cross(right, u);
        }
    }
}
