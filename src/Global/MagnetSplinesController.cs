/*
 * Draws a set of animated Bezier splines from a car to the object a magnet holds. Each renderer
 * owns one spline; Init, reached through Reset, builds the splines once along with random
 * per-spline axes and noise offsets. While an object is set, Update rebuilds every spline each
 * frame, with start and end directions wobbled by Perlin noise. GrabbedObj turns the renderers on
 * and off, and SplineProp passes a fill proportion to all of them.
 */
using System.Collections.Generic;
using UnityEngine;

using Shared;
using Shared.Maths;
using Vehicle;
using System;

public class MagnetSplinesController : PooledObject {
	public SplineRenderer[]	splineRenderers;
	public float[]			noiseIniOffset;		// Artist tool to use concrete sequences instead of random ones
	
	public Vector3	defaultIniOffset  = new Vector3(0, 0.75f, 0);
	public Vector3	localIniDir		  = new Vector3(0, 1,     0);
	public float	maxDistForSingleSpline = 10;
	public float	maxAngleOffsetDegs = 10;
	public float	noiseScale		  = 1;
	public float	noiseScaleDirSize  = 0.25f;
	public float	noiseYScale		  = 10;
	public float	minDirSizeFactor   = 0.25f;
	public float	maxDirSizeFactor   = 0.30f;

	RaceCar							   car;
	Transform						   grabbedObj;
	float							   splineProp = 1;
	BezierSplineVector3[]				  splines;
	/// <summary>
	/// Scratch list reused by CreateSpline, so rebuilding splines every frame does not allocate a
	/// new list.
	/// </summary>
	List<BezierSpline<Vector3>.PairPointTangent> splinePts = new List<BezierSpline<Vector3>.PairPointTangent>();

	/// <summary>
	/// Per-spline random state; offsetAngle advances each frame, and the other fields are set only
	/// in Init.
	/// </summary>
	public struct RandomSplineInfo {
		public Vector3 iniAxis;
		public Vector3 endAxis;
		public float   offsetAngle;
		public float   offsetDirSize;
	};

	List<RandomSplineInfo> randomInfo = new List<RandomSplineInfo>();

	public RaceCar Car {
		get { return car; }
		set { car = value; }
	}

	public Transform GrabbedObj {
		get { return grabbedObj; }
		// A non-null value hands renderer i splines[i], which exists only after Init has run
		// through Reset.
		set {
			grabbedObj = value;
			if (grabbedObj == null) {
				for (int i = 0; i < splineRenderers.Length; ++i) {
					splineRenderers[i].Spline = null;
					splineRenderers[i].gameObject.SetActive(false);
				}
			} else {
				for (int i = 0; i < splineRenderers.Length; ++i) {
					splineRenderers[i].Spline = splines[i];
					splineRenderers[i].gameObject.SetActive(true);
				}
			}
		}
	}
	public float SplineProp {
		get { return splineProp; }
		set {
			splineProp = value;
			foreach(SplineRenderer splineRenderer in splineRenderers) {
				splineRenderer.SplineProp = value;
			}
		}
	}
	void Update () {
		if (grabbedObj != null) {
			float dt = Time.deltaTime;
			for (int i = 0; i < splines.Length; ++i) {
				Vector3 iniPos, iniDir, finalPos, finalDir;
				GenerateSplineInfo(dt, i, out iniPos, out iniDir, out finalPos, out finalDir);
				CreateSpline	  (i, splines[i], iniPos, iniDir, finalPos, finalDir);
			}
		}
	}

	private void Init() {
		// Returning early keeps a pooled instance's splines and random values across resets.
		if (splines != null)
			return;

		splines  = new BezierSplineVector3[splineRenderers.Length];
		randomInfo = new List<RandomSplineInfo>(splineRenderers.Length);

		// Random angle offset as well, generate an initial up direction, and then choose a random offset for the perlin noise
		for (int i = 0; i < splines.Length; ++i) {
			splines[i] = new BezierSplineVector3();
			splineRenderers[i].Spline = splines[i];

			RandomSplineInfo info  = new RandomSplineInfo();
			info.iniAxis		   = UnityEngine.Random.onUnitSphere;
			info.endAxis		   = UnityEngine.Random.onUnitSphere;
			// When the artist array has an entry for this index, it seeds both noise offsets;
			// otherwise each one is drawn at random.
			info.offsetAngle	   = noiseIniOffset.Length > i ? noiseIniOffset[i] : UnityEngine.Random.Range(0, noiseScale);
			info.offsetDirSize	   = noiseIniOffset.Length > i ? noiseIniOffset[i] : UnityEngine.Random.Range(0, noiseScaleDirSize);
			randomInfo.Add(info);
		}
	}

