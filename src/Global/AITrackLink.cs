/*
 * Represents one directed edge between two track nodes as a quadrilateral in the XZ plane, built
 * from each node's left and right edge points. The constructor caches these corners, the widths
 * and an OBB. UV uses x across the track (0 at the left edge, 1 at the right) and y along it (0 at
 * prev, 1 at next). GetUV and GetPoint convert between world positions and UV. MoveForward and
 * MoveBackward step a UV position across linked edges, and the remaining members interpolate
 * per-node settings by the along-track fraction.
 */
using UnityEngine;

using System.Collections.Generic;

/// <summary>
/// Graph link between AI track nodes
/// </summary>
public class AITrackLink {
	AITrackNode prev;
	AITrackNode next;
	float length;

	float iniSizeU = 1;
	float endSizeU = 1;

	/// <summary>
	/// Corners are captured once at construction, so later node moves are not reflected here,
	/// although GetUV reads the nodes' live edge positions.
	/// </summary>
	Vector2 prevLeft;
	Vector2 prevRight;
	Vector2 nextLeft;
	Vector2 nextRight;

	Shared.Maths.OBB2D linkOBB;

	public AITrackNode Prev { get { return prev; } }
	public AITrackNode Next { get { return next; } }
	public float Length { get { return length; } }

	public Vector3 PrevPos { get { return prev.Pos; } }
	public Vector3 NextPos { get { return next.Pos; } }
	public List<AITrackLink> PrevLinks  { get { return Prev.PrevLinks;} }
	public List<AITrackLink> NextLinks  { get { return Next.NextLinks;} }
	public Vector3 DirectionNormalized	{ get { return (NextPos - PrevPos).normalized;} }
	public Vector3 RacingLineDirection	{ get {
			Vector3 pRacingLine = prev.RacingLinePos;
			// Not normalized: its length is the distance between the two racing-line points.
			return next.RacingLinePos - pRacingLine; } }
	public Vector3 RacingLineDirectionNormalized	{ get{ return RacingLineDirection.normalized;} }
	/// <summary>
	/// Link choice chances come only from the destination node.
	/// </summary>
	public float ChancesAtSkill0 { get { return next.chancesAtSkill0; } }
	public float ChancesAtSkill1 { get { return next.chancesAtSkill1; } }
	public bool AdaptCameraToGravity { get { return prev.adaptCamToGravity || next.adaptCamToGravity; } }
	public bool ForceFullThrottle { get { return prev.forceFullThrottle || next.forceFullThrottle; } }
	public float IniSizeU { get { return iniSizeU; } }
	public float EndSizeU { get { return endSizeU; } }
	public float HeightDiff { get { return next.transform.position.y - prev.transform.position.y; } }
	public float Gradient { get { return HeightDiff / length; } }


	public AITrackLink(AITrackNode prev, AITrackNode next) {
		this.prev = prev;
		this.next = next;
		this.length = Vector3.Distance(prev.transform.position, next.transform.position);


		prevLeft = new Vector2(prev.LeftPos.x, prev.LeftPos.z);
		prevRight = new Vector2(prev.RightPos.x, prev.RightPos.z);

		nextLeft = new Vector2(next.LeftPos.x, next.LeftPos.z);
		nextRight = new Vector2(next.RightPos.x, next.RightPos.z);

		iniSizeU = (prevRight - prevLeft).magnitude;
		endSizeU = (nextRight - nextLeft).magnitude;

		linkOBB = new Shared.Maths.OBB2D(prevLeft, prevRight, nextRight, nextLeft);
	}

