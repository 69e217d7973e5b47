/*
 * Models a driving track as a chain of nodes with widths, split into quadrilateral links so a
 * world position can be turned into a track coordinate and back. TrackSection walks TrackNode.next
 * from startNode, setting prev pointers and orienting nodes as it goes. It then builds one
 * TrackLink per node pair and gives each link its share of the total length as StartTrackProp and
 * EndTrackProp. A position maps to (u, v): u runs across from the left edge (0) to the right edge
 * (1), and v is the fraction of the whole track length. Init must run before any lookup (Start
 * does it); UpdateTrackPosition reuses the caller's last link to avoid a full search.
 */
using System.Collections.Generic;
using UnityEngine;
using Shared.DebugInfo;
using Shared.Maths;
using Shared;

/// <summary>
/// One segment of the logic track between two nodes, stored as a quadrilateral in the XZ plane,
/// with node heights kept only for the center line. All geometry is copied from the nodes in the
/// constructor, so moving or rotating a node changes nothing here until TrackSection builds new
/// links.
/// </summary>
public class TrackLink
{
    private TrackNode prev = null;
    private TrackNode next = null;

    /// <summary>
    /// 3D distance between the two node positions; BuildLinks sums these into the track length and
    /// the proportions.
    /// </summary>
    private float length = 0.0f;
    /// <summary>
    /// Fractions of the total track length where this link starts and ends, written by
    /// TrackSection.BuildLinks; links of length 10, 20 and 30 get 0 to 1/6, 1/6 to 0.5 and 0.5 to
    /// 1.
    /// </summary>
    private float startTrackProp = 0.0f;
    private float endTrackProp = 0.0f;

    private Vector3 prevPos = Vector3.zero;
    private Vector3 nextPos = Vector3.zero;

    /// <summary>
    /// Edge endpoints flattened to (x, z): the y of each Vector2 holds world z, not height.
    /// </summary>
    private Vector2 prevLeft = Vector2.zero;
    private Vector2 prevRight = Vector2.zero;

    private Vector2 nextLeft = Vector2.zero;
    private Vector2 nextRight = Vector2.zero;

    /// <summary>
    /// Neighbour links wired by BuildLinks with wrap-around: the first link's PrevLink is the last
    /// link and the last link's NextLink is the first, even on an open track.
    /// </summary>
    private TrackLink prevLink;
    private TrackLink nextLink;

    public TrackNode Prev
    {
        get
        {
            return prev;
        }
    }

    public TrackNode Next
    {
        get
        {
            return next;
        }
    }

    public float Length
    {
        get
        {
            return length;
        }
    }

    public float StartTrackProp
    {
        get
        {
            return startTrackProp;
        }
        set
        {
            startTrackProp = value;
        }
    }

    public float EndTrackProp
    {
        get
        {
            return endTrackProp;
        }
        set
        {
            endTrackProp = value;
        }
    }

    public Vector3 PrevPos
    {
        get
        {
            return prevPos;
        }
    }

    public Vector3 NextPos
    {
        get
        {
            return nextPos;
        }
    }

    public TrackLink PrevLink
    {
        get
        {
            return prevLink;
        }
        internal set
        {
            prevLink = value;
        }
    }

    public TrackLink NextLink
    {
        get
        {
            return nextLink;
        }
        internal set
        {
            nextLink = value;
        }
    }

    /// <summary>
    /// Not normalized; its magnitude equals the 3D Length.
    /// </summary>
    public Vector3 Dir
    {
        get
        {
            return nextPos - prevPos;
        }
    }

    public Vector3 NormalizedDir
    {
        get
        {
            return Vector3.Normalize(Dir);
        }
    }

    /// <summary>
    /// Reads LeftPos and RightPos at this moment, so both nodes should already be oriented by
    /// CalculateTransform, since those positions follow each node's right vector.
    /// </summary>
    public TrackLink(TrackNode prev, TrackNode next)
    {
        this.prev = prev;
        this.next = next;

        prevPos = prev.transform.position;
        nextPos = next.transform.position;

        length = Vector3.Distance(prev.transform.position, next.transform.position);

        prevLeft = new Vector2(prev.LeftPos.x, prev.LeftPos.z);
        prevRight = new Vector2(prev.RightPos.x, prev.RightPos.z);

        nextLeft = new Vector2(next.LeftPos.x, next.LeftPos.z);
        nextRight = new Vector2(next.RightPos.x, next.RightPos.z);
    }

    /// <summary>
    /// Draws the center line lifted 0.5 above the nodes, and the two edges plus the start cross
    /// line lifted 1.0, because the local prevPos and nextPos already carry the first 0.5. The far
    /// cross line is not drawn; the next link's start line covers it when the links share a node.
    /// </summary>
    public void DebugRender()
    {
        Color centerColor = new Color(0.9f, 0.6f, 0.15f);
        Color trackColor = new Color(0.8f, 0.2f, 0.15f);

        Vector3 prevPos = this.PrevPos + new Vector3(0, 0.5f, 0);
        Vector3 nextPos = this.NextPos + new Vector3(0, 0.5f, 0);

        DrawHelper.DrawLine(prevPos, nextPos, centerColor);

        Vector3 prevLeftPos = new Vector3(prevLeft.x, prevPos.y + 0.5f, prevLeft.y);
        Vector3 prevRightPos = new Vector3(prevRight.x, prevPos.y + 0.5f, prevRight.y);

        Vector3 nextLeftPos = new Vector3(nextLeft.x, nextPos.y + 0.5f, nextLeft.y);
        Vector3 nextRightPos = new Vector3(nextRight.x, nextPos.y + 0.5f, nextRight.y);

        DrawHelper.DrawLine(prevLeftPos, nextLeftPos, trackColor);
        DrawHelper.DrawLine(prevRightPos, nextRightPos, trackColor);
        DrawHelper.DrawLine(prevLeftPos, prevRightPos, trackColor); // end line
    }

