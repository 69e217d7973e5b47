// Stand-in for UnityEngine's Rigidbody, integrated by Physics.Simulate (Unity engine is not rebuilt; see README).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        Vector3 m_CenterOfMass;
        bool centerOfMassSet;

        // Pushes gathered until the next step: linear as acceleration and velocity change, angular by force mode.
        Vector3 linAcc, linDv, torque, angImpulse, angAcc, angDv;
        bool hasMovePos;
        Vector3 movePos;

        // Mass frame and motion of the current step (centre of mass in local space, diagonal inverse inertia).
        internal bool frameReady;
        internal Vector3 stepCom;
        internal Vector3 invInertia;
        internal Quaternion stepRot;
        internal Vector3 worldCom;
        internal Vector3 kinVel, kinAngVel;
        bool hasLastPose;
        Vector3 lastPos;
        Quaternion lastRot;

        // Unity's defaults, which the game keeps: no damping of the motion, the spin's damping (per second) and top
        // speed (radians per second).
        const float SpinDamping = 0.05f;
        const float MaxSpin = 7f;

        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public Vector3 centerOfMass
        {
            get
            {
                if (centerOfMassSet)
                {
                    return m_CenterOfMass;
                }
                if (!frameReady)
                {
                    List<Collider> own = new List<Collider>();
                    foreach (Collider col in GetComponentsInChildren<Collider>())
                    {
                        if (col.IsLive && col.attachedRigidbody == this)
                        {
                            own.Add(col);
                        }
                    }
                    ComputeMassFrame(own);
                }
                return stepCom;
            }
            set
            {
                m_CenterOfMass = value;
                centerOfMassSet = true;
                stepCom = value;
            }
        }

        public Vector3 position
        {
            get { return transform.position; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
        }

        // A body whose object is inactive is not in the physics scene: forces on it are lost
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            switch (mode)
            {
                case ForceMode.Force: linAcc += force / mass; break;
                case ForceMode.Acceleration: linAcc += force; break;
                case ForceMode.Impulse: linDv += force / mass; break;
                default: linDv += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            switch (mode)
            {
                case ForceMode.Force: this.torque += torque; break;
                case ForceMode.Acceleration: angAcc += torque; break;
                case ForceMode.Impulse: angImpulse += torque; break;
                default: angDv += torque; break;
            }
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            AddTorque(transform.TransformDirection(torque), mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - WorldCenterOfMass(), force), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return velocity + Vector3.Cross(angularVelocity, worldPoint - WorldCenterOfMass());
        }

        public void MovePosition(Vector3 position)
        {
            movePos = position;
            hasMovePos = true;
        }

        internal Vector3 WorldCenterOfMass()
        {
            Transform t = transform;
            return t.position + t.rotation * centerOfMass;
        }

        // Centre of mass (unless set) and inertia from a box around the body's own colliders, in the body's frame.
        internal void ComputeMassFrame(List<Collider> colliders)
        {
            Transform t = transform;
            Vector3 origin = t.position;
            Quaternion inv = Quaternion.Inverse(t.rotation);
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            foreach (Collider col in colliders)
            {
                col.UpdateWorld();
                int count = col.kind == ShapeKind.Box ? 8 : 2;
                for (int i = 0; i < count; i++)
                {
                    Vector3 p, r = new Vector3(0f, 0f, 0f);
                    if (col.kind == ShapeKind.Box)
                    {
                        p = col.centre + col.axisX * ((i & 1) != 0 ? col.ext.x : -col.ext.x)
                            + col.axisY * ((i & 2) != 0 ? col.ext.y : -col.ext.y) + col.axisZ * ((i & 4) != 0 ? col.ext.z : -col.ext.z);
                    }
                    else if (col.kind == ShapeKind.Rounded)
                    {
                        p = i == 0 ? col.segA : col.segB;
                        r = new Vector3(col.worldRadius, col.worldRadius, col.worldRadius);
                    }
                    else
                    {
                        p = i == 0 ? col.bmin : col.bmax;
                    }
                    Vector3 l = inv * (p - origin);
                    min = Vector3.Min(min, l - r);
                    max = Vector3.Max(max, l + r);
                }
            }
            if (min.x > max.x)
            {
                min = new Vector3(-0.5f, -0.5f, -0.5f);
                max = -min;
            }
            if (!centerOfMassSet)
            {
                stepCom = (min + max) * 0.5f;
            }
            Vector3 s = max - min;
            float k = mass / 12f;
            invInertia = new Vector3(1f / System.Math.Max(k * (s.y * s.y + s.z * s.z), 1e-6f),
                1f / System.Math.Max(k * (s.x * s.x + s.z * s.z), 1e-6f),
                1f / System.Math.Max(k * (s.x * s.x + s.y * s.y), 1e-6f));
            frameReady = true;
        }

        // Inverse world inertia applied to a world vector (rotation of this step).
        internal Vector3 InvInertiaWorld(Vector3 v)
        {
            return stepRot * Vector3.Scale(invInertia, Quaternion.Inverse(stepRot) * v);
        }

        // Dynamic body: forces, gravity, drag, then the pose about the centre of mass (semi-implicit Euler).
        internal void Integrate(float dt)
        {
            Transform t = transform;
            if (hasMovePos)
            {
                t.position = movePos;
            }
            hasMovePos = false;
            Vector3 pos = t.position;
            stepRot = t.rotation;
            Vector3 v = velocity + linDv + (linAcc + (useGravity ? Physics.gravity : new Vector3(0f, 0f, 0f))) * dt;
            Vector3 w = angularVelocity + angDv + InvInertiaWorld(angImpulse) + (angAcc + InvInertiaWorld(torque)) * dt;
            w *= 1f / (1f + SpinDamping * dt);
            if (w.magnitude > MaxSpin)
            {
                w = w.normalized * MaxSpin;
            }
            velocity = v;
            angularVelocity = w;
            linAcc = linDv = torque = angImpulse = angAcc = angDv = new Vector3(0f, 0f, 0f);

            Vector3 com = pos + stepRot * stepCom + v * dt;
            float angle = w.magnitude * dt;
            if (angle > 1e-9f)
            {
                stepRot = Quaternion.ToUnit(Quaternion.AngleAxis(angle * Mathf.Rad2Deg, w.normalized) * stepRot);
            }
            worldCom = com;
            t.SetPositionAndRotation(com - stepRot * stepCom, stepRot);
        }

        // Kinematic body: follows its transform (and MovePosition); its motion gives the contact velocities.
        internal void Follow(float dt)
        {
            Transform t = transform;
            if (hasMovePos)
            {
                t.position = movePos;
            }
            hasMovePos = false;
            linAcc = linDv = torque = angImpulse = angAcc = angDv = new Vector3(0f, 0f, 0f);
            Vector3 pos = t.position;
            stepRot = t.rotation;
            worldCom = pos + stepRot * stepCom;
            kinVel = kinAngVel = new Vector3(0f, 0f, 0f);
            if (hasLastPose)
            {
                kinVel = (pos - lastPos) / dt;
                Quaternion dq = stepRot * Quaternion.Inverse(lastRot);
                if (dq.w < 0f)
                {
                    dq = new Quaternion(-dq.x, -dq.y, -dq.z, -dq.w);
                }
                Vector3 axis = new Vector3(dq.x, dq.y, dq.z);
                float sinHalf = axis.magnitude;
                if (sinHalf > 1e-7f)
                {
                    kinAngVel = axis / sinHalf * (2f * (float)System.Math.Atan2(sinHalf, dq.w) / dt);
                }
            }
            lastPos = pos;
            lastRot = stepRot;
            hasLastPose = true;
        }
    }
}
