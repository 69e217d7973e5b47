/*
 * Holds a humanoid driver's two three-bone arm chains (shoulder, elbow, wrist) and the hand
 * targets they reach for. Init finds the bones through the Animator and measures them. OnEnable
 * registers the component with DriversIKSystem, creating that system if needed. Rotations arrive
 * in the per-arm arrays from DoIKCalcs or from the rotation setters, both of which mark them
 * valid; DoUpdateIKBones applies each batch once and clears the flags.
 */
using UnityEngine;
using Utility;

public class DriverIKController : MonoBehaviour
{
	public const int NumIKBonesInArm = 3;

	public Animator driver;
	public Transform leftHandTarget;
	public Transform rightHandTarget;
	public Transform leftShoulder;
	public Transform rightShoulder;

	private BoneInfo[] leftIKBones; // left shoulder (0), elbow (1), wrist (2)
	private BoneInfo[] rightIKBones; // right shoulder (0), elbow (1), wrist (2)

	/// <summary>
	/// Total reach of the arm, summed by Init. The wrist entry adds 0, so this is upper arm plus
	/// forearm.
	/// </summary>
	float leftBonesDist = 1;
	float rightBonesDist = 1;
	/// <summary>
	/// Filled in place by DoIKCalcs or by DriversIKSystem; the index order matches the bone arrays.
	/// </summary>
	Quaternion[] leftBonesRots = new Quaternion[NumIKBonesInArm];
	Quaternion[] rightBonesRots = new Quaternion[NumIKBonesInArm];

	/// <summary>
	/// True while a new set of rotations waits to be applied; DoUpdateIKBones clears it.
	/// </summary>
	bool leftBonesRotsValid;
	bool rightBonesRotsValid;
	bool initialized;

	public BoneInfo[] LeftIKBones
	{
		get { return leftIKBones; }
	}

	public BoneInfo[] RightIKBones
	{
		get { return rightIKBones; }
	}

	/// <summary>
	/// DriversIKSystem reads these every frame. They index the arrays built by Init, so they throw
	/// if Init has not run.
	/// </summary>
	public Transform LeftShoulderBone
	{
		get { return leftIKBones[0].bone; }
	}

	public Transform RightShoulderBone
	{
		get { return rightIKBones[0].bone; }
	}

	public Transform LeftHandBone
	{
		get { return leftIKBones[2].bone; }
	}

	public Transform RightHandBone
	{
		get { return rightIKBones[2].bone; }
	}

	public float LeftBone0Length
	{
		get { return leftIKBones[0].length; }
	}

	public float LeftBone1Length
	{
		get { return leftIKBones[1].length; }
	}

	public float RightBone0Length
	{
		get { return rightIKBones[0].length; }
	}

	public float RightBone1Length
	{
		get { return rightIKBones[1].length; }
	}

	public float LeftBonesDist
	{
		get { return leftBonesDist; }
	}

	public float RightBonesDist
	{
		get { return rightBonesDist; }
	}

	public Quaternion[] LeftBonesRots
	{
		get { return leftBonesRots; }
		set
		{
			leftBonesRots = value;
			leftBonesRotsValid = true;
		}
	}

	public Quaternion[] RightBonesRots
	{
		get { return rightBonesRots; }
		set
		{
			rightBonesRots = value;
			rightBonesRotsValid = true;
		}
	}

	private void OnEnable()
	{
		// Init is done here too because OnEnable runs before Start, and the bones must exist
		// before the system reads them.
		if (!initialized)
			Init();

		DriversIKSystem system = DriversIKSystem.Instance;
		if (system == null)
			system = DriversIKSystem.Create();

		system.RegisterDriver(this);
	}

	private void OnDisable()
	{
		DriversIKSystem system = DriversIKSystem.Instance;
		if (system != null)
			system.UnregisterDriver(this);
	}

	private void Start()
	{
		if (!initialized)
			Init();
	}