    /// <summary>
    /// Maps a world point to link-local (u, v) in XZ. t0 and t1 are the point's parameters from
    /// Line2D.GetT along the left and right edges, and q0 and q1 are the edge points at those
    /// parameters. u is the parameter on the cross line q0 to q1, and v blends t0 and t1 by u. On a
    /// rectangular link, a point on the center line halfway along gives t0 = t1 = 0.5, u = 0.5 and
    /// v = 0.5.
    /// </summary>
    public Vector2 GetUV(Vector3 point)
    {
        Vector2 p = new Vector2(point.x, point.z);

        Line2D L0 = new Line2D(this.prevLeft, this.nextLeft);
        Line2D L1 = new Line2D(this.prevRight, this.nextRight);

        float t0 = L0.GetT(p);
        float t1 = L1.GetT(p);

        Vector2 q0 = Vector2.Lerp(this.prevLeft, this.nextLeft, t0);
        Vector2 q1 = Vector2.Lerp(this.prevRight, this.nextRight, t1);

        Line2D Lt = new Line2D(q0, q1);

        float t = Lt.GetT(p);

        // u is clamped only for the blend; the returned u is unclamped, so values below 0 or above
        // 1 mark a point beyond the left or right edge, which callers test. v is not clamped
        // either.
        float clampedT = Mathf.Clamp01(t);
        float trackV = Mathf.Lerp(t0, t1, clampedT);

        return new Vector2(t, trackV);
    }

    /// <summary>
    /// Inverse of GetUV: v picks a row along both edges and u interpolates across between them.
    /// Height comes only from the two center positions, so edge heights play no part; uv (0, 1)
    /// returns nextLeft at the next node's height.
    /// </summary>
    public Vector3 GetPoint(Vector2 uv)
    {
        Vector2 leftRow = Vector2.Lerp(prevLeft, nextLeft, uv.y);
        Vector2 rightRow = Vector2.Lerp(prevRight, nextRight, uv.y);

        Vector2 point = Vector2.Lerp(leftRow, rightRow, uv.x);

        float heightY = Mathf.Lerp(PrevPos.y, NextPos.y, uv.y);

        return new Vector3(point.x, heightY, point.y);
    }

    /// <summary>
    /// Tests whether the point's XZ projection lies inside the link's quadrilateral by casting a
    /// segment from the point toward +z and counting crossings with the four edges; from inside a
    /// convex quad it crosses exactly once, from outside zero or two times. The segment is at least
    /// 10000 long, or twice the link length plus both widths, which exceeds the quad's extent along
    /// z.
    /// </summary>
    public bool PointInLink(Vector3 pos)
    {
        Vector2 p = new Vector2(pos.x, pos.z);

        float extraLength = Mathf.Max(10000.0f, 2.0f * (length + prev.width + next.width));

        Line2D rayL = new Line2D(p, new Vector2(p.x, p.y + extraLength));

        Line2D[] trackSegments = new Line2D[]
        {
            new Line2D(prevLeft, nextLeft),
            new Line2D(nextLeft, nextRight),
            new Line2D(nextRight, prevRight),
            new Line2D(prevRight, prevLeft)
        };

        float proj = 0.0f;
        float projT = 0.0f;
        Vector2 intersect = Vector2.zero;
        int numTimesIntersecting = 0;

        foreach (Line2D l in trackSegments)
        {
            if (Line2D.IntersectVerticalSegments(rayL, l, out proj, out projT, out intersect))
            {
                numTimesIntersecting++;

                // A crossing reported within 0.00001 of either end of an edge means the ray runs
                // through a corner, which two edges would both report; it is accepted as inside at
                // once so that double count cannot fail the test of exactly one.
                if (projT < 0.00001f || projT > 0.99999f)
                {
                    return true;
                }
            }
        }

        return (numTimesIntersecting == 1);
    }

    /// <summary>
    /// XZ distance from the point to the center segment between the two nodes; TrackSection uses it
    /// to pick a link when no link contains the point.
    /// </summary>
    public float DistanceToLinkCenterLine(Vector3 pos)
    {
        Line2D center = new Line2D(new Vector2(PrevPos.x, PrevPos.z), new Vector2(NextPos.x, NextPos.z));

        return center.MinDistanceSegmentToPoint(new Vector2(pos.x, pos.z));
    }
}

/// <summary>
/// Scene node of the logic track with a position, a width and a forward chain through next. prev is
/// filled in by TrackSection so each node can be oriented from both neighbours. Its right vector
/// after CalculateTransform fixes where the left and right edges lie.
/// </summary>
public class TrackNode : DebugRenderObj
{
    public static Color NodeColor = new Color(0.1f, 0.2f, 0.8f);
    public static Color TrackColor = new Color(0.8f, 0.1f, 0.2f);
    public static Color CenterColor = new Color(1.0f, 0.4f, 0.0f);

    /// <summary>
    /// Global switch read by DebugRender; while false, nodes draw nothing at runtime.
    /// </summary>
    public static bool RenderLogicTrack = false;

    /// <summary>
    /// Full track width at this node; LeftPos and RightPos sit half of it to each side.
    /// </summary>
    public float width = 10.0f;

    public TrackNode next;

    /// <summary>
    /// Written by TrackSection.CheckTrackValid, CreateTrackLogicFromRoad and SwapTrackDirection
    /// rather than authored in the scene.
    /// </summary>
    internal TrackNode prev;
    private TrackSection track;

    public const float DeleteNodeGizmoRadius = 10.0f;

    public TrackNode PrevNode
    {
        get
        {
            return prev;
        }
        set
        {
            prev = value;
        }
    }

