using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The AI track is a set of AITrackNode objects that should match (in number) the TrackSection nodes that the designer created
/// with the LevelBuilder. Since both sets of nodes share the same position we can use the logic track section to represent
/// the AI track section.
/// </summary>
public class AITrackSection : MonoBehaviour
{
    // data
    public AITrackNode startNode = null;
    public Road associatedRoad = null;
    public bool renderTrackWhenNotSelected = false;
    public static bool debugRenderAITrack = false;

    public const float MaxUVDistToConsiderInLink = 0.75f;
    public const float MaxDistFromUVPosToConsiderValid = 10.0f;  // 10 meters from the node position will be considered inside the link
    public const float MaxDistFromUVPosToConsiderValidSq = MaxDistFromUVPosToConsiderValid * MaxDistFromUVPosToConsiderValid;

    // runtime data
    bool initialized = false;
    bool valid = false;
    int numNodes = 0;
    AITrackLink[] links = null;     // list of certain links for easier access, when we know they don't change anymore (this array is not supposed to be modified outside of the build of the AI track)
    AITrackNode[] nodes = null;     // list of all the nodes in this track
    AITrackNode lastNode = null;    // the node at the end or the track (normally not a cyclic track)
    Bounds bounds;                  // the bounds of the track
    bool showTrackNodeNames = false;
    float totalTrackDistance = 1;
    public bool Initialized { get { return initialized; } }
    public bool Valid { get { return valid; } }
    public bool Closed { get { return lastNode != null && lastNode.next != null && lastNode.next.Length == 1 && lastNode.next[0] == startNode; } }
    public AITrackNode LastNode { get { return lastNode; } }
    public int NumNodes { get { return numNodes; } }
    public AITrackLink[] Links { get { return links; } }
    public AITrackNode[] Nodes { get { return nodes; } }
    public float TotalTrackDistance { get { return totalTrackDistance; } }
    public Bounds TrackBounds { get { return bounds; } }

    // only this section is using this parameter, we don't want to save that in the nodes
    public bool ShowTrackNodeNames { get { return showTrackNodeNames; } set { showTrackNodeNames = value; } }

    private void Start()
    {
        var drawHelper = FindObjectOfType<Shared.DebugInfo.DrawHelper>();
        if (drawHelper != null)
        {
            drawHelper.DebugRenderEvent += DebugRender;
        }

        Init(false);
    }

    private void OnDestroy()
    {
        var drawHelper = FindObjectOfType<Shared.DebugInfo.DrawHelper>();
        if (drawHelper != null)
        {
            drawHelper.DebugRenderEvent -= DebugRender;
        }
    }

    private void OnDrawGizmos()
    {
        if (!renderTrackWhenNotSelected)
            return;

        // nodes
        if (nodes != null)
        {
            foreach (AITrackNode node in nodes)
            {
                node.DrawNodeWithGizmos(showTrackNodeNames);
            }
        }        
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.DrawWireCube(bounds.center, bounds.size);

        if (renderTrackWhenNotSelected)
            return;

        // nodes
        if (nodes != null)
        {
            foreach (AITrackNode node in nodes)
            {
                node.DrawNodeWithGizmos(showTrackNodeNames);
            }
        }
    }

    public void DebugRender()
    {
        if (!debugRenderAITrack)
            return;

        // links
        if (links != null)
        {
            foreach (AITrackLink link in links)
            {
                link.DebugRender();
            }
        }
    }

    public void Init(bool forceInit)
    {
        if(initialized && !forceInit)
            return;

        valid = CheckTrackValid();
        BuildNodesList();
        BuildLinks();
        BuildPrevReferences();
        CalculateNodeDistancesAlongTrack();
        initialized = true;
    }

    private bool CheckTrackValid()
    {
        lastNode = null;
        if(startNode == null)
        {
            numNodes = 0;
            return false;
        }

        AITrackNode curr = (startNode.next != null) ? startNode.next[0] : null;
        numNodes = 1;
        // {sanity check} don't let the code run infinitely if something is wrong with the track and doesn't close on the start node
        while (curr != null && curr != startNode && numNodes < 1000) 
        {
            if(curr.next == null || curr.next.Length == 0 || (curr.next.Length == 1 && curr.next[0] == startNode))
            {
                lastNode = curr;
                curr = null;
                break; // this is the last node
            }

            curr = curr.next[0];
            ++numNodes;
        }

        if(numNodes >= 1000)
        {
            Debug.LogError("The track is not valid: the track has an internal loop that excludes the finish line");
            return false;
        }

        return true;
    }

