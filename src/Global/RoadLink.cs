/*
 * Models one road section between two RoadNodes. Rebuild reads the nodes' edge points and tangent
 * handles and fits three cubic Bezier splines: one per edge and one along the centre. Create
 * spawns the link as a child of its start node; Init stores both ends, registers the link in the
 * end node's incoming list and builds the splines. The query methods work in the XZ plane on the
 * straight four-sided patch spanned by the two nodes' edge points. There u runs across from the
 * left edge (0) to the right (1), and v runs along from prev (0) to next (1); only GetPoint
 * follows the curved edges.
 */
using System;
using UnityEngine;
using Shared;
using Shared.Maths;
using UnityEngine.Rendering;

public class RoadLink : MonoBehaviour
{
    // Reference to the nodes.
    public RoadNode prev;
    public RoadNode next;
    public bool overrideGroundAdaptative;
    public bool generateGeometryForLink = true;
    public bool adaptToGround = true;
    public int linkIndex = -1;


    // Geometry Data
    //===================================================================================================================
    private BezierCubicInterpolationVector3 centerSpline    = new BezierCubicInterpolationVector3();
    private BezierCubicInterpolationVector3 leftSpline      = new BezierCubicInterpolationVector3();
    private BezierCubicInterpolationVector3 rightSpline     = new BezierCubicInterpolationVector3();
    //===================================================================================================================
    public BezierCubicInterpolationVector3 CenterSpline => centerSpline;
    public BezierCubicInterpolationVector3 LeftSpline  => leftSpline;
    public BezierCubicInterpolationVector3 RightSpline => rightSpline;

    /// <summary>
    /// Endpoint positions cached by Rebuild; Length and Gradient read only these, so they reflect
    /// the last rebuild rather than the nodes' current positions.
    /// </summary>
    private Vector3 iniCenter, iniLeft, iniRight;
    private Vector3 endCenter, endLeft, endRight;
    private Vector3 iniDir, endDir;

    /// <summary>
    /// Straight 3D distance between the node centres, not the spline's arc length. Gradient divides
    /// the rise by that distance (the sine of the slope), so centres 100 apart with 10 of climb
    /// give 0.1, and coinciding centres divide by zero.
    /// </summary>
    public float Length   => (endCenter - iniCenter).magnitude;
    public float Gradient => (endCenter.y - iniCenter.y) / Length;
    
    // Unity Control
    //===================================================================================================================
    private void OnEnable()
    {
        Rebuild();
    }


    private void OnDrawGizmosSelected()
    {
        // Splines whose start and first control point nearly coincide are treated as not built yet
        // and are rebuilt before drawing.
        if ((centerSpline.P0-centerSpline.P1).sqrMagnitude<0.0001f) Rebuild();
        ShowRoadInfoWithGizmos();
    }


    // Methods
    //===================================================================================================================
    public static RoadLink Create(RoadNode prev, RoadNode next)
    {
        // Named "<prev>--<next>" and parented under the start node with a zero local offset, so
        // RoadNode.OnEnable and RoadNode.Init find it among that node's children.
        GameObject customLink    = new("");
        
        customLink.name                   = $"{prev.name}--{next.name}";
        customLink.transform.parent       = prev.transform;
        customLink.transform.localPosition= new Vector3(0,0,0);
        customLink.transform.localRotation= Quaternion.identity;
        
        var newLink = customLink.AddComponent<RoadLink>();
        newLink.Init(prev,next);
        return newLink;
    }
    
    
    public  void Init()
    {
        Init(prev,next);
    }
    

    public void Init(RoadNode prev, RoadNode next)
    {
        this.prev      = prev;
        this.next      = next;
        
        // AddPrevRoad skips a link that is already listed, so calling Init again does not add a
        // duplicate.
        next.AddPrevRoad(this);

        Rebuild();
    }
    
    
    public void Rebuild()
    {
        if (prev == null || next == null)
            return;

        // Positions
        iniCenter      = prev.transform.position;
        endCenter      = next.transform.position;
        iniLeft        = prev.LeftPos;
        endLeft        = next.LeftPos;
        iniRight       = prev.RightPos;
        endRight       = next.RightPos;
        
        // Directions / Tangents
        leftSpline.Set (iniLeft,  prev.HandleLeftTangentFwd,  next.HandleLeftTangentBack,  endLeft);
        rightSpline.Set(iniRight, prev.HandleRightTangentFwd, next.HandleRightTangentBack, endRight);
        centerSpline.Set(iniCenter, prev.HandleCenterTangentFwd, next.HandleCenterTangentBack, endCenter);
    }
    