    /// <summary>
    /// Depends on transform.right, so it reflects the last CalculateTransform; width 10 at the
    /// origin facing +z gives (-5, 0, 0) here and (5, 0, 0) for RightPos.
    /// </summary>
    public Vector3 LeftPos
    {
        get
        {
            return transform.position - (0.5f * width * transform.right);
        }
    }

    public Vector3 RightPos
    {
        get
        {
            return transform.position + (0.5f * width * transform.right);
        }
    }

    void Start()
    {
        track = GetComponentInParent<TrackSection>();
    }

    void OnDrawGizmosSelected()
    {
        DrawNodeWithGizmos();
    }

    /// <summary>
    /// Reorients the node before drawing, so the gizmo edges follow the current neighbours; this
    /// changes the transform each time the editor draws it. The lines to next use next's own width
    /// and right vector, so the band tapers between nodes of different width.
    /// </summary>
    public void DrawNodeWithGizmos()
    {
        Gizmos.color = NodeColor;
        Gizmos.DrawCube(this.transform.position, new Vector3(2.0f, 2.0f, 2.0f));

        CalculateTransform();

        Gizmos.color = TrackColor;

        Gizmos.DrawLine(this.transform.position, this.transform.position + (0.5f * width * transform.right));
        Gizmos.DrawLine(this.transform.position, this.transform.position - (0.5f * width * transform.right));

        if (next != null)
        {
            Gizmos.color = CenterColor;
            Gizmos.DrawLine(this.transform.position, next.transform.position);

            Gizmos.color = TrackColor;
            Gizmos.DrawLine(this.transform.position + (0.5f * width * transform.right), next.transform.position + (0.5f * next.width * next.transform.right));
            Gizmos.DrawLine(this.transform.position - (0.5f * width * transform.right), next.transform.position - (0.5f * next.width * next.transform.right));
        }
    }

    /// <summary>
    /// Runtime counterpart of the gizmo drawing, without the cube and without CalculateTransform,
    /// so it shows whatever orientation the node already has.
    /// </summary>
    public override void DebugRender()
    {
        if (RenderLogicTrack == false)
        {
			return;
        }

            DrawHelper.DrawLine(this.transform.position, this.transform.position + (0.5f * width * transform.right), TrackColor);
            DrawHelper.DrawLine(this.transform.position, this.transform.position - (0.5f * width * transform.right), TrackColor);

            if (next != null)
            {
                DrawHelper.DrawLine(this.transform.position, next.transform.position, CenterColor);

                DrawHelper.DrawLine(this.transform.position + (0.5f * width * transform.right), next.transform.position + (0.5f * next.width * next.transform.right), TrackColor);
                DrawHelper.DrawLine(this.transform.position - (0.5f * width * transform.right), next.transform.position - (0.5f * next.width * next.transform.right), TrackColor);
            }
    }

    /// <summary>
    /// Points the node along the average of the incoming direction (from prev) and the outgoing
    /// direction (to next), each falling back to the current forward when that neighbour is
    /// missing. With prev at (0,0,0), this at (10,0,0) and next at (10,0,10), (1,0,0) and (0,0,1)
    /// average to (0.5,0,0.5), so the node turns 45 degrees and its edges bisect the corner.
    /// </summary>
    public void CalculateTransform()
    {
        track = GetComponentInParent<TrackSection>();

        Vector3 prevDir = transform.forward;
        if (prev != null)
        {
            prevDir = transform.position - prev.transform.position;
            prevDir.Normalize();
        }

        Vector3 nextDir = transform.forward;
        if (next != null)
        {
            nextDir = next.transform.position - transform.position;
            nextDir.Normalize();
        }

        Vector3 dir = 0.5f * (prevDir + nextDir);
        // When the two directions cancel (next doubles back over prev), the average is near zero
        // and cannot be normalized, so the current forward is kept.
        if (dir.sqrMagnitude > 0.00001f)
        {
            dir.Normalize();
        }
        else
        {
            dir = transform.forward;
        }

        // LookAt keeps world up, so the right vector stays horizontal and LeftPos and RightPos
        // stay at the node's height.
        transform.LookAt(transform.position + dir);
    }

    public void ShowNodeHandlers(Event currEvent)
    {
    }

    private Vector3 GetRayPositionAtPlaneHeight(Ray ray)
    {
        if (Mathf.Abs(ray.direction.y) < Mathf.Epsilon)
        {
            return ray.origin;
        }
        else
        {
            float datumY = this.transform.position.y;
            Vector3 direction = ray.direction;
            Vector3 origin = ray.origin;
            float t = (datumY - origin.y) / direction.y;
            return origin + (t * direction);
        }
    }
}
/// <summary>
/// Owns one logic track. It collects the node chain from startNode to endNode into nodes, builds
/// links with length proportions, and answers position queries against them. The track is closed
/// when endNode equals startNode; an extra link then joins the last node back to the first.
/// </summary>
public class TrackSection : DebugRenderObj
{
    public static bool DebugRenderTrack = false;

    /// <summary>
    /// Initial capacity of warningPoints, and the limit TestLogicTrack checks before each road
    /// node.
    /// </summary>
    public const int MaxWarningPoints = 4096;
    /// <summary>
    /// Added to each AI node's width when CreateTrackLogicFromRoad makes a track node, so an AI
    /// width of 12 gives a track node width of 16.
    /// </summary>
    public const float ExtraWidthNodes = 4.0f;
    public const float MaxNodeWidthFactorToMakeRoom = 4.0f;
    public const float WarningPointRadius = 10.0f;
    /// <summary>
    /// TestLogicTrack samples each link at v = 0, 0.25, 0.5 and 0.75; v = 1 is not sampled.
    /// </summary>
    public const int NumPointsToTestPerLink = 4;

