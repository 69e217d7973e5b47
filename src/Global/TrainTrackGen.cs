/*
 * Builds a Bezier spline through a linked chain of TrainTrackNode objects, samples it into a table
 * of cumulative distances, and answers distance-to-position queries. Init generates the spline and
 * then the table, whose last distance becomes SplineLength. FindPosDirAllTrack searches the table
 * from a proportional guess and interpolates between samples, while FindPosAhead resumes from a
 * caller-kept index and evaluates the spline itself.
 */
using Shared.Maths;
using System.Collections.Generic;
using UnityEngine;

public class TrainTrackGen : MonoBehaviour
{
	public TrainTrackNode startNode = null;

	public int numSubdivsPerNode = 100;

	// Get the length of the entire spline
	public float SplineLength
	{
		get
		{
			return splineLength;
		}
	}

	// Return in which state it is
	public bool Initialized
	{
		get
		{
			return movementSpline != null;
		}
	}

	// Get the number of nodes to arrive to return to start again
	public int NumNodes
	{
		get
		{
			if (movementSpline == null)
			{
				return 0;
			}
			return Mathf.RoundToInt(movementSpline.MaxT);
		}
	}

	// Get the spline that controls the track
	public BezierSplineVector3 MovementSpline
	{
		get
		{
			return movementSpline;
		}
	}

	// Save some get positions with a given distance in the track
	private List<DistProgressInfo> progressPoints = new List<DistProgressInfo>();

	// Spline that represents the track
	private BezierSplineVector3 movementSpline = null;

	// Spline length
	private float splineLength = 1.0f;


	// Use this for initialization
	void Start()
	{
		if (!Initialized)
		{
			Init();
		}
	}

	// Update is called once per frame
	void Update()
	{
	}

	void OnDrawGizmos()
	{
		if (startNode != null)
		{
			// Rebuilds the spline on each gizmo draw so node edits show in the scene view; the
			// distance table is not rebuilt here.
			GenerateMovementSpline();
		}

		if (movementSpline != null)
		{
			BezierSplineRender.RenderWithGizmos(movementSpline, Color.white, 10);
		}
	}

	public void Init()
	{
		GenerateMovementSpline();
		GenerateProgressPoints();
	}

	private void GenerateMovementSpline()
	{
		if (startNode == null)
		{
			return;
		}

		movementSpline = new BezierSplineVector3();

		TrainTrackNode curNode = startNode;
		List<BezierSplineVector3.PairPointTangent> points = new List<BezierSplineVector3.PairPointTangent>();
		// go up to first node that is null in the chain
		BezierSplineVector3.PairPointTangent pair;
		pair = new BezierSplineVector3.PairPointTangent();
		int iterFail = 0;
		// Follows next links until the chain returns to startNode, ends at null, or 1000 nodes are
		// read.
		do
		{
			pair.point = curNode.transform.position;
			pair.tangent = curNode.transform.forward * curNode.tangentSize;
			points.Add(pair);
			curNode = curNode.next;
			iterFail++;
		} while (curNode != startNode && curNode != null && iterFail < 1000);
		// need to add last pair from final node (the start is now repeated); an open chain already ends with its final node
		if (curNode != null)
		{
			pair.point = curNode.transform.position;
			pair.tangent = curNode.transform.forward * curNode.tangentSize;
			points.Add(pair);
		}

		movementSpline.Set(points);
	}

	private void GenerateProgressPoints()
	{
		// Uses round(MaxT) times numSubdivsPerNode samples plus the one at t = 0: with MaxT 4 and
		// 100 subdivisions the table holds 401 entries and t steps by 0.01.
		int numPoints = Mathf.RoundToInt(movementSpline.MaxT) * numSubdivsPerNode;
		progressPoints.Clear();
		progressPoints.Capacity = numPoints + 1;

		float dist = 0.0f;

		// add the first point
		{
			Vector3 pos = movementSpline.Get(0.0f);
			DistProgressInfo info = new DistProgressInfo(0.0f, 0.0f, pos);
			progressPoints.Add(info);
		}

		// add the rest
		for (int i = 1; i <= numPoints; ++i)
		{
			float t = movementSpline.MaxT * i / numPoints;
			Vector3 pos = movementSpline.Get(t);

			// Distances are summed straight chords between neighbouring samples.
			float deltaDist = (pos - progressPoints[i - 1].pos).magnitude;
			dist += deltaDist;

			DistProgressInfo info = new DistProgressInfo(t, dist, pos);
			progressPoints.Add(info);
		}

		splineLength = progressPoints[numPoints].dist;
	}