    public void BuildNodesList()
    {
        List<AITrackNode> listNodes = new List<AITrackNode>(128);
        List<AITrackNode> toAdd = new List<AITrackNode>();

        Vector3 boundsStartPos = (startNode != null) ? startNode.transform.position : transform.position;
        bounds = new Bounds(boundsStartPos, new Vector3(0, 0, 0));

        if (startNode != null)
        {
            toAdd.Add(startNode);
            while (toAdd.Count > 0)
            {
                AITrackNode newNode = toAdd[0];
                toAdd.RemoveAt(0);
                if (newNode == null) continue;

                listNodes.Add(newNode);
                bounds.Encapsulate(newNode.transform.position);
                bounds.Encapsulate(newNode.LeftPos);
                bounds.Encapsulate(newNode.RightPos);

                newNode.CleanNode();
                newNode.OwnerAITrackSection = this;

                if(newNode.next != null)
                {
                    for (int i = 0; i < newNode.next.Length; ++i)
                    {
                        if (listNodes.IndexOf(newNode.next[i]) < 0 && toAdd.IndexOf(newNode.next[i]) < 0)
                            toAdd.Add(newNode.next[i]);
                    }
                }
            }
        }

        nodes = listNodes.ToArray();
        numNodes = nodes.Length;
    }

    private void BuildLinks()
    {
        if (nodes == null || nodes.Length < 2)
            return;

        // here we have to manually build the link list and the side lists
        List<AITrackLink> listLinks = new List<AITrackLink>();

        // clean up the node lists first
        if (nodes != null)
        {
            for (int i = 0; i < nodes.Length; ++i)
            {
                nodes[i].CleanLinks();
            }
        }

        List<AITrackNode> usedNodes = new List<AITrackNode>();
        CreateLinks(startNode, usedNodes, listLinks);

        links = listLinks.ToArray();
        Logger.LogVerbose(LogChannels.AI, "AI Track built! " + links.Length + " links created");
    }

    private void CreateLinks(AITrackNode node, List<AITrackNode> usedNodes, List<AITrackLink> listLinks)
    {
        if (usedNodes.Contains(node))
            return; // i suppose it means we already processed this node
        else
            usedNodes.Add(node);

        // no links if next is null (the track should be closed!)
        if (node.next == null)
            return;

        for (int i = 0; i < node.next.Length; ++i)
        {
            AITrackNode next = node.next[i];
            if (next == null) continue;

            AITrackLink link = new AITrackLink(node, node.next[i]);
            listLinks.Add(link);

            node.AddNextLink(link);
            node.next[i].AddPrevLink(link);

            CreateLinks(node.next[i], usedNodes, listLinks);
        }
    }

    private void BuildPrevReferences()
    {
        for (int i = 0; i < nodes.Length; ++i)
        {
            nodes[i].ResetPrevNodes();
        }

        for (int i = 0; i < nodes.Length; ++i)
        {
            nodes[i].UpdatePrevNextNodes();
        }

        for (int i = 0; i < nodes.Length; ++i)
        {
            nodes[i].CalculateTransform();
        }
    }

    private void CalculateNodeDistancesAlongTrack()
    {
        if (startNode == null)
            return;

        List<AITrackNode> listNodes = new List<AITrackNode>(numNodes);
        for (int i = 0; i < nodes.Length; ++i)
        {
            nodes[i].totalDistanceFromStartLine = -1.0f;
            listNodes.Add(nodes[i]);
        }

        startNode.totalDistanceFromStartLine = 0.0f;
        listNodes.Remove(startNode);

        while (listNodes.Count > 0)
        {
            AITrackNode nodeToCalculateFor = null;
            for (int i = 0; i < listNodes.Count; ++i)
            {
                if(listNodes[i].CanCalculateDistFromStart())
                {
                    nodeToCalculateFor = listNodes[i];
                    listNodes.RemoveAt(i);
                    break;
                }
            }

            if(nodeToCalculateFor == null)
            {
                Debug.LogWarning("WTF?! We couldn't find a node to calculate the distance for the track?!");
                nodeToCalculateFor = listNodes[0];
                listNodes.RemoveAt(0);
            }

            nodeToCalculateFor.CalculateDistanceFromStartLine();
        }

        startNode.CalculateDistanceFromStartLine();
        totalTrackDistance = startNode.totalDistanceFromStartLine;
        startNode.totalDistanceFromStartLine = 0.0f;
    }

