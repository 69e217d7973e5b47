/*
 * Builds and maintains a road made of child RoadNode objects that mirror the nodes of an
 * AITrackSection, linked to each other through RoadLink objects. CreateOrUpdateNodes either
 * rebuilds every node from the track or syncs the existing ones, and Init collects nodes already
 * present in the hierarchy. The nodes array stays null until Init or CreateOrUpdateNodes runs, so
 * the methods that loop over it need one of those first. The rest of the class answers queries
 * over the built road: node lookup, ray hits on handles, indexed links, which link holds a world
 * position, slope statistics, and editor drawing.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

using Shared.Maths;

using Random = UnityEngine.Random;

/// <summary>
/// ExecuteInEditMode lets the component run its callbacks in the editor, where the gizmo drawing
/// below is used.
/// </summary>
[ExecuteInEditMode]
public class Road : MonoBehaviour
{
    #region Constants
    public static readonly Color RoadSidesColor = new Color(0.3f, 0.8f, 1f);
    public static readonly Color RoadCenterColor = new Color(0.7f, 0.3f, 1f);
    public static readonly Color RoadDirectionColor = new Color(0.8f, 0.9f, 0.25f);

    public enum RoadMeshType
    {
        Normal,
        WoodenPlanks,
        Count
    }

    public const int MinRoadSectionSteps = 3;
    public const int MaxRoadSectionSteps = 15;
    public const int MaxPlanksPerSection = 50;
    public const float RoadSizeToStepsFactor = 0.1f; 
    public const float RoadDistToGoDown = 5f;
    public const float RoadHeight = 0.1f;
    public const float LinesExtraHeight = 0.01f;
    public const float Cos45 = 0.70710678118654752440084436210485f;
    public const string RoadMeshObjectName = "Road Mesh";
    public const string RoadSideLinesObjectName = "Road Side Lines";
    public const string RoadsMeshFolder = "Assets/Models/Roads/";

    #endregion

    #region Fields

    public AITrackSection track;
    public RoadMeshType meshType;
    public bool isMusicStudioRoad;

    public List<Mesh> woodenPlanks = new List<Mesh>();
    public Vector3 defaultWoodPlankScale = new Vector3(1f, 1f, 1f);
    public float minPlankScaleX = 0.95f;
    public float maxPlankScaleX = 1.05f;
    public float woodenPlankSideLinesSize = 3f;
    public float woodenPlankSideLinesDistToBorder = 6f;
    public bool adaptTrackToGround = true;
    public float groundAdaptMaxHeight = 2f;
    public float heightFromGround = 0.05f;
    public float sideLinesSize = 5f;
    public float sideLinesHeight = 0.01f;
    public float sideMetersPerV = 5f;
    public float roadBevelSize = 0.5f;
    public Material defaultRoadMat;
    public float angleForMaxNumSteps = 15f;
    public float minRoadLengthToStepsFactor = 0.06666667f;
    public float maxRoadLengthToStepsFactor = 0.2f;
    public float editorTimeBetweenUpdateMeshChecks = .1f;
    public Material sideLineMat;
    public Vector2 editorMetersPerUV = new Vector2(5f, 5f);
    public bool generateLightmapUVs;
    public bool renderTrackWhenNotSelected = false;

    /// <summary>
    /// Set by Init and CreateNodes. While it is false, CreateOrUpdateNodes always rebuilds and the
    /// gizmo and handle drawing does nothing.
    /// </summary>
    private bool initialized = false;
    RoadNode[] nodes;

    private float maxGradient;
    private float avgGradient;

    #endregion

    #region Properties

    public AITrackSection Track
    {
        get { return track; }
    }

    public bool Initialized 
    {
        get { return initialized; }
    }

    public RoadNode[] Nodes
    {
        get { return nodes; }
    }

    public float MaxGradient
    {
        get { return maxGradient; }
    }

    public float AvgGradient
    {
        get { return avgGradient; }
    }

    #endregion

    #region Public Methods

    #region MonoBehavior Methods

    /// <summary>
    /// The road is drawn while it is unselected only when renderTrackWhenNotSelected is set.
    /// OnDrawGizmosSelected draws it whenever it is selected.
    /// </summary>
    void OnDrawGizmos()
    {
        if (renderTrackWhenNotSelected)
        {
            ShowRoadInfoWithGizmos();
        }
    }

    void OnDrawGizmosSelected()
    {
        ShowRoadInfoWithGizmos();
    }
    #endregion


    /// <summary>
    /// Initializes the Road and all its childs
    /// </summary>
    public void Init(bool forceInit)
    {
        // Returns early on repeat calls unless forceInit is passed, so a forced call rescans
        // children and rebuilds the link index.
        if (initialized && !forceInit) return;
        
        nodes = GetComponentsInChildren<RoadNode>();

        //instead of foreach
        for(int i = 0;  i < nodes.Length; i++)
        {
            // The PrevRoads lists are all cleared in a pass of their own before any node's Init
            // runs, so no clear follows an Init that has already filled a list.
            nodes[i].PrevRoads.Clear();
        }
        for (int i = 0; i < nodes.Length; i++)
        {
            nodes[i].Init();
        }

        // Only links with a non-negative linkIndex are indexed. The array is sized by the largest
        // index, so indices 0 and 3 give a length of 4 with slots 1 and 2 null. If two links share
        // an index, the later one found wins.
        int maxLinkIndex = -1;
        List<RoadLink> linksWithIndex = new List<RoadLink>();
        foreach (RoadLink link in GetComponentsInChildren<RoadLink>())
        {
            if (link.linkIndex >= 0)
            {
                linksWithIndex.Add(link);
                maxLinkIndex = Mathf.Max(maxLinkIndex, link.linkIndex);
            }
        }
        // When no link has an index, indexedLinks keeps its previous contents, which at first is
        // an empty array.
        if (maxLinkIndex >= 0)
        {
            indexedLinks = new RoadLink[maxLinkIndex + 1];
            for (int i = 0; i < linksWithIndex.Count; i++)
            {
                RoadLink link = linksWithIndex[i];
                indexedLinks[link.linkIndex] = link;
            }
        }

        initialized = true;
    }

    /// <summary>
    /// Creates the Nodes Handles and AITrackNodes if they're null
    /// else, updates the nodes
    /// </summary>
    public void CreateOrUpdateNodes(AITrackSection track, bool forceRebuild)
    {
        AITrackSection prevTrack = this.track;
        this.track = track;

        // A full rebuild happens on the first call, when forced, or when the track section differs
        // from the previous one. Otherwise the existing nodes are synced in place.
        if (!initialized || forceRebuild || prevTrack != track)
        {
            CreateNodes(track);
        }
        else
        {
            UpdateNodes(track);
        }
    }

    public void UpdateAITrackNodes()
    {
        for (int i = 0; i < nodes.Length; i++)
        {
            RoadNode rNode = nodes[i];
            AITrackNode tNode = rNode.node;
            // Road nodes without an AI track node are skipped. The others copy position, rotation
            // and width onto their track node, which is the reverse direction of UpdateNodes.
            if (tNode != null)
            {
                tNode.transform.position = rNode.transform.position;
                tNode.transform.rotation = rNode.transform.rotation;
                tNode.width = rNode.width;

            }
        }
    }

    public RoadNode FindNodeForAITrackNode(AITrackNode node)
    {
        RoadNode rNode = null;
        // The loop stops at the first node that refers to the given track node and returns null if
        // none does.
        for (int i = 0; rNode == null && i < nodes.Length; i++)
        {
            if (nodes[i].node == node)
            {
                rNode = nodes[i];
            }
        }
        return rNode;
    }

    public void HitNodeHandle(Ray ray, out RoadNode node, out RoadNode.HandleType handle)
    {
        node = null;
        handle = RoadNode.HandleType.Invalid;
        // Nodes are tested in array order and the first hit wins. If nothing is hit, node stays
        // null and handle ends as Invalid.
        for(int i = 0; i < nodes.Length && node == null; i++)
        {
            RoadNode rn = nodes[i];
            handle = rn.RayHitsHandle(ray);
            if (handle !=  RoadNode.HandleType.Invalid)
            {
                node = rn;
            }
        }
    }
    

    //RoadLink indexing

    private RoadLink[] indexedLinks = new RoadLink[0];

    public RoadLink GetIndexedLink(int index)
    {
        RoadLink link=null;
        // An index that is out of range, and a slot no link filled, both give null.
        if (index >= 0 && index < indexedLinks.Length)
        {
            link = indexedLinks[index];
        }
        return link;
    }

    public void FindTrackPositionAllTrack(Vector3 pos, out RoadLink link, out Vector2 linkUV)
    {
        link = null;
        // All outgoing links of every node are tested, so every link in the road is considered
        // once through its start node.
        List<RoadLink> linksContainPos = new List<RoadLink>();
        
        //instead of foreach
        for (int i = 0; i < nodes.Length; i++)
        {
            RoadNode rn = nodes[i];
        
            for(int j = 0; j < rn.NextRoads.Count; j++)
            {
                RoadLink lk = rn.NextRoads[j];
                if(lk.PointInLink(pos))
                    linksContainPos.Add(lk);
            }
        }

        // When no link contains the position, the link whose centre line is nearest is used
        // instead.
        if (linksContainPos.Count == 0)
        {
            float minDist = float.MaxValue;
            
            //instead of foreach
            for (int i = 0; i < nodes.Length; i++)
            {
                RoadNode node = nodes[i];
            
                for (int j = 0; j < node.NextRoads.Count; j++)
                {
                    RoadLink lnk = node.NextRoads[j];
                    float dist = lnk.DistanceToLinkCenterLine(pos);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        link = lnk;
                    }
                }    
            }
            

            if (link != null)
            {
                linkUV = link.GetUV(pos);
            }
            else
            {
                // (-1, -1) marks that the road has no links at all.
                linkUV = new Vector2(-1f, -1f);
            }
        }
        else
        {
            // When several links contain the position, the one kept is the link whose point at the
            // computed UV lies closest to the position, compared by squared distance.
            link = linksContainPos[0];
            linkUV = link.GetUV(pos);
            float minUvpDist = (pos - link.GetPointSimple(linkUV)).sqrMagnitude;

            for (int i = 1; i < linksContainPos.Count; i++)
            {
                RoadLink linkAux = linksContainPos[i];
                Vector2 uvAux = linkAux.GetUV(pos);
                float auxUVDist = (pos - linkAux.GetPointSimple(uvAux)).sqrMagnitude;
                if (auxUVDist < minUvpDist)
                {
                    link = linkAux;
                    linkUV = uvAux;
                    minUvpDist = auxUVDist;
                }
            }
        }
    }

    public void ShowRoadInfoWithHandles()
    {
        if (!initialized || nodes == null || nodes.Length == 0)
            return;

        for (int i = 0; i < nodes.Length; i++)
        {
            RoadNode node = nodes[i];
            node.ShowRoadInfoWithHandles();
        }
    }

    public void ShowRoadInfoWithGizmos()
    {
        if (!initialized || nodes == null || nodes.Length == 0)
            return;

        for (int i = 0; i < nodes.Length; i++)
        {
            RoadNode node = nodes[i];
            node.ShowRoadInfoWithGizmos();
        }
    }

    #endregion

    #region Private Methods

    private void CreateNodes(AITrackSection track)
    {
        int numNodes = track.Nodes.Length;
        
        this.nodes = new RoadNode[numNodes];
        for (int i = 0; i < numNodes; i++)
        {
            this.nodes[i] = RoadNode.Create(this, track.Nodes[i]);
        }
        for (int i = 0; i < numNodes; i++)
        {
            this.nodes[i].CreateRoadSections();
        }
        initialized = true;
    }

    private void UpdateNodes(AITrackSection track)
    {
        // nodesToCreate begins with every track node, and each one already matched by a road node
        // is removed, so what remains needs a new RoadNode.
        List<AITrackNode> nodesToCreate = new List<AITrackNode>(track.Nodes);
        List<RoadNode> newNodes = new List<RoadNode>(track.Nodes.Length);

        for (int i = 0, iEnd = nodes.Length; i < iEnd; ++i)
        {
            RoadNode node = nodes[i];
            AITrackNode tNode = node.node;
            
            // Track Node deleted
            if ( tNode == null)
            {
                // A destroyed track node compares equal to null under Unity's rules, so its road
                // node is destroyed and dropped from the new list.
                DestroyImmediate(node.gameObject);
                continue;
            }

            node.transform.position = tNode.transform.position;
            node.transform.rotation = tNode.transform.rotation;
            node.width = tNode.width;

            nodesToCreate.Remove(tNode);
            newNodes.Add(node);
        }

        Array.Resize(ref this.nodes, track.Nodes.Length);
        for (int i = 0; i < nodesToCreate.Count; i++)
        {
            RoadNode newRNode = RoadNode.Create(this, nodesToCreate[i]);
            newNodes.Add(newRNode);
        }
        
        // The new order has surviving nodes first, in their old order, followed by nodes created
        // for newly added track nodes.
        this.nodes = newNodes.ToArray();

        // Create sections for new nodes & update old ones
        for(int i = 0; i < this.nodes.Length; i ++)
        {
            // Runs after every node exists, so sections can be built or updated between new and
            // old nodes alike.
            this.nodes[i].UpdateRoadSections();
        }
    }

    public void CalculateGradients()
    {
        if (nodes == null) return;

        avgGradient = 0f;
        maxGradient = 0f;

        float totalPathLength = 0f;
        float totalGoingUpDist = 0f;

        for(int i = 0;  i < nodes.Length; i++)
        {
            RoadNode rNode = nodes[i];
            for(int j = 0; j < rNode.NextRoads.Count; j++)
            {
                RoadLink rLink = rNode.NextRoads[j];
                // first calculate approx path length and total going up dist;
                Vector3 prevPos = rLink.prev.transform.position;
                Vector3 nextPos = rLink.next.transform.position;

                // Each link is treated as a straight line between its two end nodes, and its
                // gradient is the absolute rise divided by that length. For example, a 2-unit rise
                // over 10 units of length gives 0.2.
                float goingUpDist = Mathf.Abs(nextPos.y - prevPos.y);
                float pathDistance = (nextPos - prevPos).magnitude;

                //adds distances to get avg height
                totalPathLength += pathDistance;
                totalGoingUpDist += goingUpDist;

                float gradient = goingUpDist / pathDistance;
                maxGradient = Mathf.Max(gradient, maxGradient);
            }
        }

        // The average is total rise over total length, so long links weigh more than short ones.
        // Links that rise 1 over 10 and 3 over 10 give 0.2.
        avgGradient = (totalGoingUpDist / totalPathLength);
    }

    #endregion
}