	public void DebugRender() {

		Color trackColor = new Color(0.2f, 1, 0.75f);
		Color racingLineColor = new Color(0.8f, 0.9f, 0.15f);
		Color connectionColor = new Color(0.75f, 0.2f, 0.9f);

		Vector3 prevPos = PrevPos + new Vector3(0, 0.5f, 0);
		Vector3 nextPos = NextPos + new Vector3(0, 0.5f, 0);

		Shared.DebugInfo.DrawHelper.DrawLine(prevPos, nextPos, trackColor);

		Vector3 pLeft = new Vector3(prevLeft.x, prevPos.y + 0.5f, prevLeft.y);
		Vector3 pRight = new Vector3(prevRight.x, prevPos.y + 0.5f, prevRight.y);
		Vector3 nLeft = new Vector3(nextLeft.x, nextPos.y + 0.5f, nextLeft.y);
		Vector3 nRight = new Vector3(nextRight.x, nextPos.y + 0.5f, nextRight.y);

		Vector3 pRacingLine = prev.RacingLinePos;
		Vector3 nRacingLine = next.RacingLinePos;

		Shared.DebugInfo.DrawHelper.DrawLine(pLeft, nLeft, racingLineColor);
		Shared.DebugInfo.DrawHelper.DrawLine(pRight, nRight, racingLineColor);
		Shared.DebugInfo.DrawHelper.DrawLine(pLeft, pRight, racingLineColor);

		Shared.DebugInfo.DrawHelper.DrawLine(pRacingLine, nRacingLine, connectionColor);	
	}

	public Vector2 GetUV(Vector3 point) {

		Vector3 prevLeftPos = prev.LeftPos;
		Vector3 delLeft = next.LeftPos - prevLeftPos;
		Vector3 prevRightPos = prev.RightPos;
		Vector3 delRight = next.RightPos - prevRightPos;

		//normalize
		float dLeftMag = delLeft.magnitude;
		delLeft *= 1f / dLeftMag;
		float dRightMag = delRight.magnitude;
		delRight *= 1f / dRightMag;

		float uLeft = Vector3.Dot(point - prevLeftPos, delLeft) / dLeftMag;
		float uRight = Vector3.Dot(point - prevRightPos, delRight) / dRightMag;

		Vector3 ptProjLeft = prevLeftPos + uLeft * dLeftMag * delLeft;

		// Across-track vector between the point's projections onto the left and right edges; its
		// length is the local track width.
		Vector3 dTrack = (prevRightPos + uRight * dRightMag * delRight - ptProjLeft);
		float dTrackMag = dTrack.magnitude;

		dTrack *= 1f / dTrackMag;

		float distToTrack = Vector3.Dot(point - ptProjLeft, dTrack) / dTrackMag;
		float vTrack = Mathf.Clamp01(distToTrack);

		// The along-track value is blended between the two edge projections by how far across the
		// point sits. A point at the middle of the left edge gives uLeft 0.5 and across 0,
		// returning (0, 0.5).
		float u = Mathf.Lerp(uLeft, uRight, vTrack);

		// Degenerate zero-length edges divide by zero and yield NaN; the fallback puts the point
		// at the middle of the start edge.
		if (float.IsNaN(distToTrack) || float.IsNaN(distToTrack)) {
			Debug.LogWarning("Error! Invalid UV position calculated!");
			distToTrack = 0.5f;
			u = 0;
		}

		// The across value is returned unclamped, so points outside the edges give x below 0 or
		// above 1.
		return new Vector2(distToTrack, u);
	}

	public Vector3 GetPoint(Vector2 uv) {
		Vector2 left = Vector2.Lerp(prevLeft, nextLeft, uv.y);
		Vector2 right = Vector2.Lerp(prevRight, nextRight, uv.y);

		Vector2 point = Vector2.Lerp(left, right, uv.x);
		// Height comes from the node centres, not from the edge points.
		float y = Mathf.Lerp(PrevPos.y, NextPos.y, uv.y);

		return new Vector3(point.x, y, point.y);
	}

	public bool PointInLink(Vector3 pos) {
		Vector2 pt = new Vector2(pos.x, pos.z);
		float verticalOffset = 1e6f;
		// Casts a long segment toward +Z from the point and counts how many borders it crosses.
		Shared.Maths.Line2D raycast = new Shared.Maths.Line2D(pt, new Vector2(pt.x, pt.y + verticalOffset));

		Shared.Maths.Line2D[] borders = new Shared.Maths.Line2D[] {
			new Shared.Maths.Line2D(prevLeft, nextLeft),
			new Shared.Maths.Line2D(nextLeft, nextRight),
			new Shared.Maths.Line2D(nextRight, prevRight),
			new Shared.Maths.Line2D(prevRight, prevLeft)
		};

		float t0, t1;
		Vector2 intPt;
		int intersections = 0;
		foreach(Shared.Maths.Line2D border in borders) {
			bool hasIntersection = Shared.Maths.Line2D.IntersectVerticalSegments(raycast, border, out t0, out t1, out intPt);
			if(hasIntersection) {
				intersections++;
				//if raycasting intersects with any corner, point is inside the link
				if(t1 < 1e-5f || t1 > 0.99999f) {
					Logger.Log(LogChannels.AI, "found a corner intersection: " + t1);
					return true;
				}
			}
		}

		//point inside the link if it crosses only one border
		return intersections == 1;
	}