    public void FindTrackPositionAllTrack(Vector3 pos, out AITrackLink link, out Vector2 linkUV)
    {
        link = null;

        List<AITrackLink> listLinks = new List<AITrackLink>();
        foreach (AITrackLink l in links)
        {
            if (l.PointInLink(pos))
                listLinks.Add(l);
        }

        if (listLinks.Count == 0)
        {
            // couldn't find a proper link from a default node, let's search all the links for the closest one
            float minDist = float.MaxValue;
            foreach(AITrackLink l in links)
            {
                float dist = l.DistanceToLinkCenterLine(pos);
                if(dist < minDist)
                {
                    minDist = dist;
                    link = l;
                }
            }

            if (link != null)
            {
                linkUV = link.GetUV(pos);
            }
            else
            {
                // no link with the position?! return -1|-1
                linkUV = new Vector2(-1.0f, -1.0f);
            }
        }
        else
        {
            // select the handle closest to the pos
            link = listLinks[0];
            linkUV = link.GetUV(pos);
            float minSqrDist = (pos - link.GetPoint(linkUV)).sqrMagnitude;
            for (int i = 1; i < listLinks.Count; ++i)
            {
                AITrackLink l = listLinks[i];
                Vector2 currUV = l.GetUV(pos);
                float currSqrDist = (pos - l.GetPoint(currUV)).sqrMagnitude;
                if (currSqrDist < minSqrDist)
                {
                    link = l;
                    linkUV = currUV;
                    minSqrDist = currSqrDist;
                }
            }
        }
    }

    public void UpdateTrackPosition(Vector3 pos, AIPlayer aiPlayer, ref AITrackLink link, ref Vector2 linkUV)
    {
        // get the closest node
        linkUV = link.GetUV(pos);

        if (linkUV.y >= 0.0f && linkUV.y <= 1.0f && linkUV.x >= -0.25f && linkUV.x <= 1.25f)
            return; // all good! this is the closest link and we are inside of it!
        
        AITrackLink closestLink = link;
        Vector2 closestUV = linkUV;
        float checkUVDist = CalcUVDistToLink(linkUV);

        List<AITrackLink> listLinks;
        if(linkUV.y > 0.5f)
        {
            // it's most likely that we are moving to the next link, so we check the next link to see if we really are there, otherwise we check all the possible nodes
            listLinks = link.NextLinks;
            if (aiPlayer != null)
            {
                link = aiPlayer.PickNextLink(link, listLinks);
                linkUV = link.GetUV(pos);
                if (linkUV.y >= -0.1f && linkUV.y <= 1.1f && linkUV.x >= -0.5f && linkUV.x <= 1.5f)
                    return;
            }
        }
        else
        {
            listLinks = link.PrevLinks;
        }

        // couldn't find a proper link from the last link and its neighbours, let's search all the links for a good link with the best UV (still favouring a good uv.y)
        for(int i = 0; i < listLinks.Count; ++i)
        {
            link = listLinks[i];
            linkUV = link.GetUV(pos);
            if (linkUV.y >= 0.0f && linkUV.y <= 1.0f && linkUV.x >= -0.5f && linkUV.x <= 1.5f)
                return; // all good! this is the closest link and we are inside of it!

            float newDist = CalcUVDistToLink(linkUV);
            if(newDist < checkUVDist)
            {
                checkUVDist = newDist;
                closestLink = link;
                closestUV = linkUV;
            }
        }

        // if we are close enough to the best link found, compute the exact distance to the link (use world pos)
        if (checkUVDist < MaxUVDistToConsiderInLink)
        {
            // now compute the distance to the closest link
            if ((closestLink.GetPoint(closestUV) - pos).sqrMagnitude < MaxDistFromUVPosToConsiderValidSq)
            {
                // good enough, use the closest link for now
                link = closestLink;
                linkUV = closestUV;
                return;
            }

            // if we failed the link we can try again for the placed handle (for now I'll leave only the one above when we fail because it's the most likely to happen)
        }

        // we're not in a valid link so let's search all track for a possible valid link manually
        FindTrackPositionAllTrack(pos, out link, out linkUV);
    }

