using UnityEngine;
using Shared; using Shared.DebugInfo;

using System.Collections.Generic;

/// <summary>
/// Node in the AI driving track route
/// </summary>
public class AITrackNode : DebugRenderObj {
	static public Color NodeColor = new Color(0.1f, 0.4f, 0.8f);
	static public Color TrackColor = new Color(0.1f, 0.2f, 0.8f);
	static public Color CenterColor = new Color(0.8f, 1, 0.8f);
	static public Color RacingLineColor = new Color(0.1f, 0.9f, 0.2f);

	static public bool RenderAITrack = false;

	public readonly Vector3 GizmosCubeSize = new Vector3(2, 2, 2);

	public float width = 20; // width of the preview track to design the AI track

	public float racingLine = 0.5f; // car trajectory from 0 (car to the left) to 1 (car to the right)

	public float maxSpeedKmh = 1000; //maximum speed limit in km/h
	public bool adaptCamToGravity = false; // is this part of the map very different in rotation of the camera due to the gravity
	public float maxLookAheadDist = 150; // distance used by the AI to start slowing down the car and try to slow down before it
	/// <summary>
	/// Throttle is held at full all the way to max speed.
	/// </summary>
	public bool forceFullThrottle = false; //ignore the AI deceleration and keep throttle all the way to the max speed (we need at least the first piece of track of each lap have this to true or the AI won't accelerate)
	public AITrackNode[] next;

	public float chancesAtSkill0 = 1; //how likely is each link to be chosen by AI with skill = 0
	public float chancesAtSkill1 = 1; //how likely is each link to be chosen by AI with skill = 1

	public bool canRespawn = true; //after reseting the position of the car, can it reset again for falling out of the map?

	internal List<AITrackNode> prev = new List<AITrackNode>();
	internal float totalDistanceFromStartLine = -1;
	AITrackSection section;

	Vector3 pos;
	public Vector3 Pos { get { return pos; } }

	Vector3 rightDir;

	List<AITrackLink> prevLinks = new List<AITrackLink>();
	List<AITrackLink> nextLinks = new List<AITrackLink>();
	/// <summary>
	/// These use pos and rightDir cached in Awake, so later transform changes are not reflected
	/// until Awake runs again.
	/// </summary>
	public Vector3 LeftPos { get { return pos - 0.5f * width * rightDir; } }
	public Vector3 RightPos { get { return pos + 0.5f * width * rightDir; } }
	public List<AITrackLink> PrevLinks {  get { return prevLinks; } }
	public List<AITrackLink> NextLinks { get { return nextLinks; } }
	/// <summary>
	/// racingLine 0.5 is the centre. With width 20, a value of 0.75 places the point 5 units to the
	/// right.
	/// </summary>
	public Vector3 RacingLinePos { get { return pos + (racingLine - 0.5f) * width * rightDir; } }
	public AITrackSection OwnerAITrackSection { get { return section; } set { section = value; } }
	public float TotalDistanceFromStartLine { get { return totalDistanceFromStartLine; } }

	bool initialized;
	public bool Initialized { get { return initialized; } }


	void Awake() {
		pos = transform.position;
		rightDir = transform.right;
		initialized = true;
	}

	void OnDrawGizmos () {
		Gizmos.color = NodeColor;
		Gizmos.DrawCube (transform.position, GizmosCubeSize);
	}

	public override void DebugRender() {
		if(!RenderAITrack)
			return;

		// These two lines use the live transform, unlike LeftPos and RightPos.
		DrawHelper.DrawLine(transform.position, transform.position + 0.5f * width * transform.right, TrackColor);
		DrawHelper.DrawLine(transform.position, transform.position - 0.5f * width * transform.right, TrackColor);

		foreach(AITrackNode node in next) {
			DrawHelper.DrawLine(transform.position, node.transform.position, CenterColor);
			DrawHelper.DrawLine(RightPos, node.RightPos, TrackColor);
			DrawHelper.DrawLine(LeftPos, node.LeftPos, TrackColor);
			DrawHelper.DrawLine(RacingLinePos, node.RacingLinePos, RacingLineColor);
		}
	}

	public void DrawNodeWithGizmos() {
		DrawNodeWithGizmos(false);
	}

	public void DrawNodeWithGizmos(bool showName) {
	}