	public float DistanceToLinkCenterLine(Vector3 pos) {
		Vector2 startPt = new Vector2(PrevPos.x, PrevPos.z);
		Vector2 endPt = new Vector2(NextPos.x, NextPos.z);
		Shared.Maths.Line2D line = new Shared.Maths.Line2D(startPt, endPt);

		// Distance is measured in XZ only, to the segment between the node centres.
		return line.MinDistanceSegmentToPoint(new Vector2(pos.x, pos.z));
	}

	public float GetRacingLineU(float v) {
		float pRacingLine = prev.racingLine;
		float nRacingLine = next.racingLine;
		return Mathf.Lerp(pRacingLine, nRacingLine, v);
	}

	public Vector3 GetRacingLinePos(float v) {
		Vector3 pRacingLine = prev.RacingLinePos;
		Vector3 nRacingLine = next.RacingLinePos;
		return Vector3.Lerp(pRacingLine, nRacingLine, v);
	}

	public bool CanRespawn(float v) {
		// Each half of the link uses the nearer node's setting.
		if(v <= 0.5f)
			return prev.canRespawn;
		return next.canRespawn;
	}
	
	public float GetMaxSpeed(float v) {
		return Mathf.Lerp(prev.maxSpeedKmh, next.maxSpeedKmh, v);
	}

	public float GetMaxLookAheadDist(float v) {
		return Mathf.Lerp(prev.maxLookAheadDist, next.maxLookAheadDist, v);
	}

	public bool IntersectOBB2D(Shared.Maths.OBB2D obb) {
		return Shared.Maths.OBB2D.Intersect(obb, linkOBB);
	}
	public float GetTotalDistanceFromStart(float v) {

		float totalDist;
		float t = Mathf.Clamp01(v);

		// When next is not farther than prev, the link crosses the start line, so the end of the
		// lap is used instead. With prev at 980, a track of 1000 and v 0.5, the result is 990.
		if(prev.totalDistanceFromStartLine < next.totalDistanceFromStartLine)
			totalDist = Mathf.Lerp(prev.totalDistanceFromStartLine, next.totalDistanceFromStartLine, t);
		else {
			float endDist = next.OwnerAITrackSection.TotalTrackDistance;
			totalDist = Mathf.Lerp(prev.totalDistanceFromStartLine, endDist, t);
		}

		return totalDist;
	}

	public float GetLinkChancesBasedOnSkill(float skill) {
		return Mathf.Lerp(ChancesAtSkill0, ChancesAtSkill1, skill);
	}

	public static void MoveForward(ref AITrackLink link, ref Vector2 uv, float distance, AIPlayer player) {

		// Remaining length from the current position to the link's end; uv.x is left unchanged
		// throughout.
		float rest = (1 - uv.y) * link.length;

		// Example: with length 10, uv.y 0.8 and distance 5, the remaining length is 2, so the
		// position moves to the chosen next link with 3 left. A distance equal to the remaining
		// length also advances, ending at uv.y 0.
		if(distance < rest) {
			float duv = distance / link.length;
			uv.y += duv;
			return;
		}

		if(player != null) {
			// The player picks among branches; without a player, the first next link is always
			// taken.
			link = player.PickNextLink(link, link.NextLinks);
		}
		else {
			link = link.NextLinks[0];
		}

		uv.y = 0;

		distance -= rest;

		MoveForward(ref link, ref uv, distance, player);
	}

	public static void MoveBackward(ref AITrackLink link, ref Vector2 uv, float distance, SelectNextLinkDelegate nextLinkDel) {

		// Backward stepping mirrors MoveForward, landing at uv.y 1 (the end) of the
		// delegate-chosen previous link.
		float rest = (uv.y) * link.length;

		if(distance < rest) {
			float duv = distance / link.length;
			uv.y -= duv;
			return;
		}

		link = nextLinkDel(link.PrevLinks);
		uv.y = 1;

		distance -= rest;

		MoveBackward(ref link, ref uv, distance, nextLinkDel);
	}
}