	private void OnDrawGizmosSelected()
	{
		// Draws nothing until Init has built both chains, for example when selected in the editor
		// outside play mode.
		if (leftIKBones == null || leftIKBones.Length != NumIKBonesInArm || rightIKBones == null || rightIKBones.Length != NumIKBonesInArm)
			return;
		for (int boneIdx = 0; boneIdx < NumIKBonesInArm; boneIdx++)
		{
			// draw the bone points
			Gizmos.color = Color.yellow;
			Transform leftnextBone = leftIKBones[boneIdx].bone;
			Vector3 leftPos = leftnextBone.position;
			Transform rightnextBone = rightIKBones[boneIdx].bone;
			Vector3 rightPos = rightnextBone.position;
			Gizmos.DrawWireSphere(leftPos, 0.075f);
			Gizmos.DrawWireSphere(rightPos, 0.075f);

			// draw the bones
			if (boneIdx > 0)
			{
				Gizmos.color = Color.cyan;
				Gizmos.DrawLine(leftIKBones[boneIdx - 1].bone.position, leftPos);
				Gizmos.DrawLine(rightIKBones[boneIdx - 1].bone.position, rightPos);
			}
		}

		Gizmos.color = Color.red;
		Gizmos.DrawWireCube(leftHandTarget.position, new Vector3(0.125f, 0.125f, 0.125f));
		Gizmos.DrawWireCube(rightHandTarget.position, new Vector3(0.125f, 0.125f, 0.125f));
	}

	/// <summary>
	/// Unassigned references fall back to a child Animator and its humanoid upper-arm bones.
	/// </summary>
	public void Init()
	{
		if (driver == null)
			driver = GetComponentInChildren<Animator>();

		if (leftShoulder == null)
			leftShoulder = driver.GetBoneTransform(HumanBodyBones.LeftUpperArm);

		if (rightShoulder == null)
			rightShoulder = driver.GetBoneTransform(HumanBodyBones.RightUpperArm);

		leftIKBones = GetIKBones(leftShoulder);
		rightIKBones = GetIKBones(rightShoulder);

		leftBonesDist = rightBonesDist = 0;
		for (int i = 0; i < NumIKBonesInArm; i++)
		{
			leftBonesDist += leftIKBones[i].length;
			rightBonesDist += rightIKBones[i].length;
		}

		initialized = true;
	}

	public void DoIKCalcs()
	{
		if (leftHandTarget != null && leftIKBones != null)
		{
			// upMultiplier is +1 here and -1 for the right arm, which mirrors the elbow's sideways
			// offset between the arms.
			DriversIKSystem.CalculateIK(leftIKBones[0].bone.position, leftIKBones[0].length, leftIKBones[1].length, 1, leftHandTarget, leftBonesRots);
			leftBonesRotsValid = true;
		}

		if (rightHandTarget != null && rightIKBones != null)
		{
			DriversIKSystem.CalculateIK(rightIKBones[0].bone.position, rightIKBones[0].length, rightIKBones[1].length, -1, rightHandTarget, rightBonesRots);
			rightBonesRotsValid = true;
		}
	}

	public void DoUpdateIKBones()
	{
		// Writes world rotations only for arms with fresh results. Both flags are then cleared, so
		// the same rotations are not reapplied until new ones arrive.
		if (leftBonesRotsValid)
		{
			for (int i = 0; i < leftIKBones.Length; i++)
			{
				leftIKBones[i].bone.rotation = leftBonesRots[i];
			}
		}

		if (rightBonesRotsValid)
		{
			for (int i = 0; i < rightIKBones.Length; i++)
			{
				rightIKBones[i].bone.rotation = rightBonesRots[i];
			}
		}

		leftBonesRotsValid = false;
		rightBonesRotsValid = false;
	}

	private BoneInfo[] GetIKBones(Transform shoulder)
	{
		// Walks first children from the shoulder, so the shoulder and the elbow must each have a
		// child.
		Transform[] bones = new Transform[NumIKBonesInArm];
		bones[0] = shoulder;
		for (int i = 1; i < NumIKBonesInArm; i++)
		{
			bones[i] = bones[i - 1].GetChild(0);
		}

		BoneInfo[] ikBones = new BoneInfo[NumIKBonesInArm];
		for (int i = 0; i < NumIKBonesInArm - 1; i++) // dont include last bone which doesnt have a child bone
		{
			// Each length is the distance to the next bone. For example, a shoulder at (0,1.4,0)
			// and an elbow at (0.3,1.4,0) give 0.3.
			float length = Vector3.Distance(bones[i + 1].position, bones[i].position);
			ikBones[i] = new BoneInfo(bones[i], length);
		}

		ikBones[NumIKBonesInArm - 1] = new BoneInfo(bones[NumIKBonesInArm - 1]);

		return ikBones;
	}

	/// <summary>
	/// Pairs a bone with the distance to the next bone in its chain, which is 0 for the end bone.
	/// </summary>
	public struct BoneInfo
	{
		public Transform bone;
		public float length;

		public BoneInfo(Transform bone, float length)
		{
			this.bone = bone;
			this.length = length;
		}

		public BoneInfo(Transform bone)
		{
			this.bone = bone;
			this.length = 0;
		}
	}
}
