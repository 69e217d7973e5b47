/*
 * A control point of the road layout. Its width, rotation and per-edge tangent offsets give the
 * world-space edge points and Bezier handles that RoadLink.Rebuild turns into splines. Outgoing
 * links are child RoadLink objects listed in roads, while incoming links are put in prevRoads by
 * RoadLink.Init through AddPrevRoad. Editor helpers build those links from the linked
 * AITrackNode's connections, fit the node's height, width and facing to its neighbours, pick
 * handles under a ray, and draw gizmos. After a node moves, its links keep their old splines until
 * Rebuild or RebuildRoadSections runs, or until ShowRoadInfoWithGizmos notices the shift.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Shared;
using Shared.Maths;

public class RoadNode : MonoBehaviour
{
    /// <summary>
    /// Radius of the spheres drawn on the four edge tangent handles.
    /// </summary>
    public const float HandlerSphereRadius = 2.0f;
    /// <summary>
    /// Serves both as the cube size drawn at the centre and edge points and as the ray pick
    /// distance for those three handles.
    /// </summary>
    public const float CenterHandleSize    = 4.0f;
    /// <summary>
    /// Ray pick distance for the two tangent handles.
    /// </summary>
    public const float TangentHandleSize   = 5.0f;

    /// <summary>
    /// The AI track node this road node mirrors; its connections decide which outgoing RoadLinks
    /// exist.
    /// </summary>
    [SerializeField]
    public AITrackNode   node;
    
    /// <summary>
    /// The owning road, used to resolve AI track nodes to road nodes of the same road.
    /// </summary>
    [SerializeField]
    public Road road;
    
    //===================================================================================================================
    // Configuration
    //================================= 
    public float   width      = 20.0f;

    public Vector3 tangentCenter = new Vector3(0.0f, 0.0f, 40.0f);
    /// <summary>
    /// tangentRight and tangentLeft are local-space offsets from each edge point to its forward
    /// handle; the default places the handle 40 units ahead along the node's forward axis.
    /// </summary>
    public Vector3 tangentRight  = new Vector3(0.0f, 0.0f, 40.0f);
    public Vector3 tangentLeft   = new Vector3(0.0f, 0.0f, 40.0f);
    //===================================================================================================================
    public Vector3 LeftPos       => transform.position - 0.5f *width * transform.right;
    /// <summary>
    /// RightPos and LeftPos lie half the width to each side along transform.right: an unrotated
    /// node at the origin with width 20 has LeftPos (-10, 0, 0) and RightPos (10, 0, 0).
    /// </summary>
    public Vector3 RightPos      => transform.position + 0.5f *width * transform.right;

    
    
    
    //===================================================================================================================
    // Gizmos
    //================================
    public readonly Color   NodeColor             = new(1.0f, 0.60f, 0.60f);
    public readonly Color   SidesColor            = new(0.60f, 0.80f, 1.0f);
    public readonly Color   CenterHandlerColor    = new(1.0f, 0.80f, 0.80f);
    public readonly Color   SidesHandlerColor     = new(0.80f, 0.90f, 1.0f);
    public readonly Vector3 GizmosCubeSize        = new(CenterHandleSize, CenterHandleSize, CenterHandleSize);
    //===================================================================================================================

    
    
    //===================================================================================================================
    // Nodes and Tangents (world space)
    //=================================
    private                 List<RoadLink> roads = new List<RoadLink>(4);

    internal Vector3 TangentCenter    => (0.5f * (tangentLeft + tangentRight));
    /// <summary>
    /// Centre handles use TransformPoint, the full transform of a local point, while edge handles
    /// add TransformVector of the tangent (rotation and scale only) to the edge point. With the
    /// defaults, an unrotated node at the origin with unit scale has forward handles at (0, 0, 40),
    /// (-10, 0, 40) and (10, 0, 40).
    /// </summary>
    internal Vector3 HandleCenterTangentFwd => transform.TransformPoint( TangentCenter);
    internal Vector3 HandleLeftTangentFwd   => LeftPos  + transform.TransformVector(tangentLeft);
    internal Vector3 HandleRightTangentFwd  => RightPos + transform.TransformVector(tangentRight);

    /// <summary>
    /// Back handles mirror the forward ones through the same point, so the link ending here and the
    /// link starting here share a tangent line at the node.
    /// </summary>
    internal Vector3 HandleCenterTangentBack => transform.TransformPoint(-TangentCenter);
    internal Vector3 HandleLeftTangentBack   => LeftPos  - transform.TransformVector(tangentLeft);
    internal Vector3 HandleRightTangentBack  => RightPos - transform.TransformVector(tangentRight);

    /// <summary>
    /// Outgoing links; RoadLink.Create parents them under this node.
    /// </summary>
    public List<RoadLink> NextRoads => roads;
    public List<RoadLink> PrevRoads => prevRoads;

    //===================================================================================================================

    
    
    //===================================================================================================================
    // Prev Roads
    private List<RoadLink> prevRoads = new List<RoadLink>(4);
    //===================================================================================================================
    
    
    
    //===================================================================================================================
    // Unity Control
    //================================
    void OnEnable()
    {
        // Fills the list only when it is empty, so an already populated list is kept. The list
        // overload of GetComponentsInChildren replaces the list's contents with the RoadLinks
        // found on active child objects.
        if (roads.Count==0)
        {
            GetComponentsInChildren<RoadLink>(roads);
            foreach (var l in roads)
            {
                l.Rebuild();
            }
        }
    }
    //===================================================================================================================
    // Draw
    //================================
    void OnDrawGizmos()
    {
        // Draws cubes at the centre and edge points, a line through each edge's back and forward
        // handles, and spheres on the four edge handles.
        Vector3 pCenter       = transform.position;
        Vector3 pLeft         = LeftPos;
        Vector3 pRight        = RightPos;
        
        Vector3 pLeftTanFwd   = HandleLeftTangentFwd;
        Vector3 pRightTanFwd  = HandleRightTangentFwd;
        Vector3 pLeftTanBack  = HandleLeftTangentBack;
        Vector3 pRightTanBack = HandleRightTangentBack;

        Gizmos.color          = NodeColor;
        Gizmos.DrawCube(pCenter, GizmosCubeSize);
        Gizmos.color          = SidesColor;
        Gizmos.DrawCube(pLeft, GizmosCubeSize);
        Gizmos.DrawCube(pRight, GizmosCubeSize);

        Gizmos.DrawLine(pLeftTanBack, pLeftTanFwd);
        Gizmos.DrawLine(pRightTanBack, pRightTanFwd);
        
        Gizmos.color          = SidesHandlerColor;
        Gizmos.DrawSphere(pLeftTanFwd, HandlerSphereRadius);
        Gizmos.DrawSphere(pRightTanFwd, HandlerSphereRadius);
        Gizmos.DrawSphere(pLeftTanBack, HandlerSphereRadius);
        Gizmos.DrawSphere(pRightTanBack, HandlerSphereRadius);
    }
    
    void OnDrawGizmosSelected()
    {
        ShowRoadInfoWithGizmos();
        ShowPrevRoadInfoWithGizmos();
    }
    //===================================================================================================================

    
    
    //===================================================================================================================
    public void Init()
    {
        // Rebuilds the outgoing list from the children and re-initializes each link, which also
        // re-registers the link in its end node's prevRoads.
        roads.Clear();
        GetComponentsInChildren<RoadLink>(roads);
        for (int i=0; i<roads.Count; i++)
        {
            roads[i].Init();
        }
    }


    public static RoadNode Create(Road road, AITrackNode node)
    {
        int num = road.transform.childCount;
        
        // Names follow the road's child count: a road named Track with 4 children gives
        // Track-Node005.
        GameObject customNode     = new(string.Format(road.name+"-Node{0:000}", num+1));
        customNode.transform.parent     = road.transform;
        customNode.transform.position   = node.transform.position;
        customNode.transform.rotation   = node.transform.rotation;

        var custom = customNode.AddComponent<RoadNode>();
        custom.road       = road;
        custom.node       = node;
        // Copies the AI node's position, rotation and width; no links are made here.
        custom.width      = node.width;
                
        return custom;
    }
    
    
    /// <summary>
    /// Fits this node between the start of its first incoming link and the end of its first
    /// outgoing link. Width, height and rotation are blended by t, the share of the total distance
    /// on the prev side, clamped to 0.25..0.75. With 30 units back and 10 ahead, t is 0.75, so
    /// widths of 20 behind and 12 ahead give 14. Only y of the position changes.
    /// </summary>
    public void ResetTransform()
    {
        Vector3 pos       = transform.position;
        
        // A missing neighbour keeps distance 0 and this node's own width, height and rotation.
        // With only a next node 10 away, t goes from 0 up to the 0.25 clamp; with neither
        // neighbour, t is 0.5 and nothing changes.
        float   distPrev  = 0;
        float   distNext  = 0;
        float   sizePrev  = width;
        float   sizeNext  = width;
        float   hPrev     = pos.y;
        float   hNext     = pos.y;
        
        var rotPrev       = transform.rotation; 
        var rotNext       = transform.rotation;
        
        //------------------------------------
        // Only one linked with Previous Node
        //------------------------------------
        if (prevRoads.Count>0)
        {
            var tgPrev = prevRoads[0].prev.transform;
            distPrev   = (tgPrev.position - pos).magnitude;
            sizePrev   = prevRoads[0].prev.width;

            hPrev      = tgPrev.position.y;
            rotPrev    = tgPrev.rotation;
        }


        //-----------------------
        // Positions with Next node
        //-----------------------
        if (roads.Count>0)
        {
            var tgNext  = roads[0].next.transform;
            distNext    = (tgNext.position - pos).magnitude;
            sizeNext    = roads[0].next.width;

            hNext       = tgNext.position.y;
            rotNext     = tgNext.rotation;
        }
        

        //-----------------------
        // Widths         
        float   t  = (distPrev+distNext) > 0.0f ? Mathf.Clamp(distPrev/(distPrev+distNext), 0.25f, 0.75f) : 0.5f;
        width      = Mathf.Lerp(sizePrev, sizeNext, t);
        pos.y      = Mathf.Lerp(hPrev, hNext, t);
        transform.position = pos;
        
        transform.rotation = Quaternion.Slerp(rotPrev, rotNext, t);
    }

    
    // Create Link and Nodes
    //===================================================================================================================
    public void CreateRoadSections()
    {
        // Starts from scratch by destroying every outgoing link.
        DeleteRoadSections();

        // Each non-null connection's target is resolved to a road node of the same road; targets
        // without one are skipped.
        for (int i=0; i<node.NextLinks.Count; i++)
        {
            if (node.NextLinks[i]!=null)
            {
                var n = road.FindNodeForAITrackNode(node.NextLinks[i].Next);
                if (n != null)
                {
                    var roadlink     = RoadLink.Create(this, n);
                    roads.Add(roadlink);
                }
            }
        }
    }
    
    
    /// <summary>
    /// Diffs the outgoing links against node.next. Links whose end node still matches an entry are
    /// kept, the rest are destroyed, and entries left unmatched get new links. Unlike
    /// CreateRoadSections, this reads node.next rather than node.NextLinks.
    /// </summary>
    public void UpdateRoadSections()
    {
        List<AITrackNode>   linkToFind   = new List<AITrackNode>(node.next);

        // Walking backwards keeps the remaining indices valid after RemoveAt. Each match removes
        // one entry from linkToFind, so two links to the same AI node both survive only if it is
        // listed twice.
        for (int i=roads.Count-1; i>=0; --i)
        {
            // This local shadows the road field inside the loop; in the second loop, road is the
            // Road field again.
            var road  = roads[i];
            int index = -1;
            for (int j=0; index<0 && j<linkToFind.Count; j++)
            {
                if (road.next.node == linkToFind[j])
                {
                    index = j;
                }
            }
            
            if (index>=0)
            {
                linkToFind.RemoveAt(index);
            }
            else
            {
                roads.RemoveAt(i);
                DestroyImmediate(road.gameObject);                
            }
        }
        
        for (int j=0; j<linkToFind.Count; j++)
        {
                            
            var n = road.FindNodeForAITrackNode(linkToFind[j]);
            if (n != null)
            {
                var roadlink     = RoadLink.Create(this, n);
                roads.Add(roadlink);
            }
        }
    }


    public void DeleteRoadSections()
    {
        // Removes links from the end and destroys each link object immediately, which also works
        // in edit mode.
        while (roads.Count>0)
        {
            var road = roads[roads.Count-1];
            roads.RemoveAt(roads.Count-1);
            DestroyImmediate(road.gameObject);
        }
    }
    
    //===================================================================================================================

    
    
    //===================================================================================================================
    // Rebuild the geometry of all next and previous links.
    //------------------------
    public void RebuildRoadSections()
    {
        // Both lists are rebuilt because this node's edge points and handles are an endpoint of
        // every one of these links.
        for (int i=0; i<roads.Count; i++)
        {
            roads[i].Rebuild();
        }

        for (int i=0; i<prevRoads.Count; i++)
        {
            prevRoads[i].Rebuild();
        }
    }
    //===================================================================================================================

    
    
    //===================================================================================================================
    // Editor Related
    //===================================================================================================================
    public enum HandleType
    {
        Invalid = -1,
        Position,
        SizeLeft,
        SizeRight,
        TangentLeft,
        TangentRight,
        /// <summary>
        /// Number of real handle kinds (5), not a handle itself; Invalid marks a ray that hit none.
        /// </summary>
        Count
    }

    
    // Edit Handles
    //------------------------
    public HandleType RayHitsHandle(Ray ray)
    {
        // Every handle is tested in turn and a later hit overwrites an earlier one. Tangent
        // handles therefore win over edge handles, which win over the centre.
        HandleType  insideBounds = HandleType.Invalid;

        if (MathUtils.DistRayToPoint(ray, transform.position) < CenterHandleSize)
            insideBounds = HandleType.Position;
        if (MathUtils.DistRayToPoint(ray, LeftPos) < CenterHandleSize)
            insideBounds = HandleType.SizeLeft;
        if (MathUtils.DistRayToPoint(ray, RightPos) < CenterHandleSize)
            insideBounds = HandleType.SizeRight;
        MathUtils.DistRayToPoint(ray, HandleCenterTangentFwd);
        if (MathUtils.DistRayToPoint(ray, HandleLeftTangentFwd) < TangentHandleSize)
            insideBounds = HandleType.TangentLeft;
        if (MathUtils.DistRayToPoint(ray, HandleRightTangentFwd) < TangentHandleSize)
            insideBounds = HandleType.TangentRight;

        return insideBounds;
    }
    
    
    /// <summary>
    /// World position of a handle; Invalid, Count and any other value give the node centre.
    /// </summary>
    public Vector3 GetHandlePos(HandleType handle)
    {
        switch (handle)
        {
            case HandleType.Position:   return transform.position;
            case HandleType.SizeLeft:   return LeftPos;
            case HandleType.SizeRight:  return RightPos;
            case HandleType.TangentLeft:  return HandleLeftTangentFwd;
            case HandleType.TangentRight: return HandleRightTangentFwd;
        }
        return transform.position;
    }
    
    
    /// <summary>
    /// Anchor of each handle: tangent handles give the edge point their offset is measured from,
    /// and the others give their own position.
    /// </summary>
    public Vector3 GetHandleInitPos(HandleType handle)
    {
        switch (handle)
        {
            case HandleType.Position:   return transform.position;
            case HandleType.SizeLeft:   return LeftPos;
            case HandleType.SizeRight:  return RightPos;
            case HandleType.TangentLeft:  return LeftPos;
            case HandleType.TangentRight: return RightPos;
        }
        return transform.position;
    }

    
    // Guides
    //------------------------
    public void AddPrevRoad(RoadLink road)
    {
        // Compared by reference, so registering the same link twice keeps a single entry.
        for (int i=0; i<prevRoads.Count; i++)
        {
            if (prevRoads[i] == road) 
                return;
        }
        
        prevRoads.Add(road);
    }
    
    
    /// <summary>
    /// Points the node along the mean of its incoming and outgoing directions, passing its current
    /// up vector to LookAt; with no links it keeps its heading. An incoming average of (0, 0, 1)
    /// and an outgoing one of (1, 0, 0) give a heading along (1, 0, 1) normalized, halfway between
    /// them.
    /// </summary>
    public void RecalculateNodeOrientation()
    {
        Vector3   currentNormal = transform.up;
        Vector3   dirPrev       = transform.forward;
        Vector3   dirNext       = transform.forward;
        Vector3   dirCurrent    = transform.forward;
        bool      eval_prev     = false;
        bool      eval_next     = false;
        
        if (prevRoads.Count>0)
        {
            eval_prev = true;
            dirPrev   = CalculateRoadsAvgDir(prevRoads);
        }
        if (roads.Count>0)
        {
            eval_next = true;
            dirNext   = CalculateRoadsAvgDir(roads);
        }
        if ((eval_prev || eval_next))
        {
            dirCurrent    = new Vector3(0,0,0);
            if (eval_prev) dirCurrent += dirPrev;
            if (eval_next) dirCurrent += dirNext;
            dirCurrent.Normalize();
        }
        
        transform.LookAt(transform.position + dirCurrent, currentNormal);
    }
    
    
    /// <summary>
    /// Each link contributes its straight node-to-node direction, normalized, so every link counts
    /// equally whatever its length.
    /// </summary>
    private Vector3 CalculateRoadsAvgDir(List<RoadLink> roads)
    {
        if (roads.Count==0)
        {
            return transform.forward;
        }
        
        Vector3   dir = roads[0].next.transform.position - roads[0].prev.transform.position;
        dir.Normalize();

        if (roads.Count>1)
        {
            for (int i=1; i<roads.Count; i++)
            {
                Vector3   dir2 = roads[i].next.transform.position - roads[i].prev.transform.position;
                dir2.Normalize();
                dir += dir2;
            }
            dir.Normalize();
        }

        return dir;
    }

    
    
    // Road guides
    //------------------------
    public void ShowRoadInfoWithHandles()
    {
    }
    
    
    public void ShowRoadInfoWithGizmos()
    {
        // Draw the giding line of this road segment.
        //--------------------
        if (node!=null)
        {
            Gizmos.color    = Road.RoadCenterColor;
            Gizmos.DrawLine(LeftPos, RightPos);
            
            if (roads.Count>0)
            {
                // If the first outgoing link's left spline no longer starts at LeftPos (more than
                // 0.1 units off, compared squared against 0.01), the node has moved since the
                // splines were built. Every link touching the node is then rebuilt before drawing.
                if ((roads[0].LeftSpline.P0-LeftPos).sqrMagnitude > 0.01f)
                {
                    for (int i=0; i<roads.Count; i++)
                    {
                        roads[i].Rebuild();
                    }
                    
                    for (int i=0; i<prevRoads.Count; i++)
                    {
                        prevRoads[i].Rebuild();
                    }
                }
            }
        }

        foreach (var l in roads)
        {
            l.ShowRoadInfoWithGizmos();
        }
    }


    /// <summary>
    /// Called alongside ShowRoadInfoWithGizmos when the node is selected, so its incoming links are
    /// drawn as well.
    /// </summary>
    public void ShowPrevRoadInfoWithGizmos()
    {
        foreach (var l in prevRoads)
        {
            l.ShowRoadInfoWithGizmos();
        }
    }


    // Draw
    //------------------------
    public static float GetHandleSize(HandleType handle )
    {
        // Size used for drawing and picking, the same distances RayHitsHandle uses; any other
        // value gives 0.
        switch (handle)
        {
            case HandleType.Position:     return CenterHandleSize;
            case HandleType.SizeLeft:     return CenterHandleSize;
            case HandleType.SizeRight:    return CenterHandleSize;
            case HandleType.TangentLeft:  return TangentHandleSize;
            case HandleType.TangentRight: return TangentHandleSize;
        }
        return 0.0f;
    }
    //===================================================================================================================
}