	internal void CalculateTransform() {
		Vector3 upVector = transform.up;
		// Averages the unit directions in from prev nodes and out to next nodes. A node with no
		// neighbours on a side uses its own forward for that side.
		Vector3 lookVector = (prev.Count == 0)? transform.forward : Vector3.zero;
		for(int i = 0; i < prev.Count; i++) {
			Vector3 prevDir = transform.position - prev[i].transform.position;
			prevDir.Normalize();
			lookVector += prevDir;
		}
		lookVector.Normalize();

		Vector3 nextDir = (next.Length == 0)? transform.forward : Vector3.zero;
		for(int i = 0; i < next.Length; i++) {
			Vector3 dir = next[i].transform.position - transform.position;
			dir.Normalize();

			nextDir += dir;
		}
		nextDir.Normalize();

		Vector3 forward = 0.5f * (lookVector + nextDir);
		// When the incoming and outgoing directions cancel out, the current forward is kept so the
		// node does not look at its own position.
		if(forward.sqrMagnitude > 1e-5f) {
			forward.Normalize();
		}
		else {
			forward = transform.forward;
		}
		
		transform.LookAt(transform.position + forward, upVector);
	}

	public void CleanLinks() {
		nextLinks.Clear();
		prevLinks.Clear();
	}

	/// <summary>
	/// Links that do not end at this node are ignored.
	/// </summary>
	public void AddPrevLink(AITrackLink link) {

		if(link.Next != this)
			return;

		prevLinks.Add(link);
	}

	public void AddNextLink(AITrackLink link) {
		if (link.Prev != this)
			return;
		nextLinks.Add (link);
	}

	/// <summary>
	/// Takes the longest route through prev nodes. With no prev nodes it gives 0. Check
	/// CanCalculateDistFromStart first, because -1 marks a node not yet computed.
	/// </summary>
	internal void CalculateDistanceFromStartLine() {
		float totalDist = 0;

		for(int i = 0; i < prev.Count; ++i) {
			float dist = Vector3.Distance(transform.position, prev[i].transform.position);
			float distFromStart = prev[i].totalDistanceFromStartLine + dist;
			totalDist = Mathf.Max(totalDist, distFromStart);
		}

		totalDistanceFromStartLine = totalDist;
	}

	internal bool CanCalculateDistFromStart() {
		bool canCalc = true;
		for(int i = 0; canCalc && i < prev.Count; ++i) {
			canCalc = prev[i].totalDistanceFromStartLine >= 0;
		}

		return canCalc;
	}

	public void CleanNode() {

		if(next == null)
			next = new AITrackNode[0];

		List<AITrackNode> nextList = new List<AITrackNode>(next.Length + 1);
		for(int i = 0; i < next.Length; ++i) {
			AITrackNode nn = next[i];
			if(nn != null) {
				nextList.Add(nn);
			}
		}

		// The array is only reallocated when null entries were dropped.
		if(nextList.Count != next.Length)
			next = nextList.ToArray();
	}

	public void RemoveNextNode(AITrackNode node) {
		List<AITrackNode> nextList = new List<AITrackNode>(next);
		// Iterates backwards so RemoveAt does not skip entries, removing every copy of node.
		for(int i = nextList.Count-1; i >= 0; i--) {
			if(nextList[i] == node) {
				nextList.RemoveAt(i);
			}
		}

		next = nextList.ToArray();
	}

	public void AddNextNode(AITrackNode node) {

		// The duplicate check below then finds node and returns, so it is added once.
		if(next == null) {
			next = new AITrackNode[] {node};
		}

		//check if already contains
		for(int i = 0; i < next.Length; i++) {
			if(next[i] == node)
				return;
		}

		System.Array.Resize<AITrackNode>(ref next, next.Length + 1);
		next[next.Length - 1] = node;
	}

	public void ResetPrevNodes() {

		if(prev == null)
			prev = new List<AITrackNode>();

		prev.Clear();
	}

	/// <summary>
	/// This appends without checking for duplicates, so call ResetPrevNodes beforehand. Null
	/// entries in next would throw, and CleanNode removes them.
	/// </summary>
	public void UpdatePrevNextNodes() {
		if(next == null) {
			next = new AITrackNode[0];
			return;
		}

		for(int i = 0; i < next.Length; i++) {
			next[i].prev.Add(this);
		}
	}

}
