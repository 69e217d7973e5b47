// Stand-in for UnityEngine's Vector2 and Vector2Int (Unity engine is not rebuilt; see README).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2 : IEquatable<Vector2>
    {
        // Shorter vectors have no direction.
        const float Tiny = 1e-5f;

        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }

        public float sqrMagnitude { get { return x * x + y * y; } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }

        // Scales to length 1, or to zero when too short to have a direction.
        public void Normalize()
        {
            float length = magnitude;
            if (length <= Tiny)
            {
                x = 0f;
                y = 0f;
                return;
            }
            x /= length;
            y /= length;
        }

        public static float Dot(Vector2 lhs, Vector2 rhs)
        {
            return lhs.x * rhs.x + lhs.y * rhs.y;
        }

        public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }

        // In degrees, 0 to 180 (unsigned); 0 when either vector is zero. Found from the tangent, the 2D cross
        // product over the dot product.
        public static float Angle(Vector2 from, Vector2 to)
        {
            double cross = (double)from.x * to.y - (double)from.y * to.x;
            double dot = (double)from.x * to.x + (double)from.y * to.y;
            return (float)(Math.Atan2(Math.Abs(cross), dot) * (180.0 / Math.PI));
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator *(float d, Vector2 a) { return new Vector2(a.x * d, a.y * d); }

        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }

        public bool Equals(Vector2 other)
        {
            return x == other.x && y == other.y;
        }

        public override bool Equals(object other)
        {
            return other is Vector2 && Equals((Vector2)other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
        }
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        private int m_X;
        private int m_Y;

        public Vector2Int(int x, int y)
        {
            m_X = x;
            m_Y = y;
        }

        public int x { get { return m_X; } }
        public int y { get { return m_Y; } }

        public bool Equals(Vector2Int other)
        {
            return m_X == other.m_X && m_Y == other.m_Y;
        }

        public override bool Equals(object other)
        {
            return other is Vector2Int && Equals((Vector2Int)other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(m_X, m_Y);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1})", m_X, m_Y);
        }
    }
}