	public override void Reset() {
		Init();
		car		 = null;
		grabbedObj  = null;
	}

	void GenerateSplineInfo(float dt, int index, out Vector3 iniPos, out Vector3 iniDir, out Vector3 finalPos, out Vector3 finalDir) {
		iniDir	   = car.transform.TransformDirection(localIniDir.normalized);
		iniPos	   = car.transform.TransformPoint(defaultIniOffset);
		finalPos	  = grabbedObj.position;
		// Each component of the object-to-car direction is multiplied by its own absolute value
		// before normalizing, which favors the dominant axis: (3, 1, 0) becomes (9, 1, 0), about
		// (0.994, 0.110, 0).
		finalDir	  = car.transform.position - grabbedObj.position;
		finalDir.x   *= Mathf.Abs(finalDir.x);
		finalDir.y   *= Mathf.Abs(finalDir.y);
		finalDir.z   *= Mathf.Abs(finalDir.z);
		finalDir.Normalize();

		RandomSplineInfo randomSplineInfo	= randomInfo[index];
		// Advancing offsetAngle scrolls through the noise so the angle drifts smoothly. The struct
		// is a copy, so it is written back to the list afterwards.
		randomSplineInfo.offsetAngle		+= dt * noiseScale;
		// Noise near 0.5 maps to zero and the result spans about ±maxAngleOffsetDegs; noise 0.75
		// with the default 10 gives 2 × 0.25 × 10 = 5 degrees.
		float	yaw			 = 2.0f * (Mathf.PerlinNoise(randomSplineInfo.offsetAngle, 0)				- 0.5f ) * maxAngleOffsetDegs;
		float	pitch		 = 2.0f * (Mathf.PerlinNoise(randomSplineInfo.offsetAngle, 1.0f * noiseYScale) - 0.5f ) * maxAngleOffsetDegs;
		randomInfo[index]	 = randomSplineInfo;

		Quaternion yawRot	 = Quaternion.AngleAxis(yaw, randomSplineInfo.iniAxis);
		Quaternion pitchRot	 = Quaternion.AngleAxis(pitch, randomSplineInfo.endAxis);
		// Both directions turn by the same yaw about the spline's own random axis.
		iniDir			    = yawRot * iniDir;
		finalDir		    = yawRot * finalDir;
	}

	void CreateSpline(int index, BezierSplineVector3 spline, Vector3 iniPos, Vector3 iniDir, Vector3 finalPos, Vector3 finalDir) {
		if (spline == null) {
			return;	
		}

		splinePts.Clear();
		float				dist	 = (finalPos - iniPos).magnitude;
		RandomSplineInfo	info	 = randomInfo[index];
		// offsetDirSize is set only in Init, so each spline keeps fixed tangent factors. With the
		// defaults, tangents span 25% to 30% of the endpoint distance; a distance of 8 and noise
		// of 0.5 give 0.275 × 8 = 2.2.
		float				iniF	 = Mathf.PerlinNoise(info.offsetDirSize, 2.0f*noiseYScale);
		float				finalF   = Mathf.PerlinNoise(info.offsetDirSize, 3.0f*noiseYScale);
		float				iniLen	 = Mathf.Lerp(minDirSizeFactor, maxDirSizeFactor, iniF)	 * dist;
		float				finalLen = Mathf.Lerp(minDirSizeFactor, maxDirSizeFactor, finalF) * dist;

		splinePts.Add(new BezierSpline<Vector3>.PairPointTangent(iniPos,   iniLen*iniDir));		// Already multiplied this value by dist, which is precalculated
		// The end tangent is the negated finalDir scaled by finalLen.
		splinePts.Add(new BezierSpline<Vector3>.PairPointTangent(finalPos, -finalLen*finalDir));
		spline.Set(splinePts);
	}
}
