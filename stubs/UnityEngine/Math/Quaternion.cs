// Stand-in for UnityEngine's Quaternion (Unity engine is not rebuilt; see README).
using System;
using System.Globalization;

namespace UnityEngine
{
    // Unity's conventions: left-handed, Euler angles applied Z, then X, then Y, angles in degrees.
    public struct Quaternion : IEquatable<Quaternion>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public Vector3 eulerAngles
        {
            get { return ToEuler(this); }
        }

        // q brought back to length 1 after rounding has drifted it; the zero quaternion gives no rotation.
        internal static Quaternion ToUnit(Quaternion q)
        {
            float lengthSq = Dot(q, q);
            if (lengthSq == 0f)
            {
                return identity;
            }
            float length = (float)Math.Sqrt(lengthSq);
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        public static float Dot(Quaternion a, Quaternion b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        }

        public static Quaternion Inverse(Quaternion rotation)
        {
            float sqr = Dot(rotation, rotation);
            if (sqr < Mathf.Epsilon)
            {
                return rotation;
            }
            return new Quaternion(-rotation.x / sqr, -rotation.y / sqr, -rotation.z / sqr, rotation.w / sqr);
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = Vector3.Normalize(axis);
            if (axis.sqrMagnitude < Mathf.Epsilon)
            {
                return identity;
            }
            double half = angle * Mathf.Deg2Rad * 0.5;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion Euler(Vector3 euler)
        {
            return Euler(euler.x, euler.y, euler.z);
        }

        // Inverse of Euler: R = Ry * Rx * Rz, read back from the rotation matrix.
        private static Vector3 ToEuler(Quaternion q)
        {
            q = ToUnit(q);
            float m02 = 2f * (q.x * q.z + q.w * q.y);
            float m10 = 2f * (q.x * q.y + q.w * q.z);
            float m11 = 1f - 2f * (q.x * q.x + q.z * q.z);
            float m12 = 2f * (q.y * q.z - q.w * q.x);
            float m22 = 1f - 2f * (q.x * q.x + q.y * q.y);
            float ex = (float)Math.Asin(Mathf.Clamp(-m12, -1f, 1f));
            float ey;
            float ez;
            if (Math.Abs(m12) < 0.99999f)
            {
                ey = (float)Math.Atan2(m02, m22);
                ez = (float)Math.Atan2(m10, m11);
            }
            else
            {
                // Gimbal lock: put the whole turn into Y.
                float m00 = 1f - 2f * (q.y * q.y + q.z * q.z);
                float m20 = 2f * (q.x * q.z - q.w * q.y);
                ey = (float)Math.Atan2(-m20, m00);
                ez = 0f;
            }
            return new Vector3(Mathf.Repeat(ex * Mathf.Rad2Deg, 360f), Mathf.Repeat(ey * Mathf.Rad2Deg, 360f), Mathf.Repeat(ez * Mathf.Rad2Deg, 360f));
        }

        // Rotation whose columns are the given orthonormal axes.
        internal static Quaternion FromAxes(Vector3 right, Vector3 up, Vector3 forward)
        {
            float trace = right.x + up.y + forward.z;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((up.z - forward.y) / s, (forward.x - right.z) / s, (right.y - up.x) / s, 0.25f * s);
            }
            else if (right.x > up.y && right.x > forward.z)
            {
                float s = (float)Math.Sqrt(1f + right.x - up.y - forward.z) * 2f;
                q = new Quaternion(0.25f * s, (up.x + right.y) / s, (forward.x + right.z) / s, (up.z - forward.y) / s);
            }
            else if (up.y > forward.z)
            {
                float s = (float)Math.Sqrt(1f + up.y - right.x - forward.z) * 2f;
                q = new Quaternion((up.x + right.y) / s, 0.25f * s, (forward.y + up.z) / s, (forward.x - right.z) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + forward.z - right.x - up.y) * 2f;
                q = new Quaternion((forward.x + right.z) / s, (forward.y + up.z) / s, 0.25f * s, (right.y - up.x) / s);
            }
            return ToUnit(q);
        }

        public static Quaternion LookRotation(Vector3 forward)
        {
            return LookRotation(forward, Vector3.up);
        }

        // Z along forward and Y as close to upwards as that allows: upwards less its part along forward.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 axisZ = Vector3.Normalize(forward);
            if (axisZ.sqrMagnitude < 0.5f)
            {
                // Normalize gives zero for a vector with no direction.
                return identity;
            }
            Vector3 axisY = upwards - axisZ * Vector3.Dot(upwards, axisZ);
            if (axisY.sqrMagnitude <= upwards.sqrMagnitude * 1e-14f)
            {
                // Upwards runs along forward (or is zero) and fixes no roll: take the shortest turn from the Z axis.
                return FromToRotation(Vector3.forward, axisZ);
            }
            axisY.Normalize();
            return FromAxes(Vector3.Cross(axisY, axisZ), axisY, axisZ);
        }