    private float CalcUVDistToLink(Vector2 linkUV)
    {
        float distU = 0.0f;
        if (linkUV.x < 0.0f)
            distU = -linkUV.x;
        else if (linkUV.x > 1.0f)
            distU = linkUV.x - 1.0f;

        float distV = 0.0f;
        if (linkUV.y < 0.0f)
            distV = -linkUV.y;
        else if (linkUV.y > 1.0f)
            distV = linkUV.y - 1.0f;

        return distU + distV;
    }

    public Vector3 GetPoint(AITrackLink link, Vector2 uv)
    {
        // we could optimise this to not calculate the default handle every time but I believe we need it for now
        return link.GetPoint(uv);
    }

    public int GetLinkIndex(AITrackLink link)
    {
        for (int i = 0; i < links.Length; ++i)
        {
            if (links[i] == link)
                return i;
        }

        return -1;
    }

    public void GetPointsInAITrack(float progressInTrack, out AITrackLink[] links, out Vector2[] uvs)
    {
        List<AITrackLink> listLinks = new List<AITrackLink>();
        List<Vector2> listUVs = new List<Vector2>();
        GetPointsInAITrack(progressInTrack, out listLinks, out listUVs);

        links = listLinks.ToArray();
        uvs = listUVs.ToArray();
    }

    public void GetPointsInAITrack(float progressInTrack, out List<AITrackLink> listLinks, out List<Vector2> listUVs)
    {
        listLinks = new List<AITrackLink>();
        listUVs = new List<Vector2>();
        
        // get the actual track distance
        float progressInDist = Mathf.Clamp01(progressInTrack) * totalTrackDistance;

        // now check which nodes are before and after the distance
        for(int i = 0; i < nodes.Length; ++i)
        {
            AITrackNode node = nodes[i];

            float distNode0 = node.totalDistanceFromStartLine;
            if (progressInDist >= distNode0)
            {
                // we're after node0, now find the next node
                for (int j = 0; j < node.NextLinks.Count; ++j)
                {
                    float distNode1 = node.NextLinks[j].Next.totalDistanceFromStartLine;
                    if (distNode1 == 0.0f)
                        distNode1 = totalTrackDistance;

                    if (progressInDist <= distNode1)
                    {
                        // now calculate the uv for the link
                        listLinks.Add(node.NextLinks[j]);
                        float linkUV = (progressInDist - distNode0) / (distNode1 - distNode0);
                        listUVs.Add(new Vector2(0.5f, linkUV));
                    }
                }
            }
        }
    }

    public void FindClosestNode(Vector3 pos, out AITrackNode node, out float minDist)
    {
        node = null;
        minDist = float.MaxValue;
        for(int i = 0; i < nodes.Length; ++i)
        {
            AITrackNode n = nodes[i];
            if (n == null) continue;

            Vector3 dist = n.transform.position - pos;
            dist.y = 0;
            float sqrDist = dist.sqrMagnitude;
            if(sqrDist < minDist)
            {
                node = n;
                minDist = sqrDist;
            }
        }

        minDist = Mathf.Sqrt(minDist);
    }

    public enum TrackNodeHandlePos
    {
        Center = 0,
        Left,
        Right,
        RacingLine,

        Count,
    }

