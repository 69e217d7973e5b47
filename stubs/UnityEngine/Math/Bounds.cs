// Stand-in for UnityEngine's Bounds and Ray (Unity engine is not rebuilt; see README).
using System;
using System.Globalization;

namespace UnityEngine
{
    // Axis-aligned box kept as centre and half size.
    public struct Bounds : IEquatable<Bounds>
    {
        private Vector3 m_Center;
        private Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center { get { return m_Center; } }
        public Vector3 extents { get { return m_Extents; } }
        public Vector3 size { get { return m_Extents * 2f; } set { m_Extents = value * 0.5f; } }
        public Vector3 min { get { return m_Center - m_Extents; } }
        public Vector3 max { get { return m_Center + m_Extents; } }

        // Grows the box just enough to take in the point, axis by axis.
        public void Encapsulate(Vector3 point)
        {
            TakeIn(ref m_Center.x, ref m_Extents.x, point.x);
            TakeIn(ref m_Center.y, ref m_Extents.y, point.y);
            TakeIn(ref m_Center.z, ref m_Extents.z, point.z);
        }

        // Widens the span centre +- half to reach value, moving the centre to the middle of the wider span.
        static void TakeIn(ref float centre, ref float half, float value)
        {
            float low = centre - half;
            float high = centre + half;
            if (value < low)
            {
                low = value;
            }
            else if (value > high)
            {
                high = value;
            }
            else
            {
                return;
            }
            centre = 0.5f * (low + high);
            half = 0.5f * (high - low);
        }

        public bool Contains(Vector3 point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }

        public bool Equals(Bounds other)
        {
            return m_Center.Equals(other.m_Center) && m_Extents.Equals(other.m_Extents);
        }

        public override bool Equals(object other)
        {
            return other is Bounds && Equals((Bounds)other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(m_Center, m_Extents);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Center: {0}, Extents: {1}", m_Center, m_Extents);
        }
    }

    public struct Ray
    {
        private Vector3 m_Origin;
        private Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin { get { return m_Origin; } }
        public Vector3 direction { get { return m_Direction; } }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Origin: {0}, Dir: {1}", m_Origin, m_Direction);
        }
    }
}
