// Stand-in for UnityEngine's Physics: raycasts and the simulation step with contacts, triggers and collision messages (Unity engine is not rebuilt; see README).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);

        // The project's layer collision matrix, one mask of ignored layers per layer: car colliders moved to
        // VehicleNoGroundCollisions during jumps ignore the ground; a car just respawned (VehicleInvulnerable) goes
        // through the other cars but still lands on the ground and passes triggers; the parts a car loses (VehicleParts)
        // fall to the ground, through the cars.
        static readonly int[] ignoredLayers = BuildCollisionMatrix();

        const int Iterations = 8;
        const float Slop = 0.005f;
        const float BounceThreshold = 2f;

        static HashSet<Pair> lastTriggers = new HashSet<Pair>();
        static HashSet<Pair> lastCollisions = new HashSet<Pair>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, hits);
            hitInfo = hits.Count > 0 ? hits[0] : new RaycastHit();
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, hits);
            int count = System.Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        // One hit per collider along the ray, nearest first.
        internal static void RayAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query, List<RaycastHit> hits)
        {
            RayAll(origin, direction, maxDistance, layerMask, Queryable(layerMask, query), hits);
        }

        // The same against colliders whose world shapes are up to date (a batch's snapshot), skipping the other layers.
        internal static void RayAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, IEnumerable<Collider> colliders, List<RaycastHit> hits)
        {
            hits.Clear();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
            {
                return;
            }
            Vector3 end = origin + dir * System.Math.Min(maxDistance, 1e6f);
            Vector3 segMin = Vector3.Min(origin, end), segMax = Vector3.Max(origin, end);
            foreach (Collider col in colliders)
            {
                RaycastHit hit;
                if (((1 << col.gameObject.layer) & layerMask) != 0 && PhysicsShapes.Overlap(segMin, segMax, col.bmin, col.bmax)
                    && col.RayTest(origin, dir, maxDistance, out hit))
                {
                    hits.Add(hit);
                }
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
        }

        // Live colliders passing the layer mask and the trigger rule, with their world shapes refreshed.
        internal static IEnumerable<Collider> Queryable(int layerMask, QueryTriggerInteraction query)
        {
            // UseGlobal takes the project's setting, which is Unity's default: queries hit triggers.
            bool hitTriggers = query != QueryTriggerInteraction.Ignore;
            foreach (Collider col in Object.FindObjectsOfType<Collider>())
            {
                if (((1 << col.gameObject.layer) & layerMask) != 0 && (hitTriggers || !col.isTrigger) && col.IsLive)
                {
                    col.UpdateWorld();
                    yield return col;
                }
            }
        }

        static bool Dynamic(Rigidbody body)
        {
            return !ReferenceEquals(body, null) && !body.isKinematic;
        }

        public static void Simulate(float step)
        {
            if (step <= 0f)
            {
                return;
            }
            List<Collider> cols = new List<Collider>();
            foreach (Collider col in Object.FindObjectsOfType<Collider>())
            {
                if (col.IsLive)
                {
                    col.stepBody = col.attachedRigidbody;
                    cols.Add(col);
                }
            }

            // Bodies: mass frame from their own colliders, then integration (dynamic) or following the transform (kinematic).
            List<Collider> own = new List<Collider>();
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (!body.gameObject.activeInHierarchy)
                {
                    continue;
                }
                own.Clear();
                foreach (Collider col in cols)
                {
                    if (ReferenceEquals(col.stepBody, body))
                    {
                        own.Add(col);
                    }
                }
                body.ComputeMassFrame(own);
                if (body.isKinematic)
                {
                    body.Follow(step);
                }
                else
                {
                    body.Integrate(step);
                }
            }
            foreach (Collider col in cols)
            {
                col.UpdateWorld();
            }

            // Narrow phase over the pairs whose bounds overlap.
            List<Contact> contacts = new List<Contact>();
            List<Pair> triggers = new List<Pair>();
            List<Manifold> manifolds = new List<Manifold>();
            for (int i = 0; i < cols.Count; i++)
            {
                Collider a = cols[i];
                for (int j = i + 1; j < cols.Count; j++)
                {
                    Collider b = cols[j];
                    Rigidbody ra = a.stepBody, rb = b.stepBody;
                    if (ReferenceEquals(ra, rb) || !PhysicsShapes.Overlap(a.bmin, a.bmax, b.bmin, b.bmax) || IgnoresLayers(a, b))
                    {
                        continue;
                    }
                    bool trigger = a.isTrigger || b.isTrigger;
                    if ((!trigger && !Dynamic(ra) && !Dynamic(rb)) || !PhysicsShapes.Collide(a, b, contacts))
                    {
                        continue;
                    }
                    if (trigger)
                    {
                        triggers.Add(new Pair(a, b));
                    }
                    else
                    {
                        manifolds.Add(new Manifold(a, b, contacts));
                    }
                }
            }

            Solve(manifolds);
            SendMessages(triggers, manifolds);
        }

        static bool IgnoresLayers(Collider a, Collider b)
        {
            return (ignoredLayers[a.gameObject.layer] & (1 << b.gameObject.layer)) != 0;
        }

        static int[] BuildCollisionMatrix()
        {
            int[] ignored = new int[32];
            IgnoreLayers(ignored, "VehicleNoGroundCollisions", "Ground");
            foreach (string layer in new[] { "Vehicles", "Wheels", "VehicleNoGroundCollisions", "VehicleInvulnerable" })
            {
                IgnoreLayers(ignored, "VehicleInvulnerable", layer);
                IgnoreLayers(ignored, "VehicleParts", layer);
            }
            return ignored;
        }

        static void IgnoreLayers(int[] ignored, string a, string b)
        {
            int la = LayerMask.NameToLayer(a), lb = LayerMask.NameToLayer(b);
            ignored[la] |= 1 << lb;
            ignored[lb] |= 1 << la;
        }

        static float InvMass(Rigidbody body)
        {
            return Dynamic(body) ? 1f / body.mass : 0f;
        }

        static Vector3 PointVelocity(Rigidbody body, Vector3 p)
        {
            if (ReferenceEquals(body, null))
            {
                return new Vector3(0f, 0f, 0f);
            }
            return body.isKinematic ? body.kinVel + Vector3.Cross(body.kinAngVel, p - body.worldCom)
                : body.velocity + Vector3.Cross(body.angularVelocity, p - body.worldCom);
        }

        static void ApplyImpulse(Rigidbody body, Vector3 p, Vector3 impulse)
        {
            if (Dynamic(body))
            {
                body.velocity += impulse / body.mass;
                body.angularVelocity += body.InvInertiaWorld(Vector3.Cross(p - body.worldCom, impulse));
            }
        }

        // Inverse effective mass of a body at p along a unit direction.
        static float InvEffMass(Rigidbody body, Vector3 p, Vector3 dir)
        {
            if (!Dynamic(body))
            {
                return 0f;
            }
            Vector3 r = p - body.worldCom;
            return 1f / body.mass + Vector3.Dot(Vector3.Cross(body.InvInertiaWorld(Vector3.Cross(r, dir)), r), dir);
        }

        // Sequential impulses (no penetration, restitution, Coulomb friction), then a push out of the deepest overlap.
        static void Solve(List<Manifold> manifolds)
        {
            foreach (Manifold m in manifolds)
            {
                for (int k = 0; k < m.contacts.Length; k++)
                {
                    Vector3 p = m.contacts[k].point;
                    float vn = Vector3.Dot(PointVelocity(m.ra, p) - PointVelocity(m.rb, p), m.contacts[k].normal);
                    m.target[k] = vn < -BounceThreshold ? -m.bounce * vn : 0f;
                }
            }
            for (int it = 0; it < Iterations; it++)
            {
                foreach (Manifold m in manifolds)
                {
                    for (int k = 0; k < m.contacts.Length; k++)
                    {
                        Vector3 p = m.contacts[k].point, n = m.contacts[k].normal;
                        float kn = InvEffMass(m.ra, p, n) + InvEffMass(m.rb, p, n);
                        if (kn <= 0f)
                        {
                            continue;
                        }
                        float vn = Vector3.Dot(PointVelocity(m.ra, p) - PointVelocity(m.rb, p), n);
                        float total = System.Math.Max(m.normalImpulse[k] + (m.target[k] - vn) / kn, 0f);
                        Vector3 j = n * (total - m.normalImpulse[k]);
                        m.normalImpulse[k] = total;
                        ApplyImpulse(m.ra, p, j);
                        ApplyImpulse(m.rb, p, -j);

                        Vector3 rel = PointVelocity(m.ra, p) - PointVelocity(m.rb, p);
                        Vector3 vt = rel - n * Vector3.Dot(rel, n);
                        float speed = vt.magnitude;
                        if (speed < 1e-6f)
                        {
                            continue;
                        }
                        Vector3 t = vt / speed;
                        float kt = InvEffMass(m.ra, p, t) + InvEffMass(m.rb, p, t);
                        Vector3 friction = m.frictionImpulse[k] - t * (speed / kt);
                        float limit = m.friction * m.normalImpulse[k];
                        if (friction.magnitude > limit)
                        {
                            friction = friction.normalized * limit;
                        }
                        j = friction - m.frictionImpulse[k];
                        m.frictionImpulse[k] = friction;
                        ApplyImpulse(m.ra, p, j);
                        ApplyImpulse(m.rb, p, -j);
                    }
                }
            }

            Dictionary<Rigidbody, Vector3> pushes = new Dictionary<Rigidbody, Vector3>();
            foreach (Manifold m in manifolds)
            {
                Contact deepest = m.contacts[0];
                foreach (Contact c in m.contacts)
                {
                    if (c.depth > deepest.depth)
                    {
                        deepest = c;
                    }
                }
                float wa = InvMass(m.ra), wb = InvMass(m.rb);
                float correction = deepest.depth - Slop;
                if (correction > 0f && wa + wb > 0f)
                {
                    Push(pushes, m.ra, deepest.normal, correction * wa / (wa + wb));
                    Push(pushes, m.rb, -deepest.normal, correction * wb / (wa + wb));
                }
            }
            foreach (KeyValuePair<Rigidbody, Vector3> push in pushes)
            {
                push.Key.transform.position += push.Value;
            }
        }

        // Adds only what the body's push so far does not already cover along the normal.
        static void Push(Dictionary<Rigidbody, Vector3> pushes, Rigidbody body, Vector3 n, float amount)
        {
            if (!Dynamic(body) || amount <= 0f)
            {
                return;
            }
            Vector3 sofar;
            pushes.TryGetValue(body, out sofar);
            float missing = amount - Vector3.Dot(sofar, n);
            if (missing > 0f)
            {
                pushes[body] = sofar + n * missing;
            }
        }

        // Enter/Stay/Exit against the previous step, to each collider's object and its rigidbody's object.
        static void SendMessages(List<Pair> triggers, List<Manifold> manifolds)
        {
            HashSet<Pair> nowTriggers = new HashSet<Pair>(triggers);
            HashSet<Pair> nowCollisions = new HashSet<Pair>();
            foreach (Manifold m in manifolds)
            {
                nowCollisions.Add(new Pair(m.a, m.b));
            }
            HashSet<Pair> oldTriggers = lastTriggers, oldCollisions = lastCollisions;
            lastTriggers = nowTriggers;
            lastCollisions = nowCollisions;

            foreach (Pair pair in triggers)
            {
                string name = oldTriggers.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter";
                Send(pair.a, name, pair.b);
                Send(pair.b, name, pair.a);
            }
            foreach (Pair pair in oldTriggers)
            {
                if (!nowTriggers.Contains(pair) && Alive(pair))
                {
                    Send(pair.a, "OnTriggerExit", pair.b);
                    Send(pair.b, "OnTriggerExit", pair.a);
                }
            }
            foreach (Manifold m in manifolds)
            {
                string name = oldCollisions.Contains(new Pair(m.a, m.b)) ? "OnCollisionStay" : "OnCollisionEnter";
                Send(m.a, name, MakeCollision(m, true));
                Send(m.b, name, MakeCollision(m, false));
            }
            foreach (Pair pair in oldCollisions)
            {
                if (!nowCollisions.Contains(pair) && Alive(pair))
                {
                    Send(pair.a, "OnCollisionExit", new Collision { m_Collider = pair.b, m_Rigidbody = pair.b.attachedRigidbody, m_Contacts = new ContactPoint[0] });
                    Send(pair.b, "OnCollisionExit", new Collision { m_Collider = pair.a, m_Rigidbody = pair.a.attachedRigidbody, m_Contacts = new ContactPoint[0] });
                }
            }
        }

        // A pair ends with Exit only while both colliders still exist and take part in physics.
        static bool Alive(Pair pair)
        {
            return pair.a != null && pair.b != null && pair.a.IsLive && pair.b.IsLive;
        }

        // The collision as seen by collider a (forA) or b: the other collider, normals towards the receiver.
        static Collision MakeCollision(Manifold m, bool forA)
        {
            ContactPoint[] points = new ContactPoint[m.contacts.Length];
            for (int k = 0; k < points.Length; k++)
            {
                points[k].m_Point = m.contacts[k].point;
                points[k].m_Normal = forA ? m.contacts[k].normal : -m.contacts[k].normal;
                points[k].m_ThisCollider = forA ? m.a : m.b;
                points[k].m_OtherCollider = forA ? m.b : m.a;
            }
            return new Collision
            {
                m_Collider = forA ? m.b : m.a,
                m_Rigidbody = forA ? m.rb : m.ra,
                m_RelativeVelocity = forA ? m.relativeVelocity : -m.relativeVelocity,
                m_Contacts = points
            };
        }

        static void Send(Collider col, string message, object arg)
        {
            if (col == null)
            {
                return;
            }
            GameObject go = col.gameObject;
            go.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            Rigidbody body = col.attachedRigidbody;
            if (body != null && body.gameObject != go)
            {
                body.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            }
        }

        // Unordered collider pair.
        struct Pair : System.IEquatable<Pair>
        {
            public readonly Collider a, b;

            public Pair(Collider a, Collider b)
            {
                this.a = a;
                this.b = b;
            }

            public bool Equals(Pair other)
            {
                return (ReferenceEquals(a, other.a) && ReferenceEquals(b, other.b)) || (ReferenceEquals(a, other.b) && ReferenceEquals(b, other.a));
            }

            public override bool Equals(object obj)
            {
                return obj is Pair && Equals((Pair)obj);
            }

            public override int GetHashCode()
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(a) ^ System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(b);
            }
        }

        // Contacts of one touching pair with the solver's accumulated impulses.
        sealed class Manifold
        {
            public readonly Collider a, b;
            public readonly Rigidbody ra, rb;
            public readonly Contact[] contacts;
            public readonly float[] target, normalImpulse;
            public readonly Vector3[] frictionImpulse;
            public readonly float friction, bounce;
            public readonly Vector3 relativeVelocity;    // b's velocity relative to a's, before the response

            public Manifold(Collider a, Collider b, List<Contact> found)
            {
                this.a = a;
                this.b = b;
                ra = a.stepBody;
                rb = b.stepBody;
                contacts = found.ToArray();
                target = new float[contacts.Length];
                normalImpulse = new float[contacts.Length];
                frictionImpulse = new Vector3[contacts.Length];
                friction = ((a.material != null ? a.material.dynamicFriction : 0.6f) + (b.material != null ? b.material.dynamicFriction : 0.6f)) * 0.5f;
                bounce = ((a.material != null ? a.material.bounciness : 0f) + (b.material != null ? b.material.bounciness : 0f)) * 0.5f;
                relativeVelocity = Velocity(rb) - Velocity(ra);
            }

            static Vector3 Velocity(Rigidbody body)
            {
                return ReferenceEquals(body, null) ? new Vector3(0f, 0f, 0f) : body.isKinematic ? body.kinVel : body.velocity;
            }
        }
    }
}