    public void FindClosestNodeOrSide(Vector3 pos, out AITrackNode node, out float minDist, out TrackNodeHandlePos handlePos)
    {
        node = null;
        minDist = float.MaxValue;
        handlePos = TrackNodeHandlePos.Center;
        for (int i = 0; i < nodes.Length; ++i)
        {
            AITrackNode n = nodes[i];
            if (n == null) continue;

            Vector3 dist = n.transform.position - pos;
            dist.y = 0;
            float sqrDistCenter = dist.sqrMagnitude;

            dist = n.LeftPos - pos;
            dist.y = 0;
            float sqrDistLeft = dist.sqrMagnitude;

            dist = n.RightPos - pos;
            dist.y = 0;
            float sqrDistRight = dist.sqrMagnitude;

            if (sqrDistCenter < minDist)
            {
                node = n;
                minDist = sqrDistCenter;
                handlePos = TrackNodeHandlePos.Center;
            }

            if (sqrDistLeft < minDist)
            {
                node = n;
                minDist = sqrDistLeft;
                handlePos = TrackNodeHandlePos.Left;
            }

            if (sqrDistRight < minDist)
            {
                node = n;
                minDist = sqrDistRight;
                handlePos = TrackNodeHandlePos.Right; 
            }
        }

        minDist = Mathf.Sqrt(minDist);
    }

    public void FindClosestNodeRacingLine(Vector3 pos, out AITrackNode node, out float minDist)
    {
        node = null;
        minDist = float.MaxValue;
        for(int i = 0; i < nodes.Length; ++i)
        {
            AITrackNode n = nodes[i];
            if (n == null)
                continue;

            Vector3 dist = n.RacingLinePos - pos;
            dist.y = 0;
            float sqrDist = dist.sqrMagnitude;

            if(sqrDist < minDist)
            {
                node = n;
                minDist = sqrDist;
            }
        }

        minDist = Mathf.Sqrt(minDist);
    }

    /// <summary>
    /// Builds the AI track from the logic track
    /// </summary>
    public void BuildFromLogicTrack(TrackSection track)
    {
        BuildFromLogicTrack(track, 1.0f);
    }

    public void BuildFromLogicTrack(TrackSection track, float widthProp)
    {
        DestroyAllAINodes();

        TrackNode trackNode = track.startNode;
        startNode = CreateAITrackNode(trackNode, widthProp);

        // let's create all the next nodes!
        trackNode = trackNode.next;
        AITrackNode prevNode = startNode;
        AITrackNode currAINode = null;

        while (trackNode != track.endNode)
        {
            currAINode = CreateAITrackNode(trackNode, widthProp);

            prevNode.next = new AITrackNode[] { currAINode };
            trackNode = trackNode.next;
            prevNode = currAINode;
        }

        // last node
        prevNode.next = new AITrackNode[0];    // empty array of nodes!

        valid = CheckTrackValid();
        BuildNodesList();
        BuildLinks();
        BuildPrevReferences();
        CalculateNodeDistancesAlongTrack();
        initialized = true;
    }

    private void DestroyAllAINodes()
    {
        links = null;
        if (startNode == null)
            return;

        List<AITrackNode> allNodes = new List<AITrackNode>();
        List<AITrackNode> pendingNodes = new List<AITrackNode>();

        pendingNodes.Add(startNode);
        while (pendingNodes.Count > 0)
        {
            AITrackNode node = pendingNodes[pendingNodes.Count - 1];
            pendingNodes.RemoveAt(pendingNodes.Count - 1);
            if (allNodes.IndexOf(node) >= 0)
                continue; // already added
            allNodes.Add(node);

            for (int i = 0; i < node.next.Length; ++i)
            {
                // add the children
                pendingNodes.Add(node.next[i]);
            }
        }

        while (allNodes.Count > 0)
        {
            Destroy(allNodes[allNodes.Count - 1].gameObject);
            allNodes.RemoveAt(allNodes.Count - 1);
        }

        startNode = null;
    }

    private AITrackNode CreateAITrackNode(TrackNode node, float widthProp)
    {
        GameObject newNode = new GameObject("AI" + node.name) { transform = { parent = transform, localScale = new Vector3(1, 1, 1), rotation = node.transform.rotation } };
        AITrackNode ret = newNode.AddComponent<AITrackNode>();
        newNode.transform.position = node.transform.position;
        ret.width = node.width * widthProp;

        return ret;
    }

