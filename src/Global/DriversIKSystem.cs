/*
 * Solves arm IK for every registered driver in one Burst-compiled parallel job each frame. Update
 * copies each driver's shoulder position, bone lengths and hand target into fresh native arrays
 * and schedules HandsIKJob. LateUpdate completes the job, hands the three rotations per arm back
 * to each driver, has the driver apply them and frees the arrays. One instance is kept in a static
 * field, found or made by Create, and kept across scene loads; CalculateIK is the same solver on
 * managed types, used by DriverIKController.DoIKCalcs.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utility;

public class DriversIKSystem : MonoBehaviour
{
	/// <summary>
	/// Static singleton; Start destroys the GameObject of any later duplicate.
	/// </summary>
	private static DriversIKSystem instance;
	List<DriverIKController> drivers = new List<DriverIKController>(8);

	bool initialized;
	/// <summary>
	/// Driver count captured at scheduling; it bounds the copy-back loop in FinishDriversIK.
	/// </summary>
	int numDriversStartedJob = 0;

	// inputs for job
	NativeArray<float3> shoulderPositions;
	NativeArray<float> bone0Lengths;
	NativeArray<float> bone1Lengths;
	NativeArray<float> upMultipliers;
	NativeArray<float3> targetPositions;
	NativeArray<quaternion> targetRots;
	NativeArray<float3> targetRights;

	//outputs from job
	NativeArray<quaternion> bone0Rots;
	NativeArray<quaternion> bone1Rots;
	NativeArray<quaternion> bone2Rots;

	JobHandle handsIKJobHandle;
	List<DriverIKController> jobDrivers = new List<DriverIKController>(8);

	public static DriversIKSystem Instance
	{
		get { return instance; }
	}

	/// <summary>
	/// Reuses a system already in the scene before creating one. Only a newly created system is
	/// initialised here; an existing scene one initialises in its own Start.
	/// </summary>
	public static DriversIKSystem Create()
	{
		if (instance == null)
		{
			instance = FindObjectOfType<DriversIKSystem>();
			if (instance == null)
			{
				GameObject obj = new GameObject("Driver IK System");
				instance = obj.AddComponent<DriversIKSystem>();
				instance.Init();
			}
		}

		return instance;
	}

	public bool Initialized
	{
		get { return initialized; }
	}

	private void Start()
	{
		if (instance != null && instance != this)
		{
			Destroy(gameObject);
			return;
		}

		instance = this;

		DontDestroyOnLoad(gameObject);

		Init();
	}

	private void OnDestroy()
	{
		if (shoulderPositions.IsCreated)
			shoulderPositions.Dispose();
		if (bone0Lengths.IsCreated)
			bone0Lengths.Dispose();
		if (bone1Lengths.IsCreated)
			bone1Lengths.Dispose();
		if (upMultipliers.IsCreated)
			upMultipliers.Dispose();
		if (targetPositions.IsCreated)
			targetPositions.Dispose();
		if (targetRots.IsCreated)
			targetRots.Dispose();
		if (targetRights.IsCreated)
			targetRights.Dispose();
		if (bone0Rots.IsCreated)
			bone0Rots.Dispose();
		if (bone1Rots.IsCreated)
			bone1Rots.Dispose();
		if (bone2Rots.IsCreated)
			bone2Rots.Dispose();
	}

	void Update()
	{
		// start hand ik job
		if (drivers.Count > 0)
		{
			jobDrivers = drivers;
			numDriversStartedJob = drivers.Count;
			// Two slots per driver, with the left hand at 2*i and the right at 2*i+1. For example,
			// 3 drivers give 6 slots, and driver 1's right hand is in slot 3.
			int jobLength = 2 * drivers.Count; // left hand and right hand
			// all lists must be parallel to each other
			shoulderPositions = new NativeArray<float3>(jobLength, Allocator.TempJob);
			bone0Lengths = new NativeArray<float>(jobLength, Allocator.TempJob);
			bone1Lengths = new NativeArray<float>(jobLength, Allocator.TempJob);
			upMultipliers = new NativeArray<float>(jobLength, Allocator.TempJob);
			targetPositions = new NativeArray<float3>(jobLength, Allocator.TempJob);
			targetRots = new NativeArray<quaternion>(jobLength, Allocator.TempJob);
			targetRights = new NativeArray<float3>(jobLength, Allocator.TempJob);

			// Output arrays hold one rotation per slot. Like the inputs, they use TempJob and are
			// disposed in FinishDriversIK later in the same frame.
			bone0Rots = new NativeArray<quaternion>(jobLength, Allocator.TempJob);
			bone1Rots = new NativeArray<quaternion>(jobLength, Allocator.TempJob);
			bone2Rots = new NativeArray<quaternion>(jobLength, Allocator.TempJob);


			for (int i = 0; i < numDriversStartedJob; i++)
			{
				DriverIKController driver = drivers[i];

				//assumes left hand at index 2*i, and right hand at index 2*i+1

				shoulderPositions[2 * i] = driver.LeftShoulderBone.position;
				shoulderPositions[2 * i + 1] = driver.RightShoulderBone.position;

				bone0Lengths[2 * i] = driver.LeftBone0Length;
				bone0Lengths[2 * i + 1] = driver.RightBone0Length;

				bone1Lengths[2 * i] = driver.LeftBone1Length;
				bone1Lengths[2 * i + 1] = driver.RightBone1Length;

				// Same +1/-1 convention as DriverIKController.DoIKCalcs, mirroring the elbow
				// offset between the arms.
				upMultipliers[2 * i] = 1;
				upMultipliers[2 * i + 1] = -1;

				targetPositions[2 * i] = driver.leftHandTarget.position;
				targetPositions[2 * i + 1] = driver.rightHandTarget.position;

				targetRots[2 * i] = driver.leftHandTarget.rotation;
				targetRots[2 * i + 1] = driver.rightHandTarget.rotation;

				targetRights[2 * i] = driver.leftHandTarget.right;
				targetRights[2 * i + 1] = driver.rightHandTarget.right;
			}



			HandsIKJob job = new HandsIKJob
			{
				shoulderPositions = shoulderPositions,
				bone0Lengths = bone0Lengths,
				bone1Lengths = bone1Lengths,
				upMultipliers = upMultipliers,
				targetPositions = targetPositions,
				targetRots = targetRots,
				targetRights = targetRights,
				rotsBone0 = bone0Rots,
				rotsBone1 = bone1Rots,
				rotsBone2 = bone2Rots,
			};

			// Four indices per batch. The handle is completed in LateUpdate, so the job can run
			// while the frame's other Update calls proceed.
			handsIKJobHandle = job.Schedule(jobLength, 4);
		}
	}

	private void LateUpdate()
	{
		// Unity evaluates animation between Update and LateUpdate, so rotations written here
		// override the Animator's pose for this frame.
		FinishDriversIK();
	}

	private void Init()
	{
		if (initialized)
			return;

		initialized = true;
	}

	public void RegisterDriver(DriverIKController driver)
	{
		if (!drivers.Contains(driver))
			drivers.Add(driver);
	}

	public void UnregisterDriver(DriverIKController driver)
	{
		drivers.Remove(driver);
	}

	private void FinishDriversIK()
	{
		if (numDriversStartedJob > 0 && bone0Rots.IsCreated)
		{
			// finish the getting pose job
			handsIKJobHandle.Complete();

			// apply hand ik job's results to drivers
			int minNumDrivers = Mathf.Min(jobDrivers.Count, numDriversStartedJob);
			// Bounded by both counts, so no slot past those filled at scheduling, and no driver
			// past the list's end, is touched.
			for (int i = 0; i < minNumDrivers; i++)
			{
				// The getters return each driver's own arrays, which are filled in place.
				// Assigning them back through the setters marks them valid before DoUpdateIKBones
				// applies them.
				Quaternion[] l = jobDrivers[i].LeftBonesRots;
				Quaternion[] r = jobDrivers[i].RightBonesRots;

				l[0] = bone0Rots[2 * i];
				l[1] = bone1Rots[2 * i];
				l[2] = bone2Rots[2 * i];

				r[0] = bone0Rots[2 * i + 1];
				r[1] = bone1Rots[2 * i + 1];
				r[2] = bone2Rots[2 * i + 1];

				jobDrivers[i].LeftBonesRots = l;
				jobDrivers[i].RightBonesRots = r;

				jobDrivers[i].DoUpdateIKBones();
			}


			//clean up
			shoulderPositions.Dispose();
			bone0Lengths.Dispose();
			bone1Lengths.Dispose();
			upMultipliers.Dispose();
			targetPositions.Dispose();
			targetRots.Dispose();
			targetRights.Dispose();
			bone0Rots.Dispose();
			bone1Rots.Dispose();
			bone2Rots.Dispose();
		}
	}

	/// <summary>
	/// Managed twin of HandsIKJob.Execute. It writes world rotations for shoulder, elbow and hand
	/// into rots[0..2], so rots needs at least three entries. The bend plane comes from the
	/// shoulder-to-target direction and the target's right vector, made perpendicular to each other
	/// by two cross products.
	/// </summary>
	public static void CalculateIK(Vector3 shoulderPos, float bone0Length, float bone1Length, float upMultiplier, Transform target, Quaternion[] rots)
	{
		Vector3 targetPos = target.position;
		Vector3 shoulderToHand = targetPos - shoulderPos;

		float dist = shoulderToHand.magnitude;
		shoulderToHand *= 1 / dist; // normalize


		float armLength = bone0Length + bone1Length;
		Vector3 arc0X = shoulderToHand; // +x axis of shoulder dir
		Vector3 arc0Right = target.right;

		Vector3 arc0Z = Vector3.Cross(arc0Right, arc0X);
		arc0Z.Normalize();
		arc0Right = Vector3.Cross(arc0X, arc0Z);
		arc0Right.Normalize();

		// hipFactor = dist / armLength is the upper arm's share along the target line. For
		// example, dist 0.45 with bones 0.3 + 0.3 gives 0.75 along the line and sqrt(1 - 0.5625) ≈
		// 0.66 sideways, with upMultiplier choosing the side. Out of reach it clamps to 1 and the
		// arm points straight at the target.
		float hipFactor = Mathf.Min(dist / armLength, 1); // 1 if fully extended
		float otherLengthFactor = Mathf.Sqrt(1 - hipFactor * hipFactor);
		Vector3 arc0DirRight = hipFactor * arc0X - upMultiplier * otherLengthFactor * arc0Right; // the shoulder to elbow dir

		Vector3 arc0Y = Vector3.Cross(arc0DirRight, arc0Right);
		arc0Y.Normalize();
		// The bone's local Y points along the upper arm and its forward points along -arc0Y,
		// perpendicular to the bend plane.
		Quaternion rot0 = Quaternion.LookRotation(-arc0Y, arc0DirRight);
		rots[0] = rot0;

		Vector3 elbow = shoulderPos + arc0DirRight * bone0Length;
		// The forearm aims from the computed elbow straight at the target.
		Vector3 arc1X = (targetPos - elbow).normalized; // +x axis of elbow dir
		arc0Y = Vector3.Cross(arc1X, arc0Right);
		arc0Y.Normalize();
		Quaternion rot1 = Quaternion.LookRotation(-arc0Y, arc1X);
		rots[1] = rot1;

		// The hand takes the target's world rotation unchanged.
		Quaternion rot2 = target.rotation;
		rots[2] = rot2;
	}

	[BurstCompile]
	public struct HandsIKJob : IJobParallelFor
	{
		[ReadOnly] public NativeArray<float3> shoulderPositions; // left hand at index 2*i, right hand at 2*i+1
		[ReadOnly] public NativeArray<float> bone0Lengths;
		[ReadOnly] public NativeArray<float> bone1Lengths;
		[ReadOnly] public NativeArray<float> upMultipliers;
		[ReadOnly] public NativeArray<float3> targetPositions;
		[ReadOnly] public NativeArray<quaternion> targetRots;
		[ReadOnly] public NativeArray<float3> targetRights;

		public NativeArray<quaternion> rotsBone0;
		public NativeArray<quaternion> rotsBone1;
		public NativeArray<quaternion> rotsBone2;

		public void Execute(int i)
		{
			float3 targetPos = targetPositions[i];
			float3 shoulderPos = shoulderPositions[i];
			float3 shoulderToHand = targetPos - shoulderPos;

			float dist = math.length(shoulderToHand);
			shoulderToHand *= 1 / dist; // normalize


			float bone0Length = bone0Lengths[i];
			float armLength = bone0Length + bone1Lengths[i];
			float3 arc0X = shoulderToHand; // +x axis of shoulder dir
			float3 arc0Right = targetRights[i];

			float3 arc0Z = math.cross(arc0Right, arc0X);
			arc0Z = math.normalize(arc0Z);
			arc0Right = math.cross(arc0X, arc0Z);
			arc0Right = math.normalize(arc0Right);


			float hipFactor = math.min(dist / armLength, 1); // 1 if fully extended
			float otherLengthFactor = math.sqrt(1 - hipFactor * hipFactor);
			float3 arc0DirRight = hipFactor * arc0X - upMultipliers[i] * otherLengthFactor * arc0Right; // the shoulder to elbow dir

			arc0Z = math.normalize(Vector3.Cross(arc0DirRight, arc0Right));

			quaternion rot0 = quaternion.LookRotation(-arc0Z, arc0DirRight);
			rotsBone0[i] = rot0;

			float3 elbow = shoulderPos + arc0DirRight * bone0Length;
			float3 arc1X = math.normalize(targetPos - elbow); // +x axis of elbow dir
			arc0Z = math.cross(arc1X, arc0Right);
			arc0Z = math.normalize(arc0Z);
			quaternion rot1 = quaternion.LookRotation(-arc0Z, arc1X);
			rotsBone1[i] = rot1;
			rotsBone2[i] = targetRots[i];
		}
	}
}