    /// <summary>
    /// endNode may be left null, and CheckTrackValid then sets it to the last node reached; setting
    /// it equal to startNode makes the track closed.
    /// </summary>
    public TrackNode startNode = null;
    public TrackNode endNode = null;

    public AITrackSection aiTrackSection = null;

    public bool showTrackWhenNotSelected = false;

    /// <summary>
    /// valid becomes true when a startNode existed at the last Init, and it gates DebugRender;
    /// initialized makes Init run once unless forced.
    /// </summary>
    private bool initialized = false;
    private bool valid = false;
    private int numNodes = 0;
    private TrackNode[] nodes = null;
    private TrackLink[] links = null;
    private float trackLength = 0.0f;

    /// <summary>
    /// Which point of a node FindClosestNodeOrSide chose; Count means no node was found.
    /// </summary>
    public enum TrackNodeHandlePos
    {
        Center,
        Left,
        Right,
        Count
    }

    /// <summary>
    /// Points that TestLogicTrack could not map inside the logic track, drawn as spheres while the
    /// section is selected.
    /// </summary>
    private List<Vector3> warningPoints = new List<Vector3>(MaxWarningPoints);

    public bool Initialized
    {
        get
        {
            return initialized;
        }
    }

    public bool Valid
    {
        get
        {
            return valid;
        }
    }

    public float TrackLength
    {
        get
        {
            return trackLength;
        }
    }

    public int NumNodes
    {
        get
        {
            return numNodes;
        }
    }

    public TrackNode[] Nodes
    {
        get
        {
            return nodes;
        }
    }

    public TrackLink[] Links
    {
        get
        {
            return links;
        }
    }

    void Start()
    {
        Init();
    }

    /// <summary>
    /// Draws the whole track every frame only when showTrackWhenNotSelected is set, using nodes
    /// from the last Init, so nodes added since then are not shown.
    /// </summary>
    void OnDrawGizmos()
    {
        if (showTrackWhenNotSelected == false)
        {
            return;
        }

        if (startNode != null)
        {
            Gizmos.color = Color.white;
            Gizmos.DrawWireCube(startNode.transform.position, new Vector3(5.0f, 5.0f, 5.0f));
        }

        if (nodes != null)
        {
            for (int i = 0; i < nodes.Length; ++i)
            {
                nodes[i].DrawNodeWithGizmos();
            }
        }
    }

    /// <summary>
    /// Warning points always draw when selected; the start cube is drawn here only when
    /// OnDrawGizmos has not already drawn it.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1.0f, 0.6f, 0.0f);
        for (int i = 0; i < warningPoints.Count; ++i)
        {
            Gizmos.DrawSphere(warningPoints[i], WarningPointRadius);
        }

        if (showTrackWhenNotSelected == true)
        {
            return;
        }

