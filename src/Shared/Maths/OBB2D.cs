using UnityEngine;

namespace Shared.Maths
{
    // Oriented box (any convex quad) given by its four corners in order around it.
    public struct OBB2D
    {
        Vector2 c0, c1, c2, c3;

        public OBB2D(Vector2 c0, Vector2 c1, Vector2 c2, Vector2 c3)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
            this.c3 = c3;
        }

        // Separating axis test over the edge normals of both boxes
        public static bool Intersect(OBB2D a, OBB2D b)
        {
            return !HasSeparatingEdge(a, b) && !HasSeparatingEdge(b, a);
        }

        Vector2 Corner(int i)
        {
            switch (i & 3)
            {
                case 0: return c0;
                case 1: return c1;
                case 2: return c2;
                default: return c3;
            }
        }

        static bool HasSeparatingEdge(OBB2D a, OBB2D b)
        {
            for (int i = 0; i < 4; i++)
            {
                Vector2 edge = a.Corner(i + 1) - a.Corner(i);
                Vector2 axis = new Vector2(-edge.y, edge.x);

                float minA, maxA, minB, maxB;
                a.Project(axis, out minA, out maxA);
                b.Project(axis, out minB, out maxB);
                if (maxA < minB || maxB < minA)
                {
                    return true;
                }
            }
            return false;
        }

        void Project(Vector2 axis, out float min, out float max)
        {
            min = max = Vector2.Dot(c0, axis);
            for (int i = 1; i < 4; i++)
            {
                float d = Vector2.Dot(Corner(i), axis);
                min = Mathf.Min(min, d);
                max = Mathf.Max(max, d);
            }
        }
    }
}