    // Test if a point in the world belongs to this road.
    public bool PointInLink(Vector3 pos)
    {
        // Point-in-quad test in the XZ plane. A segment runs from the point toward +Z, long enough
        // (twice the centre distance plus both widths) to leave the patch, and is crossed against
        // the four edges.
        Vector2 point     = new(pos.x, pos.z);
        float   sizeLink  = Vector3.Distance(prev.transform.position, next.transform.position);
        float   maxLength = 2.0f * (sizeLink + prev.width + next.width);

        Line2D     verticalLine = new Line2D(point, new Vector2(point.x, point.y + maxLength));
        float      tL1          = 0.0f;
        float      tL2          = 0.0f;
        Vector2    p            = new Vector2();
        
        Vector2    posIniLeft   = new Vector2(prev.LeftPos.x , prev.LeftPos.z );
        Vector2    posIniRight  = new Vector2(prev.RightPos.x, prev.RightPos.z);  
        Vector2    posEndLeft   = new Vector2(next.LeftPos.x , next.LeftPos.z );  
        Vector2    posEndRight  = new Vector2(next.RightPos.x, next.RightPos.z);

        Line2D[] segments = {
            new Line2D(posIniLeft, posEndLeft),
            new Line2D(posEndLeft, posEndRight),
            new Line2D(posEndRight, posIniRight),
            new Line2D(posIniRight, posIniLeft)
        };

        int numIntersecs    = 0;
        for (int i=0; i<4; ++i)
        {                            
            var intersects = Line2D.IntersectVerticalSegments(verticalLine, segments[i], out tL1, out tL2, out p);
            if (intersects)
            {
                numIntersecs++;
                // A crossing within 0.00001 of an edge's end passes through a corner, which
                // touches two edges; it is reported as inside at once instead of being counted.
                if (tL2<0.00001f || tL2>0.99999f)
                {
                    Logger.LogVerbose(LogChannels.AI,"found a corner intersection: "+tL2);
                    return true;
                }
            }
        }

        // From a point inside a convex patch the segment leaves through exactly one edge; a point
        // outside crosses none or two.
        return numIntersecs==1;
    }
    
    
    // Computes the distance from a point in the world to the road's center line (useful to check if a point is out of the roads).
    public float DistanceToLinkCenterLine(Vector3 pos)
    {
        Vector2 posIni   = new(prev.transform.position.x, prev.transform.position.z);
        Vector2 posEnd   = new(next.transform.position.x, next.transform.position.z);
        Line2D  mainLine = new(posIni, posEnd);
        
        // The Vector3 is implicitly narrowed to a Vector2 holding (pos.x, pos.z), matching the XZ
        // chord above.
        Vector2     point        = new Vector3(pos.x,pos.z);
        return mainLine.MinDistanceSegmentToPoint(point);
    }
    
    
    // Computes the UV position in the road given an world position.
    public Vector2 GetUV(Vector3 point)
    {
        // Roughly inverts GetPointSimple. t1 and t2 are the along-road parameters of the point on
        // the left and right edge lines. The cross line joining those two positions gives s, and v
        // blends t1 and t2 by where the point lies across. On a rectangular patch t1 equals t2, so
        // v is just the along-road fraction. s is returned unclamped, so points beyond the edges
        // give u below 0 or above 1.
        Vector2 pos      = new(point.x, point.z);
        
        Vector2 posIniLeft = new(prev.LeftPos.x , prev.LeftPos.z );
        Vector2 posIniRight= new(prev.RightPos.x, prev.RightPos.z);
        Vector2 posEndLeft = new(next.LeftPos.x , next.LeftPos.z );
        Vector2 posEndRight= new(next.RightPos.x, next.RightPos.z);
        
        Line2D  linea1   = new Line2D(posIniLeft ,posEndLeft);
        Line2D  linea2   = new Line2D(posIniRight, posEndRight);
        
        float   t1       = linea1.GetT(pos);
        float   t2       = linea2.GetT(pos);

        Vector2 newPos1  = Vector2.Lerp(posIniLeft , posEndLeft , t1);
        Vector2 newPos2  = Vector2.Lerp(posIniRight, posEndRight, t2);

        Line2D  newLinea = new Line2D(newPos1, newPos2);
        float   s        = newLinea.GetT(pos);
        float   t        = Mathf.Clamp01(s);
        
        float   v        = Mathf.Lerp(t1, t2, t);

        // A NaN result falls back to the middle of the start edge.
        if (float.IsNaN(s) || float.IsNaN(s))
        {
            Debug.LogWarning("Error! Invalid UV position calculated!");
            s = 0.5f;
            v = 0.0f;
        }
        
        return new Vector2(s, v);
    }
    
    
    // Placement
    //===================================================================================================================
    // Given an u,v coordinate in the road, computes the global position.
    public Vector3 GetPointSimple(Vector2 uv)
    {
        // Bilinear blend on the straight patch: uv (0.5, 0) gives prev's centre, and (0, 1) gives
        // next's left edge point.
        Vector3 pIniSize = Vector3.Lerp(prev.LeftPos, next.LeftPos, uv.y);
        Vector3 pEndSize = Vector3.Lerp(prev.RightPos, next.RightPos, uv.y);
        return Vector3.Lerp(pIniSize, pEndSize,  uv.x);
    }
    
    
    // Given an u,v coordinate in the road, computes the normal at the position.
    public Vector3 GetNormalAtUV(Vector2 uv)
    {
        float   vv       = Mathf.Clamp01(uv.y);
        Vector3 normal1  = prev.transform.up;
        Vector3 normal2  = next.transform.up;
        
        Vector3 normal   = Vector3.Lerp(normal1, normal2, vv);
        normal.Normalize();
        
        return normal;
    }
    
    
    // Given an u,v coordinate in the road, computes the global position.
    public Vector3 GetPoint(Vector2 uv)
    {
        // Uses the same uv convention as GetPointSimple but on the edge splines, so v follows the
        // curve while u still interpolates straight across.
        Vector3 p0 = leftSpline.Get (uv.y);
        Vector3 p1 = rightSpline.Get(uv.y);

        return Vector3.Lerp(p0, p1, uv.x);
    }
    
    
    // Draw road guides
    //===================================================================================================================
    public void ShowRoadInfoWithHandles()
    {
    }
    
    
    public void ShowRoadInfoWithGizmos()
    {
        BezierCubicInterpolationRender.RenderWithGizmos(centerSpline, Road.RoadCenterColor, 10);
        BezierCubicInterpolationRender.RenderWithGizmos(leftSpline, Road.RoadSidesColor, 10);
        BezierCubicInterpolationRender.RenderWithGizmos(rightSpline, Road.RoadSidesColor, 10);
    }

    //===================================================================================================================
}