    /// <summary>
    /// Creates the complete set of nodes neccessary to use the generated road from the track (for now this is a tool function used by the pure AI car to have a better model of the world around it)
    /// </summary>
    public void InitRoadGeneration(bool forceRebuild)
    {
        // create associated road if we don't have one
        if((associatedRoad == null || associatedRoad.track != this))
        {
            GameObject roadObj = new GameObject("Road");
            roadObj.transform.parent = null;
            associatedRoad = roadObj.AddComponent<Road>();
        }

        associatedRoad.CreateOrUpdateNodes(this, forceRebuild);
    }

    /// <summary>
    /// Recreates the AI track from the current road generated by the major creationg method. Call the InitRoadGeneration first!
    /// </summary>
    public void RecreateAITrackFromRoad(Road road)
    {
        road.Init(false);

        RoadNode startRoadNode = DestroyAllNodes(road);

        CreateNodesFromRoad(road, startRoadNode);
        CreateLinksFromRoad(road);
        FindLastNode();
        CalculateNodeDistancesAlongTrack();
        CheckTrackValid();

        initialized = true;
    }
    
    private RoadNode DestroyAllNodes(Road road)
    {
        // find the closest node to "us" so we can create our start node
        RoadNode startRoadNode = null;
        if (startNode != null)
        {
            Vector3 pos = startNode.transform.position;
            startRoadNode = road.Nodes[0];
            float minSqrDist = (pos - startRoadNode.transform.position).sqrMagnitude;
            for (int i = 1; i < road.Nodes.Length; ++i)
            {
                RoadNode node = road.Nodes[i];
                Vector3 curr = node.transform.position;
                float sqrDist = (pos - curr).sqrMagnitude;
                if (sqrDist < minSqrDist)
                {
                    minSqrDist = sqrDist;
                    startRoadNode = node;
                }
            }
        }

        // destroy all nodes and links first
        // fix all links first
        links = null;
        startNode = null;
        for (int i = 0; i < nodes.Length; ++i)
        {
            GameObject nodeObj = nodes[i].gameObject;
            nodes[i] = null;
            DestroyImmediate(nodeObj);
        }

        return startRoadNode;
    }

    private void CreateNodesFromRoad(Road road, RoadNode startRoadNode)
    {
        // create the nodes now
        nodes = new AITrackNode[road.Nodes.Length];
        for (int i = 0; i < nodes.Length; ++i)
        {
            // new node
            // recreate the node and links based on the data
            RoadNode roadNode = road.Nodes[i];
            Transform roadNodeTransform = roadNode.transform;
            GameObject nodeObj = new GameObject(string.Format("AITrackNode{0:000}", i));
            Transform nodeTransform = nodeObj.transform;
            nodeTransform.parent = transform;
            nodeTransform.position = roadNodeTransform.position;
            nodeTransform.rotation = roadNodeTransform.rotation;
            nodeTransform.localScale = roadNodeTransform.localScale;
            AITrackNode newNode = nodeObj.AddComponent<AITrackNode>();
            newNode.width = roadNode.width;
            nodes[i] = newNode;

            // store the new node on the road node
            roadNode.node = newNode;

            // set the start node
            if (roadNode == startRoadNode)
                startNode = newNode;
        }
    }

    private void CreateLinksFromRoad(Road road)
    {
        for (int i = 0; i < nodes.Length; ++i)
        {
            // simply fix all references
            RoadNode roadNode = road.Nodes[i];
            AITrackNode aiNode = nodes[i];
            aiNode.next = new AITrackNode[roadNode.NextRoads.Count];
            for (int j = 0; j < roadNode.NextRoads.Count; ++j)
            {
                // set next and prev reference
                AITrackNode next = roadNode.NextRoads[j].next.node;
                aiNode.next[j] = next;
                next.prev.Add(aiNode);
            }
        }

        BuildLinks();
    }

    private void FindLastNode()
    {
        if (startNode.prev.Count > 0)
        {
            lastNode = startNode.prev[0];
        }
        else
        {
            // let's find the last node
            for (int i = nodes.Length - 1; i >= 0; --i)
            {
                AITrackNode nodeTest = nodes[i];
                if (nodeTest.next == null || nodeTest.next.Length == 0)
                {
                    lastNode = nodeTest;
                    break;
                }
            }
        }
    }
}
