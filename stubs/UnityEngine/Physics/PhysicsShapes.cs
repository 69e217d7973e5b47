// Stand-in for UnityEngine's physics geometry: ray tests and contact generation between collider shapes (Unity engine is not rebuilt; see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // One contact between two colliders A and B; the normal points from B towards A.
    internal struct Contact
    {
        public Vector3 point;
        public Vector3 normal;
        public float depth;
    }

    internal static class PhysicsShapes
    {
        public static bool Overlap(Vector3 aMin, Vector3 aMax, Vector3 bMin, Vector3 bMax)
        {
            return aMin.x <= bMax.x && aMax.x >= bMin.x && aMin.y <= bMax.y && aMax.y >= bMin.y && aMin.z <= bMax.z && aMax.z >= bMin.z;
        }

        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f)
            {
                return a;
            }
            float t = Math.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f);
            return a + ab * t;
        }

        // Closest point of triangle abc to p. Dropped onto the triangle's plane, p becomes q, and the triangle's
        // points are nearest to p in the order they are nearest to q. Inside all three edges, q is the answer.
        // Past an edge, the foot of q on that edge is the answer when it falls between the edge's ends (the
        // whole triangle lies behind the edge, away from q); when no edge has such a foot, a corner is nearest.
        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            float area2 = Vector3.Dot(n, n);
            if (area2 <= 1e-20f)
            {
                // A sliver with no plane of its own: the nearest point of its three edges.
                return Nearer(p, Nearer(p, ClosestOnSegment(p, a, b), ClosestOnSegment(p, b, c)), ClosestOnSegment(p, c, a));
            }
            Vector3 q = p - n * (Vector3.Dot(p - a, n) / area2);
            bool pastAB = Vector3.Dot(Vector3.Cross(b - a, q - a), n) < 0f;
            bool pastBC = Vector3.Dot(Vector3.Cross(c - b, q - b), n) < 0f;
            bool pastCA = Vector3.Dot(Vector3.Cross(a - c, q - c), n) < 0f;
            if (!pastAB && !pastBC && !pastCA)
            {
                return q;
            }
            Vector3 foot;
            if ((pastAB && FootWithin(q, a, b, out foot)) || (pastBC && FootWithin(q, b, c, out foot)) || (pastCA && FootWithin(q, c, a, out foot)))
            {
                return foot;
            }
            return Nearer(q, Nearer(q, a, b), c);
        }

        // The foot of p on the line through the segment's ends, and whether it lies strictly between them.
        static bool FootWithin(Vector3 p, Vector3 from, Vector3 to, out Vector3 foot)
        {
            Vector3 along = to - from;
            float t = Vector3.Dot(p - from, along) / Vector3.Dot(along, along);
            foot = from + along * t;
            return t > 0f && t < 1f;
        }

        static Vector3 Nearer(Vector3 p, Vector3 x, Vector3 y)
        {
            return (y - p).sqrMagnitude < (x - p).sqrMagnitude ? y : x;
        }

        static Vector3 Axis(Collider box, int i)
        {
            return i == 0 ? box.axisX : i == 1 ? box.axisY : box.axisZ;
        }

        static Vector3 ToBox(Collider box, Vector3 p)
        {
            Vector3 d = p - box.centre;
            return new Vector3(Vector3.Dot(d, box.axisX), Vector3.Dot(d, box.axisY), Vector3.Dot(d, box.axisZ));
        }

        static Vector3 FromBox(Collider box, Vector3 l)
        {
            return box.centre + box.axisX * l.x + box.axisY * l.y + box.axisZ * l.z;
        }

        static Vector3 Corner(Collider box, int i)
        {
            return FromBox(box, new Vector3((i & 1) != 0 ? box.ext.x : -box.ext.x, (i & 2) != 0 ? box.ext.y : -box.ext.y, (i & 4) != 0 ? box.ext.z : -box.ext.z));
        }

        static Vector3 ClosestOnBox(Collider box, Vector3 p)
        {
            Vector3 l = ToBox(box, p);
            return FromBox(box, new Vector3(Math.Clamp(l.x, -box.ext.x, box.ext.x), Math.Clamp(l.y, -box.ext.y, box.ext.y), Math.Clamp(l.z, -box.ext.z, box.ext.z)));
        }

        static bool InsideBox(Collider box, Vector3 p, float tolerance)
        {
            Vector3 l = ToBox(box, p);
            return Math.Abs(l.x) <= box.ext.x + tolerance && Math.Abs(l.y) <= box.ext.y + tolerance && Math.Abs(l.z) <= box.ext.z + tolerance;
        }

        // For a point inside the box: the outward normal of the nearest face and the distance to it.
        static float NearestFace(Collider box, Vector3 p, out Vector3 normal)
        {
            Vector3 l = ToBox(box, p);
            float best = float.MaxValue;
            normal = box.axisY;
            for (int i = 0; i < 3; i++)
            {
                float d = box.ext[i] - Math.Abs(l[i]);
                if (d < best)
                {
                    best = d;
                    normal = l[i] < 0f ? -Axis(box, i) : Axis(box, i);
                }
            }
            return best;
        }

        // Ray against a sphere (a == b) or a capsule (segment a-b swept by r).
        public static bool RayRounded(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity;
            normal = new Vector3(0f, 0f, 0f);
            if ((o - ClosestOnSegment(o, a, b)).sqrMagnitude <= r * r)
            {
                return false;
            }
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float cylA = baba - bard * bard;
            if (baba > 1e-12f && cylA > 1e-12f)
            {
                // The infinite cylinder around the segment; its entry counts when it lies between the caps.
                float cylB = baba * Vector3.Dot(d, oa) - baoa * bard;
                float cylC = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float h = cylB * cylB - cylA * cylC;
                if (h < 0f)
                {
                    return false;
                }
                float tc = (-cylB - (float)Math.Sqrt(h)) / cylA;
                float y = baoa + tc * bard;
                if (tc >= 0f && y > 0f && y < baba)
                {
                    t = tc;
                }
            }
            if (float.IsPositiveInfinity(t))
            {
                t = Math.Min(RaySphere(o, d, a, r), RaySphere(o, d, b, r));
            }
            if (float.IsPositiveInfinity(t))
            {
                return false;
            }
            Vector3 p = o + d * t;
            normal = (p - ClosestOnSegment(p, a, b)).normalized;
            return true;
        }

        static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            float disc = b * b - cc;
            if ((cc > 0f && b > 0f) || disc < 0f)
            {
                return float.PositiveInfinity;
            }
            float t = -b - (float)Math.Sqrt(disc);
            return t >= 0f ? t : float.PositiveInfinity;
        }

        // Slab test in the box's frame; the normal is the entry face's.
        public static bool RayBox(Vector3 o, Vector3 d, Collider box, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = new Vector3(0f, 0f, 0f);
            Vector3 lo = ToBox(box, o);
            Vector3 ld = new Vector3(Vector3.Dot(d, box.axisX), Vector3.Dot(d, box.axisY), Vector3.Dot(d, box.axisZ));
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                float e = box.ext[i];
                if (Math.Abs(lo[i]) > e)
                {
                    inside = false;
                }
                if (Math.Abs(ld[i]) < 1e-12f)
                {
                    if (Math.Abs(lo[i]) > e)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-e - lo[i]) / ld[i], t2 = (e - lo[i]) / ld[i];
                float s = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    s = 1f;
                }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                    sign = s;
                }
                tmax = Math.Min(tmax, t2);
            }
            if (inside || axis < 0 || tmin > tmax || tmin < 0f)
            {
                return false;
            }
            t = tmin;
            normal = Axis(box, axis) * sign;
            return true;
        }

        // Contacts between two live colliders with up-to-date world shapes; false when they do not touch.
        public static bool Collide(Collider a, Collider b, List<Contact> contacts)
        {
            contacts.Clear();
            bool flip = a.kind > b.kind;
            if (flip)
            {
                (a, b) = (b, a);
            }
            if (a.kind == ShapeKind.Rounded)
            {
                if (b.kind == ShapeKind.Rounded)
                {
                    RoundedRounded(a, b, contacts);
                }
                else if (b.kind == ShapeKind.Box)
                {
                    RoundedBox(a, b, contacts);
                }
                else if (b.kind == ShapeKind.Mesh)
                {
                    RoundedMesh(a, b, contacts);
                }
            }
            else if (a.kind == ShapeKind.Box)
            {
                if (b.kind == ShapeKind.Box)
                {
                    BoxBox(a, b, contacts);
                }
                else if (b.kind == ShapeKind.Mesh)
                {
                    BoxMesh(a, b, contacts);
                }
            }
            if (flip)
            {
                for (int i = 0; i < contacts.Count; i++)
                {
                    Contact c = contacts[i];
                    c.normal = -c.normal;
                    contacts[i] = c;
                }
            }
            return contacts.Count > 0;
        }

        static void Add(List<Contact> contacts, Vector3 point, Vector3 normal, float depth)
        {
            contacts.Add(new Contact { point = point, normal = normal, depth = depth });
        }

        static void RoundedRounded(Collider a, Collider b, List<Contact> contacts)
        {
            // Closest points of the two segments by alternating projections.
            Vector3 s = (a.segA + a.segB) * 0.5f, q = b.segA;
            for (int i = 0; i < 4; i++)
            {
                q = ClosestOnSegment(s, b.segA, b.segB);
                s = ClosestOnSegment(q, a.segA, a.segB);
            }
            Vector3 d = s - q;
            float dist = d.magnitude, reach = a.worldRadius + b.worldRadius;
            if (dist >= reach)
            {
                return;
            }
            Vector3 n = dist > 1e-6f ? d / dist : new Vector3(0f, 1f, 0f);
            Add(contacts, ((s - n * a.worldRadius) + (q + n * b.worldRadius)) * 0.5f, n, reach - dist);
        }

        static void RoundedBox(Collider a, Collider box, List<Contact> contacts)
        {
            Vector3 s = (a.segA + a.segB) * 0.5f;
            for (int i = 0; i < 4; i++)
            {
                s = ClosestOnSegment(ClosestOnBox(box, s), a.segA, a.segB);
            }
            Vector3 q = ClosestOnBox(box, s);
            Vector3 d = s - q;
            float dist = d.magnitude;
            if (dist > 1e-6f)
            {
                if (dist < a.worldRadius)
                {
                    Add(contacts, q, d / dist, a.worldRadius - dist);
                }
                return;
            }
            // The segment reaches inside the box: out through the nearest face.
            Vector3 n;
            float face = NearestFace(box, s, out n);
            Add(contacts, s + n * face, n, face + a.worldRadius);
        }

        static void RoundedMesh(Collider a, Collider meshCol, List<Contact> contacts)
        {
            MeshCollider mesh = (MeshCollider)meshCol;
            float r = a.worldRadius;
            for (int i = 0; i < mesh.triNormal.Length; i++)
            {
                if (!Overlap(a.bmin, a.bmax, mesh.triMin[i], mesh.triMax[i]))
                {
                    continue;
                }
                Vector3 v0 = mesh.verts[mesh.tris[3 * i]], v1 = mesh.verts[mesh.tris[3 * i + 1]], v2 = mesh.verts[mesh.tris[3 * i + 2]];
                Vector3 n = mesh.triNormal[i];
                Vector3 s = (a.segA + a.segB) * 0.5f, q = v0;
                for (int k = 0; k < 4; k++)
                {
                    q = ClosestOnTriangle(s, v0, v1, v2);
                    s = ClosestOnSegment(q, a.segA, a.segB);
                }
                q = ClosestOnTriangle(s, v0, v1, v2);
                float side = Vector3.Dot(s - v0, n);
                Vector3 d = s - q;
                float dist = d.magnitude;
                if (side < 0f)
                {
                    // Centre behind the face (one-sided): only while it projects inside the triangle, less than a radius deep.
                    if (side > -r && dist <= -side + 1e-4f)
                    {
                        Add(contacts, q, n, r - side);
                    }
                }
                else if (dist < r)
                {
                    Add(contacts, q, dist > 1e-6f ? d / dist : n, r - dist);
                }
            }
        }

        static float Project(Collider box, Vector3 l)
        {
            return box.ext.x * Math.Abs(Vector3.Dot(box.axisX, l)) + box.ext.y * Math.Abs(Vector3.Dot(box.axisY, l)) + box.ext.z * Math.Abs(Vector3.Dot(box.axisZ, l));
        }

        // Separating axes (3 + 3 faces, 9 edge pairs); contacts at the corners inside the other box.
        static void BoxBox(Collider a, Collider b, List<Contact> contacts)
        {
            Vector3 between = a.centre - b.centre;
            float best = float.MaxValue, depth = 0f;
            Vector3 n = new Vector3(0f, 1f, 0f);
            for (int i = 0; i < 15; i++)
            {
                Vector3 l = i < 3 ? Axis(a, i) : i < 6 ? Axis(b, i - 3) : Vector3.Cross(Axis(a, (i - 6) / 3), Axis(b, (i - 6) % 3));
                float len = l.magnitude;
                if (len < 1e-4f)
                {
                    continue;
                }
                l /= len;
                float along = Vector3.Dot(between, l);
                float overlap = Project(a, l) + Project(b, l) - Math.Abs(along);
                if (overlap < 0f)
                {
                    return;
                }
                // Face axes win over nearly equal edge axes.
                float score = i < 6 ? overlap : overlap * 1.05f + 1e-3f;
                if (score < best)
                {
                    best = score;
                    depth = overlap;
                    n = along < 0f ? -l : l;
                }
            }
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = Corner(a, i);
                if (InsideBox(b, p, 1e-3f))
                {
                    Add(contacts, p, n, depth);
                }
                p = Corner(b, i);
                if (InsideBox(a, p, 1e-3f))
                {
                    Add(contacts, p, n, depth);
                }
            }
            if (contacts.Count == 0)
            {
                // Edge against edge: midway between the deepest points of both boxes.
                Vector3 pa = a.centre, pb = b.centre;
                for (int i = 0; i < 3; i++)
                {
                    pa -= Axis(a, i) * (Math.Sign(Vector3.Dot(Axis(a, i), n)) * a.ext[i]);
                    pb += Axis(b, i) * (Math.Sign(Vector3.Dot(Axis(b, i), n)) * b.ext[i]);
                }
                Add(contacts, (pa + pb) * 0.5f, n, depth);
            }
        }

        // Box corners below a triangle's front face (within the box's size) that project inside the triangle.
        static void BoxMesh(Collider box, Collider meshCol, List<Contact> contacts)
        {
            MeshCollider mesh = (MeshCollider)meshCol;
            float maxDepth = Math.Max(box.ext.x, Math.Max(box.ext.y, box.ext.z));
            for (int i = 0; i < mesh.triNormal.Length; i++)
            {
                if (!Overlap(box.bmin, box.bmax, mesh.triMin[i], mesh.triMax[i]))
                {
                    continue;
                }
                Vector3 v0 = mesh.verts[mesh.tris[3 * i]], v1 = mesh.verts[mesh.tris[3 * i + 1]], v2 = mesh.verts[mesh.tris[3 * i + 2]];
                Vector3 n = mesh.triNormal[i];
                for (int k = 0; k < 8; k++)
                {
                    Vector3 p = Corner(box, k);
                    float side = Vector3.Dot(p - v0, n);
                    if (side >= 0f || side <= -maxDepth)
                    {
                        continue;
                    }
                    Vector3 onPlane = p - n * side;
                    if (Vector3.Dot(Vector3.Cross(v1 - v0, onPlane - v0), n) >= 0f
                        && Vector3.Dot(Vector3.Cross(v2 - v1, onPlane - v1), n) >= 0f
                        && Vector3.Dot(Vector3.Cross(v0 - v2, onPlane - v2), n) >= 0f)
                    {
                        Add(contacts, onPlane, n, -side);
                    }
                }
            }
        }
    }
}