	public void FindPosDirAllTrack(ref float distance, out Vector3 pos, out Vector3 dir)
	{
		if (movementSpline == null)
		{
			Init();
		}

		// fix negative distances
		if (distance < 0.0f)
		{
			// Only one track length is added or removed, and the adjusted value is written back to
			// the caller through ref.
			distance = distance + splineLength;
		}
		else if (distance >= splineLength)
		{
			distance = distance - splineLength;
		}

		// First guess from the distance fraction: 250 of 1000 with 401 entries starts at index
		// 100.
		int progPointIndex = (int)((distance / splineLength) * progressPoints.Count);
		bool found = false;
		int curFailSafe = 0;
		pos = Vector3.zero;
		dir = Vector3.forward;

		if (progPointIndex >= progressPoints.Count - 1)
		{
			progPointIndex = progressPoints.Count - 2;
		}

		// Steps one entry at a time toward the bracketing pair; if 1000 steps pass without one,
		// pos stays zero and dir forward.
		while (!found && curFailSafe < 1000)
		{
			curFailSafe++;
			float ownDist = progressPoints[progPointIndex].dist;
			float nextDist = progressPoints[progPointIndex + 1].dist;
			if (ownDist <= distance && distance <= nextDist)
			{
				found = true;
				float factor = (distance - ownDist) / (nextDist - ownDist);
				Vector3 holder = progressPoints[progPointIndex].pos;
				Vector3 nextHolder = progressPoints[progPointIndex + 1].pos;
				// Position and direction come from the straight chord between the two samples, not
				// from the spline.
				pos = Vector3.Lerp(holder, nextHolder, factor);

				dir = nextHolder - holder;
				dir.Normalize();
			}
			else
			{
				if (ownDist > distance)
				{
					progPointIndex--;
				}
				else
				{
					progPointIndex++;
				}
			}
		}
	}

	public void FindPosAhead(float distance, ref float t, ref int index, out Vector3 pos, out Vector3 dir)
	{
		pos = Vector3.zero;
		dir = Vector3.forward;
		if (movementSpline == null || progressPoints == null || splineLength <= 0.0f)
		{
			return;
		}

		// fix negative distances
		while (distance < 0.0f)
		{
			distance += splineLength;
		}
		distance %= splineLength;

		if (index < 0)
		{
			index = 0;
		}
		if (index >= progressPoints.Count - 1)
		{
			index = progressPoints.Count - 2;
		}

		bool found = false;
		DistProgressInfo curPoint = progressPoints[index];
		DistProgressInfo nextPoint = progressPoints[index + 1];
		// The search only moves forward from the given index and wraps to 0 at the last pair, so
		// passing back the previous call's index keeps the walk short when distance increases
		// between calls.
		while (!found)
		{
			found = curPoint.dist <= distance && distance <= nextPoint.dist;
			if (!found)
			{
				index++;
				if (index >= progressPoints.Count - 1)
				{
					index = 0;
				}
				curPoint = progressPoints[index];
				nextPoint = progressPoints[index + 1];
			}
		}

		float localFactor = (distance - curPoint.dist) / (nextPoint.dist - curPoint.dist);
		// Maps the distance to a spline parameter between the two samples' t values, then
		// evaluates position and tangent on the spline.
		t = Mathf.Lerp(curPoint.t, nextPoint.t, localFactor);
		pos = movementSpline.Get(t);
		dir = movementSpline.GetTangent(t);
	}

	/// <summary>
	/// One table sample: spline parameter, cumulative distance from the start, and sampled
	/// position.
	/// </summary>
	public struct DistProgressInfo
	{
		public float t;
		public float dist;
		public Vector3 pos;

		public DistProgressInfo(float t, float dist, Vector3 pos)
		{
			this.t = t;
			this.dist = dist;
			this.pos = pos;
		}
	}
}
