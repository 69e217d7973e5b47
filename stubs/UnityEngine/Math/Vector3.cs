// Stand-in for UnityEngine's Vector3 (Unity engine is not rebuilt; see README).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector3 : IEquatable<Vector3>
    {
        // Shorter vectors count as zero; vectors closer than this count as equal.
        const float Tiny = 1e-5f;

        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vector3(float x, float y)
        {
            this.x = x;
            this.y = y;
            z = 0f;
        }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }

        public float this[int index]
        {
            get
            {
                if (index == 0)
                {
                    return x;
                }
                if (index == 1)
                {
                    return y;
                }
                if (index == 2)
                {
                    return z;
                }
                throw NoComponent(index);
            }
            set
            {
                if (index == 0)
                {
                    x = value;
                }
                else if (index == 1)
                {
                    y = value;
                }
                else if (index == 2)
                {
                    z = value;
                }
                else
                {
                    throw NoComponent(index);
                }
            }
        }

        static IndexOutOfRangeException NoComponent(int index)
        {
            return new IndexOutOfRangeException("A Vector3 has components 0 (x), 1 (y) and 2 (z), not " + index);
        }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public Vector3 normalized { get { return Normalize(this); } }

        public void Normalize()
        {
            this = Normalize(this);
        }

        // The unit vector along value; zero when value is too short to have a direction.
        public static Vector3 Normalize(Vector3 value)
        {
            float length = value.magnitude;
            if (length <= Tiny)
            {
                return zero;
            }
            return new Vector3(value.x / length, value.y / length, value.z / length);
        }

        public static float Dot(Vector3 lhs, Vector3 rhs)
        {
            return lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z;
        }

        public static Vector3 Cross(Vector3 lhs, Vector3 rhs)
        {
            return new Vector3(lhs.y * rhs.z - lhs.z * rhs.y, lhs.z * rhs.x - lhs.x * rhs.z, lhs.x * rhs.y - lhs.y * rhs.x);
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        public static Vector3 Min(Vector3 lhs, Vector3 rhs)
        {
            return new Vector3(Math.Min(lhs.x, rhs.x), Math.Min(lhs.y, rhs.y), Math.Min(lhs.z, rhs.z));
        }

        public static Vector3 Max(Vector3 lhs, Vector3 rhs)
        {
            return new Vector3(Math.Max(lhs.x, rhs.x), Math.Max(lhs.y, rhs.y), Math.Max(lhs.z, rhs.z));
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return LerpUnclamped(a, b, Mathf.Clamp01(t));
        }

        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t)
        {
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        // Turns a's direction towards b's through the angle between them, by the fraction t, while the length
        // goes linearly from a's to b's. The turn stays in the plane of the two directions: side is the unit
        // vector of that plane at right angles to a's direction.
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float lengthA = a.magnitude;
            float lengthB = b.magnitude;
            if (lengthA <= Tiny || lengthB <= Tiny)
            {
                return LerpUnclamped(a, b, t);
            }
            Vector3 from = a / lengthA;
            Vector3 to = b / lengthB;
            float along = Dot(from, to);
            Vector3 side = to - from * along;
            float across = side.magnitude;
            if (across > 1e-7f)
            {
                side /= across;
            }
            else if (along > 0f)
            {
                side = zero;
            }
            else
            {
                // Opposite directions: any side will do; take the one towards the x axis (the y axis if a lies along x).
                Vector3 towards = Math.Abs(from.x) < 0.9f ? right : up;
                side = Normalize(towards - from * Dot(from, towards));
            }
            double turn = Math.Atan2(across, along) * t;
            return (from * (float)Math.Cos(turn) + side * (float)Math.Sin(turn)) * (lengthA + (lengthB - lengthA) * t);
        }

        // In degrees, 0 to 180; 0 when either vector is zero. The cross product's length over the dot product
        // is the tangent of the angle, which keeps small and near-straight angles accurate.
        public static float Angle(Vector3 from, Vector3 to)
        {
            double cx = (double)from.y * to.z - (double)from.z * to.y;
            double cy = (double)from.z * to.x - (double)from.x * to.z;
            double cz = (double)from.x * to.y - (double)from.y * to.x;
            double dot = (double)from.x * to.x + (double)from.y * to.y + (double)from.z * to.z;
            return (float)(Math.Atan2(Math.Sqrt(cx * cx + cy * cy + cz * cz), dot) * (180.0 / Math.PI));
        }

        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength)
        {
            float sqrMag = vector.sqrMagnitude;
            if (sqrMag > maxLength * maxLength)
            {
                return vector * (maxLength / (float)Math.Sqrt(sqrMag));
            }
            return vector;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

        // Unity compares vectors with a tolerance.
        public static bool operator ==(Vector3 lhs, Vector3 rhs)
        {
            return (lhs - rhs).sqrMagnitude < Tiny * Tiny;
        }

        public static bool operator !=(Vector3 lhs, Vector3 rhs)
        {
            return !(lhs == rhs);
        }

        public bool Equals(Vector3 other)
        {
            return x == other.x && y == other.y && z == other.z;
        }

        public override bool Equals(object other)
        {
            return other is Vector3 && Equals((Vector3)other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y, z);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }
}