        if (startNode != null)
        {
            Gizmos.color = Color.white;
            Gizmos.DrawWireCube(startNode.transform.position, new Vector3(5.0f, 5.0f, 5.0f));
        }
    }

    /// <summary>
    /// Draws every link only when the track is valid and the static DebugRenderTrack switch is on.
    /// </summary>
    public override void DebugRender()
    {
        if ((valid == false) || (DebugRenderTrack == false))
        {
            return;
        }

        TrackLink[] links = this.Links;
        if (links != null)
        {
            foreach (TrackLink link in links)
            {
                link.DebugRender();
            }
        }
    }

    /// <summary>
    /// Reverses the chain by swapping prev and next on every node and reorienting the nodes. nodes,
    /// startNode, endNode, the links and their proportions keep their old order; this method does
    /// not rebuild them.
    /// </summary>
    public void SwapTrackDirection()
    {
        if (initialized == false)
        {
            Init();
        }

        foreach (TrackNode node in nodes)
        {
            TrackNode tmp = node.prev;
            node.prev = node.next;
            node.next = tmp;
        }

        // Orientation runs in a second pass, after all pointers are swapped, so each node sees its
        // final neighbours.
        foreach (TrackNode node in nodes)
        {
            node.CalculateTransform();
        }
    }

    public void Init()
    {
        Init(false);
    }

    /// <summary>
    /// Does nothing after the first run unless forceInit is set; with it, the chain is walked again
    /// from startNode. Validation runs first because BuildLinks reads the nodes, numNodes and
    /// endNode it sets.
    /// </summary>
    public void Init(bool forceInit)
    {
        if (initialized && (forceInit == false))
        {
            return;
        }

        valid = CheckTrackValid();

        BuildLinks();

        initialized = true;
    }

    /// <summary>
    /// Walks next from startNode, collecting nodes until it hits null or endNode. For each node
    /// inside the loop it sets the successor's prev and reorients both nodes, so the collected part
    /// becomes doubly linked. Returns false only when startNode is null; a loop found in the chain
    /// stops the walk with a warning but still counts as valid.
    /// </summary>
    private bool CheckTrackValid()
    {
        if (startNode == null)
        {
            nodes = null;
            numNodes = 0;
            Logger.LogWarning(LogChannels.GameLogic, "Logic track not valid because either the startNode or the endNode are null");
            return false;
        }

        TrackNode currentNode = startNode;

        numNodes = 1; // we know we have at least the start node at this point
        List<TrackNode> nodesTmp = new List<TrackNode>();
        nodesTmp.Add(currentNode);
        currentNode = currentNode.next;
        while (currentNode != null && (currentNode != endNode))
        {
            nodesTmp.Add(currentNode);

            if (currentNode.next != null)
            {
                currentNode.next.prev = currentNode;
                currentNode.next.CalculateTransform();
            }

            currentNode.CalculateTransform();
            currentNode = currentNode.next;

            // Stops when the walk reaches a node already collected other than startNode, so a
            // chain that loops into its middle cannot run forever; a return to startNode is left
            // to the loop condition when startNode is also endNode.
            if (nodesTmp.IndexOf(currentNode) >= 0 && currentNode != startNode)
            {
                Logger.LogWarning(LogChannels.GameLogic, "Error validating logic track: found a loop inside!");
                break;
            }
        }
        // The loop stops at endNode without adding it, so it is appended here, unless it is
        // startNode (a closed track), which already sits first.
        if (endNode != startNode && endNode != null)
        {
            nodesTmp.Add(endNode);
        }

        numNodes = nodesTmp.Count;
        nodes = nodesTmp.ToArray();

        // With no endNode, the last collected node becomes the end, so the track is open from then
        // on.
        if (endNode == null)
        {
            endNode = nodes[nodes.Length - 1];
        }

        return true;
    }

    /// <summary>
    /// Builds one link per consecutive node pair, plus one from the last node back to startNode
    /// when the track is closed; 4 nodes give 3 links open or 4 closed. It then assigns cumulative
    /// proportions and wraps PrevLink and NextLink. With fewer than two nodes it builds nothing.
    /// </summary>
    private void BuildLinks()
    {
        if (numNodes < 2)
        {
            return;
        }

        int numLinks = (endNode == startNode) ? numNodes : numNodes - 1;

        links = new TrackLink[numLinks];
        trackLength = 0.0f;
        for (int i = 0; i < numLinks; ++i)
        {
            TrackNode prev = nodes[i];
            // Uses prev.next rather than nodes[i + 1], which for the closing link of a closed
            // track is startNode.
            links[i] = new TrackLink(prev, prev.next);
            trackLength += links[i].Length;
        }

        float length = 0.0f;
        for (int i = 0; i < links.Length; ++i)
        {
            float currLength = length + links[i].Length;

            float start = length / trackLength;
            float end = currLength / trackLength;

            links[i].StartTrackProp = start;
            links[i].EndTrackProp = end;

            int nextIndex = (i + 1) % links.Length;
            TrackLink nextLink = links[nextIndex];
            TrackLink prevLink;
            if (i > 0)
            {
                prevLink = links[i - 1];
            }
            else
            {
                prevLink = links[links.Length - 1];
            }

            links[i].PrevLink = prevLink;
            links[i].NextLink = nextLink;

            length = currLength;
        }

        Logger.LogVerbose(LogChannels.GameLogic, "Track built! " + links.Length + " links created");
    }

    public Vector2 FindTrackPositionAllTrack(Vector3 pos)
    {
        TrackLink unusedLink = null;
        Vector2 unusedLinkUV;
        return FindTrackPositionAllTrack(pos, ref unusedLink, out unusedLinkUV);
    }

    /// <summary>
    /// Full search. The ref link brings in a hint and goes out as the chosen link, or null. Among
    /// all links containing pos, it picks the one whose proportion midpoint is closest to the
    /// hint's; this settles places where links overlap. With no hint the target is 0, which favours
    /// the start of the track. If no link contains pos, the link with the nearest center line is
    /// used.
    /// </summary>
    public Vector2 FindTrackPositionAllTrack(Vector3 pos, ref TrackLink link, out Vector2 linkUV)
    {
        Vector2 ret;
        float currProp = (link != null) ? 0.5f * (link.StartTrackProp + link.EndTrackProp) : 0.0f;
        // Reset here so that a missing links array or an empty result reaches the caller as null.
        link = null;
        if (links != null)
        {
            List<TrackLink> intersectedLinks = new List<TrackLink>();
            foreach (TrackLink l in links)
            {
                if (l.PointInLink(pos) == true)
                {
                    intersectedLinks.Add(l);
                }
            }

            if (intersectedLinks.Count > 0)
            {
                link = intersectedLinks[0];

                float minDeltaProp = Mathf.Abs(0.5f * (link.StartTrackProp + link.EndTrackProp) - currProp);

                for (int i = 1; i < intersectedLinks.Count; ++i)
                {
                    TrackLink currLink = intersectedLinks[i];
                    float currDelta = Mathf.Abs(0.5f * (currLink.StartTrackProp + currLink.EndTrackProp) - currProp);
                    if (currDelta < minDeltaProp)
                    {
                        link = currLink;
                        minDeltaProp = currDelta;
                    }
                }
            }

            if (link == null)
            {
                float minDistance = float.MaxValue;
                foreach (TrackLink l in links)
                {
                    float currDist = l.DistanceToLinkCenterLine(pos);
                    if (currDist < minDistance)
                    {
                        minDistance = currDist;
                        link = l;
                    }
                }
            }

            if (link != null)
            {
                linkUV = link.GetUV(pos);

                // The track v is kept inside the link's proportion range: a link from 1/6 to 0.5
                // with local v 0.5 gives 1/6 + 0.5 × 1/3 = 1/3, and a local v of 1.2 is clamped to
                // 1 and gives 0.5. u stays unclamped.
                float clampedY = Mathf.Clamp01(linkUV.y);
                float localTrackY = Mathf.Lerp(link.StartTrackProp, link.EndTrackProp, clampedY);
                ret = new Vector2(linkUV.x, localTrackY);
            }
            else
            {
                linkUV = new Vector2(0.0f, 0.0f);
                ret = new Vector2(0.0f, 0.0f);
            }
        }
        else
        {
            linkUV = new Vector2(0.0f, 0.0f);
            ret = new Vector2(0.0f, 0.0f);
        }

        return ret;
    }

    /// <summary>
    /// Overload that falls back to the full search whenever the nearby links miss.
    /// </summary>
    public Vector2 UpdateTrackPosition(Vector3 pos, ref TrackLink link, ref Vector2 linkUV, int numIterations)
    {
        return UpdateTrackPosition(pos, ref link, ref linkUV, numIterations, true);
    }

    /// <summary>
    /// Incremental lookup for something moving along the track. First it tries the caller's current
    /// link with a margin (v from -0.05 to 1.05, u from -0.1 to 1.1), so a point just past a seam
    /// still counts as on that link. Next it steps up to numIterations links forward or back. Last
    /// it runs a full search or, when checkAllTrack is false, uses the old link's own UV. The first
    /// and last paths do not clamp, so the track v can fall slightly outside the link's range.
    /// </summary>
    public Vector2 UpdateTrackPosition(Vector3 pos, ref TrackLink link, ref Vector2 linkUV, int numIterations, bool checkAllTrack)
    {
        if (link != null)
        {
            linkUV = link.GetUV(pos);

            if (linkUV.y >= -0.05f && linkUV.y <= 1.05f && linkUV.x >= -0.1f && linkUV.x <= 1.1f)
            {
                float yUV = Mathf.Lerp(link.StartTrackProp, link.EndTrackProp, linkUV.y);
                return new Vector2(linkUV.x, yUV);
            }

            TrackLink currLink = link;
            for (int i = 0; i < numIterations; ++i)
            {
                // The direction comes from the UV on the original link, and linkUV changes only on
                // a hit, so every iteration steps the same way; v = 1.3 walks NextLink, then its
                // NextLink, and so on, wrapping from the last link to the first.
                if (linkUV.y > 0.5f)
                {
                    currLink = currLink.NextLink;
                }
                else
                {
                    currLink = currLink.PrevLink;
                }

                if (currLink.PointInLink(pos) == true)
                {
                    linkUV = currLink.GetUV(pos);

                    link = currLink;

                    float yUV = Mathf.Lerp(link.StartTrackProp, link.EndTrackProp, linkUV.y);
                    return new Vector2(linkUV.x, yUV);
                }
            }
        }

        // link still holds the caller's original link here, and the full search uses it as its
        // hint.
        if ((checkAllTrack == true) || (link == null))
        {
            return FindTrackPositionAllTrack(pos, ref link, out linkUV);
        }
        else
        {
            linkUV = link.GetUV(pos);

            float yUV = Mathf.Lerp(link.StartTrackProp, link.EndTrackProp, linkUV.y);
            return new Vector2(linkUV.x, yUV);
        }
    }

    /// <summary>
    /// Turns a track-wide v into a link and local v by taking the last link whose StartTrackProp is
    /// not above v, which relies on the increasing order BuildLinks creates. With links of 10, 20
    /// and 30, v = 0.25 picks the second link (the third starts at 0.5) and gives (0.25 − 1/6) /
    /// (1/3) = 0.25. Values below 0 stay on the first link and values above 1 on the last, giving a
    /// local v outside 0 to 1. links must be built and non-empty.
    /// </summary>
    public void GetLinkAndLocalUV(Vector2 trackUV, out TrackLink link, out Vector2 localUV)
    {
        float projT = trackUV.y;

        link = links[0];

        for (int i = 1; i < links.Length; ++i)
        {
            if (links[i].StartTrackProp > projT)
            {
                break;
            }

            link = links[i];
        }

        float linkT = (projT - link.StartTrackProp) / (link.EndTrackProp - link.StartTrackProp);

        localUV = new Vector2(trackUV.x, linkT);
    }

    /// <summary>
    /// Track (u, v) to world position; the inverse of FindTrackPositionAllTrack apart from the
    /// clamping of v.
    /// </summary>
    public Vector3 GetPoint(Vector2 uv)
    {
        TrackLink link;
        Vector2 localUV;
        GetLinkAndLocalUV(uv, out link, out localUV);
        return link.GetPoint(localUV);
    }

    /// <summary>
    /// Compares by reference; returns -1 when the link is not in this section.
    /// </summary>
    public int GetLinkIndex(TrackLink link)
    {
        for (int i = 0; i < links.Length; ++i)
        {
            if (links[i] == link)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Runs Init if needed, then finds the nearest node by squared distance and takes the square
    /// root only at the end. startNode's distance includes the height difference, while the other
    /// nodes are compared in XZ only. On an empty track nearestNode stays null and minDist stays
    /// float.MaxValue.
    /// </summary>
    public void FindClosestNode(Vector3 pos, out TrackNode nearestNode, out float minDist)
    {
        nearestNode = null;
        minDist = float.MaxValue;

        if (initialized == false)
        {
            this.Init();
        }

        if ((nodes == null) || (nodes.Length == 0))
        {
            return;
        }

        nearestNode = startNode;
        minDist = (pos - nearestNode.transform.position).sqrMagnitude;

        for (int i = 1; i < nodes.Length; ++i)
        {
            TrackNode currNode = nodes[i];
            Vector3 toPos = pos - currNode.transform.position;
            toPos.y = 0.0f;
            float dist = toPos.sqrMagnitude;
            if (dist < minDist)
            {
                nearestNode = currNode;
                minDist = dist;
            }
        }

        minDist = Mathf.Sqrt(minDist);
    }

    /// <summary>
    /// For each node, picks whichever of center, left edge or right edge is nearest in XZ, with
    /// ties going to center and then left. That handle is kept if it beats the best so far.
    /// Position 1 unit from a center and 4 from its left edge reports Center at distance 1.
    /// </summary>
    public void FindClosestNodeOrSide(Vector3 pos, out TrackNode nearestNode, out float minDist, out TrackNodeHandlePos handlePos)
    {
        nearestNode = null;
        minDist = float.MaxValue;
        handlePos = TrackNodeHandlePos.Count;

        if (initialized == false)
        {
            this.Init();
        }

        if ((nodes == null) || (nodes.Length == 0))
        {
            return;
        }

        for (int i = 0; i < nodes.Length; ++i)
        {
            TrackNode currNode = nodes[i];
            Vector3 toPos = pos - currNode.transform.position;
            toPos.y = 0.0f;
            float distCenter = toPos.sqrMagnitude;

            toPos = pos - currNode.LeftPos;
            toPos.y = 0.0f;
            float distLeft = toPos.sqrMagnitude;

            toPos = pos - currNode.RightPos;
            toPos.y = 0.0f;
            float distRight = toPos.sqrMagnitude;

            if ((distCenter <= distLeft) && (distCenter <= distRight))
            {
                if (distCenter < minDist)
                {
                    nearestNode = currNode;
                    minDist = distCenter;
                    handlePos = TrackNodeHandlePos.Center;
                }
            }
            else if ((distLeft <= distCenter) && (distLeft <= distRight))
            {
                if (distLeft < minDist)
                {
                    nearestNode = currNode;
                    minDist = distLeft;
                    handlePos = TrackNodeHandlePos.Left;
                }
            }
            else
            {
                if (distRight < minDist)
                {
                    nearestNode = currNode;
                    minDist = distRight;
                    handlePos = TrackNodeHandlePos.Right;
                }
            }
        }

        minDist = Mathf.Sqrt(minDist);
    }

    /// <summary>
    /// Rebuilds the track from the scene. It destroys all children of this object, then follows the
    /// AI track from its startNode along the widest next branch, creating one TrackNode per AI
    /// node. The chain is closed back to the first node, linked both ways, oriented, initialized
    /// and tested. A Road and an AITrackSection must be in the scene.
    /// </summary>
    public void CreateTrackLogicFromRoad()
    {
        // destroy nodes
        Utils.DestroyAllChildren(this.gameObject.transform);

        this.nodes = null;
        this.links = null;
        this.startNode = null;
        this.endNode = null;

        // find road
        GameObject roadGameObj = GameObject.Find("Road");
        Road road = (roadGameObj != null) ? roadGameObj.GetComponent<Road>() : null;
        if (road == null)
        {
            road = FindObjectOfType<Road>();
        }

        // find AI track
        aiTrackSection = FindObjectOfType<AITrackSection>();

        road.Init(true);
        aiTrackSection.Init(true);

        List<AITrackNode> aiNodes = new List<AITrackNode>(aiTrackSection.Nodes);
        AITrackNode currNode = aiTrackSection.startNode;
        List<TrackNode> trackNodes = new List<TrackNode>();
        TrackNode prevNode = null;
        int count = 0;
        // Removing each visited AI node makes Contains fail on a revisit, which ends the walk when
        // the AI track loops back and keeps each AI node to at most one track node.
        while (aiNodes.Contains(currNode))
        {
            TrackNode trackNode = CreateTrackNode(currNode, prevNode, count);

            trackNodes.Add(trackNode);
            ++count;
            aiNodes.Remove(currNode);
            currNode = GetNextAINode(currNode);

            prevNode = trackNode;
        }
        // The last node points back to the first and endNode equals startNode, so the result is
        // always a closed track.
        prevNode.next = trackNodes[0];

        startNode = trackNodes[0];
        endNode = startNode;

        // Sets local height to zero for every node after the first and sets each successor's prev;
        // because the last node's next is the first, trackNodes[0].prev is set here too. The first
        // node keeps its height.
        for (int i = 1; i < trackNodes.Count; ++i)
        {
            TrackNode node = trackNodes[i];
            Vector3 roadNodeLocalPos = node.transform.localPosition;
            roadNodeLocalPos.y = 0.0f;

            node.transform.localPosition = roadNodeLocalPos;
            node.next.prev = node;
        }

        // Orientation runs only after every prev and next is set, so each node sees both
        // neighbours.
        for (int i = 0; i < trackNodes.Count; ++i)
        {
            trackNodes[i].CalculateTransform();
        }

        nodes = trackNodes.ToArray();

        // Init(true) walks the chain again from startNode and replaces nodes, links and
        // proportions.
        Init(true);

        // check the new track before returning
        TestLogicTrack();
    }

    /// <summary>
    /// Creates a child GameObject named with a three-digit index (7 gives "Node007"), copies the AI
    /// node's pose, widens it by ExtraWidthNodes and appends it after prev.
    /// </summary>
    private TrackNode CreateTrackNode(AITrackNode aiNode, TrackNode prev, int index)
    {
        GameObject trackNodeGO = new GameObject(string.Format("Node{0:000}", index));
        Transform trackNodeTransform = trackNodeGO.transform;
        trackNodeTransform.parent = this.gameObject.transform;
        trackNodeTransform.position = aiNode.transform.position;
        trackNodeTransform.rotation = aiNode.transform.rotation;

        TrackNode trackNode = trackNodeGO.AddComponent<TrackNode>();
        trackNode.width = aiNode.width + ExtraWidthNodes;

        if (prev != null)
        {
            prev.next = trackNode;
        }

        return trackNode;
    }

	private RoadNode FindRoadNodeNearestToPosition(Road road, AITrackNode aiNode)
	{
        RoadNode ret = road.FindNodeForAITrackNode(aiNode);

        if (ret == null)
        {
            Vector3 aiNodePos = aiNode.transform.position;
            ret = road.Nodes[0];
            float minDist = (ret.transform.position - aiNodePos).sqrMagnitude;
            for (int i = 1; i < road.Nodes.Length; ++i)
            {
                RoadNode node = road.Nodes[i];
                float d = (node.transform.position - aiNodePos).sqrMagnitude;
                if (d < minDist)
                {
                    ret = node;
                    minDist = d;
                }
            }
        }

        return ret;
	}

    private TrackNode CreateTrackNode(RoadNode roadNode, TrackNode prev, int index)
    {
        GameObject trackNodeGO = new GameObject(string.Format("Node{0:00}", index));
        Transform trackNodeTransform = trackNodeGO.transform;
        trackNodeTransform.parent = this.gameObject.transform;
        trackNodeTransform.position = roadNode.transform.position;
        trackNodeTransform.rotation = roadNode.transform.rotation;

        TrackNode trackNode = trackNodeGO.AddComponent<TrackNode>();
        trackNode.width = roadNode.width + ExtraWidthNodes;

        if (prev != null)
        {
            prev.next = trackNode;
        }

        return trackNode;
    }

    private RoadNode GetNextRoadNode(RoadNode node)
    {
        RoadNode ret = node.NextRoads[0].next;
        float maxWidth = ret.width;

        for (int i = 1; i < node.NextRoads.Count; ++i)
        {
            RoadNode currRet = node.NextRoads[i].next;
            float currMaxWidth = currRet.width;

            if (currMaxWidth > maxWidth)
            {
                ret = currRet;
                maxWidth = currMaxWidth;
            }
        }

        return ret;
    }

    /// <summary>
    /// Follows the widest outgoing AI branch, keeping the earlier one on ties; next must hold at
    /// least one entry.
    /// </summary>
    private AITrackNode GetNextAINode(AITrackNode node)
    {
        AITrackNode ret = node.next[0];
        float maxWidth = ret.width;

        for (int i = 1; i < node.next.Length; ++i)
        {
            AITrackNode currRet = node.next[i];
            float currMaxWidth = currRet.width;

            if (currMaxWidth > maxWidth)
            {
                ret = currRet;
                maxWidth = currMaxWidth;
            }
        }

        return ret;
    }

    /// <summary>
    /// Checks that the logic track covers the road and the AI track. Road links and AI links are
    /// sampled at NumPointsToTestPerLink rows, each at the left edge, center and right edge. A
    /// warning point is recorded wherever no link is found or the point maps outside the edges (u
    /// outside 0 to 1). Road, AI track and this section are re-initialized first.
    /// </summary>
    public void TestLogicTrack()
    {
        // Passed by ref through every search, so each search is hinted by the previous sample's
        // link, which keeps overlapping sections resolved along the route.
        TrackLink link = null;
        warningPoints.Clear();
        Vector2 linkUV;
        // find road
        GameObject roadGameObj = GameObject.Find("Road");
        Road road = (roadGameObj != null) ? roadGameObj.GetComponent<Road>() : null;
        if (road == null)
        {
            road = FindObjectOfType<Road>();
        }

        // find AI track
        aiTrackSection = FindObjectOfType<AITrackSection>();

        road.Init(true);
        aiTrackSection.Init(true);

        this.Init(true);

        RoadNode[] roadNodes = road.Nodes;
        const int numSteps = NumPointsToTestPerLink;
        const double stepWidth = 1.0 / numSteps;
        for (int i = 0; i < roadNodes.Length && warningPoints.Count < MaxWarningPoints; ++i)
        {
            foreach (RoadLink l in roadNodes[i].NextRoads)
            {
                l.Init();
                for (int j = 0; j < numSteps; ++j)
                {
                    double currV = stepWidth * j;
                    Vector3 left = l.GetPoint(new Vector2(0.0f, (float)currV));
                    Vector3 center = l.GetPoint(new Vector2(0.5f, (float)currV));
                    Vector3 right = l.GetPoint(new Vector2(1.0f, (float)currV));

                    FindTrackPositionAllTrack(left, ref link, out linkUV);
                    if (linkUV.x < 0.0f || linkUV.x > 1.0f || link == null)
                    {
                        warningPoints.Add(left);
                    }

                    FindTrackPositionAllTrack(right, ref link, out linkUV);
                    if (linkUV.x < 0.0f || linkUV.x > 1.0f || link == null)
                    {
                        warningPoints.Add(right);
                    }

                    FindTrackPositionAllTrack(center, ref link, out linkUV);
                    if (linkUV.x < 0.0f || linkUV.x > 1.0f || link == null)
                    {
                        warningPoints.Add(center);
                    }
                }
            }
        }

        foreach (AITrackLink l in aiTrackSection.Links)
        {
            // AI links are sampled by interpolating linearly between the two nodes' left, center
            // and right positions in 3D.
            Vector3 leftPos0 = l.Prev.LeftPos;
            Vector3 centerPos0 = l.PrevPos;
            Vector3 rightPos0 = l.Prev.RightPos;

            Vector3 leftPos1 = l.Next.LeftPos;
            Vector3 centerPos1 = l.NextPos;
            Vector3 rightPos1 = l.Next.RightPos;

            for (int j = 0; j < numSteps; ++j)
            {
                float currV = (float)(stepWidth * j);
                Vector3 left = Vector3.Lerp(leftPos0, leftPos1, currV);
                Vector3 center = Vector3.Lerp(centerPos0, centerPos1, currV);
                Vector3 right = Vector3.Lerp(rightPos0, rightPos1, currV);

                FindTrackPositionAllTrack(left, ref link, out linkUV);
                if (linkUV.x < 0.0f || linkUV.x > 1.0f || link == null)
                {
                    warningPoints.Add(left);
                }

                FindTrackPositionAllTrack(right, ref link, out linkUV);
                if (linkUV.x < 0.0f || linkUV.x > 1.0f || link == null)
                {
                    warningPoints.Add(right);
                }

                FindTrackPositionAllTrack(center, ref link, out linkUV);
                if (linkUV.x < 0.0f || linkUV.x > 1.0f || link == null)
                {
                    warningPoints.Add(center);
                }
            }
        }

        Logger.LogFormat("Testing the Logic Track finished. Number of warning points found = {0}", warningPoints.Count);
    }
}