        // The shortest turn from one direction to the other. With u and v the two unit directions, h = u + v
        // bisects them, and the quaternion (u x h, u . h) is the turn by twice the angle from u to h, that is from
        // u to v, about their normal, scaled by |h|. As u and v are unit, u . h = |h|^2 / 2, which stays accurate
        // when they are nearly opposite (and h short).
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            float lengthFrom = fromDirection.magnitude;
            float lengthTo = toDirection.magnitude;
            if (lengthFrom == 0f || lengthTo == 0f)
            {
                return identity;
            }
            Vector3 u = fromDirection / lengthFrom;
            Vector3 h = u + toDirection / lengthTo;
            Vector3 n = Vector3.Cross(u, h);
            if (n.sqrMagnitude <= 1e-14f && h.sqrMagnitude < 1f)
            {
                // Opposite directions, the normal lost in rounding: half a turn about an axis across u, the one
                // across the x axis too (the y axis if u lies along x).
                Vector3 other = Math.Abs(u.x) < 0.9f ? Vector3.right : Vector3.up;
                n = Vector3.Normalize(Vector3.Cross(u, other));
                return new Quaternion(n.x, n.y, n.z, 0f);
            }
            return ToUnit(new Quaternion(n.x, n.y, n.z, 0.5f * h.sqrMagnitude));
        }

        // In degrees, 0 to 180: the angle of the turn b * Inverse(a) that takes a to b. A turn by t has
        // w = cos(t / 2) and x, y, z of length sin(t / 2); q and -q are the same turn.
        public static float Angle(Quaternion a, Quaternion b)
        {
            Quaternion turn = b * Inverse(a);
            double sinHalf = Math.Sqrt((double)turn.x * turn.x + (double)turn.y * turn.y + (double)turn.z * turn.z);
            return (float)(2.0 * Math.Atan2(sinHalf, Math.Abs((double)turn.w)) * (180.0 / Math.PI));
        }

        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            return LerpUnclamped(a, b, Mathf.Clamp01(t));
        }

        public static Quaternion LerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            if (Dot(a, b) < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            return ToUnit(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            return SlerpUnclamped(a, b, Mathf.Clamp01(t));
        }

        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            a = ToUnit(a);
            b = ToUnit(b);
            float dot = Dot(a, b);
            if (dot < 0f)
            {
                dot = -dot;
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            if (dot > 0.9995f)
            {
                return LerpUnclamped(a, b, t);
            }
            double theta = Math.Acos(dot);
            double sinTheta = Math.Sin(theta);
            float wa = (float)(Math.Sin((1.0 - t) * theta) / sinTheta);
            float wb = (float)(Math.Sin(t * theta) / sinTheta);
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
        }

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }

        // Rotates the point: v' = v + 2w(q x v) + 2q x (q x v).
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Vector3 q = new Vector3(rotation.x, rotation.y, rotation.z);
            Vector3 t = 2f * Vector3.Cross(q, point);
            return point + rotation.w * t + Vector3.Cross(q, t);
        }

        public bool Equals(Quaternion other)
        {
            return x == other.x && y == other.y && z == other.z && w == other.w;
        }

        public override bool Equals(object other)
        {
            return other is Quaternion && Equals((Quaternion)other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y, z, w);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
        }
    }
}
