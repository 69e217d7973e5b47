using System;
using System.Collections.Generic;
using UnityEngine;

namespace Shared.DebugInfo
{
    // Debug drawing of the frame. Each frame the tracked helper raises DebugRenderEvent; its listeners queue lines and
    // text lines through the static Draw functions. The queues hold what the current frame drew (a camera of the
    // game would render them on top of its image).
    public class DrawHelper : MonoBehaviour
    {
        public struct DebugLine
        {
            public Vector3 from;
            public Vector3 to;
            public Color color;
        }

        // Segments of DrawCircle
        const int CircleSegments = 24;

        static readonly List<DebugLine> lines = new List<DebugLine>();
        static readonly List<string> textLines = new List<string>();
        static int queuesFrame = -1;

        public static IReadOnlyList<DebugLine> Lines { get { return lines; } }

        public event Action DebugRenderEvent;

        void Awake()
        {
            ObjectTracker.RegisterObject(this);
        }

        void OnDestroy()
        {
            ObjectTracker.UnregisterObject(this);
        }

        void LateUpdate()
        {
            // Only the helper the tracker knows (one camera's) renders
            if (ObjectTracker.GetObject<DrawHelper>() != this)
            {
                return;
            }

            StartFrameQueues();
            if (DebugRenderEvent != null)
            {
                DebugRenderEvent();
            }
        }

        public static void DrawLine(Vector3 a, Vector3 b, Color c)
        {
            StartFrameQueues();
            DebugLine line;
            line.from = a;
            line.to = b;
            line.color = c;
            lines.Add(line);
        }

        // Line with a head of two strokes a fifth of its length
        public static void DrawArrow(Vector3 a, Vector3 b, Color c)
        {
            DrawLine(a, b, c);

            Vector3 dir = b - a;
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            if (side.sqrMagnitude < 1e-6f * dir.sqrMagnitude)
            {
                side = Vector3.Cross(dir, Vector3.right);
            }
            side = side.normalized * (0.1f * dir.magnitude);

            Vector3 back = -0.2f * dir;
            DrawLine(b, b + back + side, c);
            DrawLine(b, b + back - side, c);
        }

        public static void DrawCircle(Vector3 center, Vector3 normal, float radius, Color c)
        {
            Vector3 axisA = Vector3.Cross(normal, Vector3.up);
            if (axisA.sqrMagnitude < 1e-6f)
            {
                axisA = Vector3.Cross(normal, Vector3.right);
            }
            axisA.Normalize();
            Vector3 axisB = Vector3.Cross(normal.normalized, axisA);

            Vector3 prev = center + radius * axisA;
            for (int i = 1; i <= CircleSegments; i++)
            {
                float angle = 2.0f * Mathf.PI * i / CircleSegments;
                Vector3 p = center + radius * (Mathf.Cos(angle) * axisA + Mathf.Sin(angle) * axisB);
                DrawLine(prev, p, c);
                prev = p;
            }
        }

        public static void DrawQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
        {
            DrawLine(a, b, color);
            DrawLine(b, c, color);
            DrawLine(c, d, color);
            DrawLine(d, a, color);
        }

        public static void DrawTextLine(string text)
        {
            StartFrameQueues();
            textLines.Add(text);
        }

        // Empties the queues when a new frame starts drawing
        static void StartFrameQueues()
        {
            if (queuesFrame != Time.frameCount)
            {
                queuesFrame = Time.frameCount;
                lines.Clear();
                textLines.Clear();
            }
        }
    }
}
