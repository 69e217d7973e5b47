using UnityEngine;

using Shared;

/// <summary>
/// Attach this script to the start grid
/// </summary>
public class StartGrid : MonoBehaviour
{
	/// <summary>
	/// Rays start this far above each slot and reach 30 units, finding ground from 10 above to 20
	/// below.
	/// </summary>
	public const float HeightForRaycast = 10.0f;

	public int numPositionsPerRow = 4; ///< Number of positions in a row
	public float distanceBetweenRows = 6.0f; ///< Distance between rows
	public float distanceBetweenCols = 2.0f; ///< Distance between columns;
	public Vector2 positionSize = new Vector2(3.0f, 5.0f); ///< Size if the positions
	public float carHeight = 0.5f; ///< The center of the car should be positionated here, relative to the ground

	public bool reverseGridOrder = false; // Normally the car with index 0 goes to the last position in the grid (index 7)
	
	protected Vector3[] positions;

	public bool Initialized { get { return positions != null; } }
	public Vector3[] LocalPositions { get { return positions; } }

	/// <summary>
	/// World position of slot i; positions must be initialised first.
	/// </summary>
	public Vector3 this[int i] 
	{
		get 
		{ 
			return transform.TransformPoint(positions[i]); 
		} 
	}

	void Start()
	{
		Init(false);
	}

	protected virtual void OnDrawGizmos()
	{
		// Start does not run in edit mode, so gizmos initialise the grid lazily.
		if (!Initialized)
			Init();

		for (int i = 0; i < positions.Length; i++)
		{
			DrawGizmoCarPosition(i);
		}
	}

	public void Init()
	{
		Init(false);
	}

	public virtual void Init(bool force)
	{
		// Later calls keep the existing positions unless force is true.
		if (positions != null && !force)
			return;

		Logger.Log(LogChannels.GameLogic, "Initializing Start Grid!");

		// Always 8 slots, whatever the player count.
		positions = new Vector3[8];

		int groundLayerMask = LayerMask.GetMask("Ground");

		float startLine = 0.0f;

		// A row can have a max of numPositionsPerRow positions
		int numRows = Mathf.CeilToInt(8.0f / numPositionsPerRow); 

		// We start by creating the columns. We need to know the total length of all columns and their distances:
		float totalLengthCols = numPositionsPerRow * positionSize.x + (numPositionsPerRow - 1) * distanceBetweenCols;
		
		// Now we break the total length (with its distances) into a certain number of columns
		// Total length = (numCols * positionSize.width) & (numCols - 1) * distanceBetweenCols
		// We can calculate the left & right bounds of all this with the center of origin; however we want to locate positions from the beginning
		float startX = -0.5f * (totalLengthCols - positionSize.x);
		// E.g. 4 per row, width 3, gap 2: total 18, startX -7.5, endX 7.5, centres -7.5, -2.5,
		// 2.5, 7.5.
		float endX = -startX;

		// We calculate the number of rows in a similar fashion:
		for (int indexRow = 0; indexRow < numRows; indexRow++)
		{
 			float localZ =  - indexRow * distanceBetweenRows; // A row will always be numCols positions

			// And finally we expand all the columns:
			float distBetweenCols = distanceBetweenRows / numPositionsPerRow; 
			for (int indexCol = 0; indexCol < numPositionsPerRow; indexCol++)
			{
				int posIndex = indexRow * numPositionsPerRow + indexCol;

				// A partial last row stops here, e.g. 3 per row gives rows of 3, 3 and 2.
				if (posIndex >= 8)
					break;

				// We use Lerp to calculate the appropriate local position for this column
				float t = indexCol / (float)(numPositionsPerRow - 1);
				float localX = Mathf.Lerp(startX, endX, t);

				Vector3 localPos = new Vector3(localX, 0.0f, localZ);
				Vector3 worldPos = transform.TransformPoint(localPos);
				RaycastHit hitInfo;
				// Raycast down from above our start grid position, so long as it hits the ground then we're good to go
				if (Physics.Raycast(worldPos + new Vector3(0, HeightForRaycast, 0), new Vector3(0, -1, 0), out hitInfo, 30.0f, groundLayerMask, QueryTriggerInteraction.Ignore))
				{
					// Reevaluate the world space position to reflect where the raycast collision resides
					worldPos = hitInfo.point;
					// Reevaluate the local position from the world position with some offset
					localPos = transform.InverseTransformPoint(worldPos + new Vector3(0, carHeight, 0));
					// Reevaluate the local x and z positions to those reflected by our row/col arguments above
					localPos.x = localX;
					localPos.z = localZ;
				}



				// If the ray misses, the slot keeps y = 0 in grid space and carHeight is not
				// added.
				positions[posIndex] = localPos;

				// Each column sits further back by distanceBetweenRows / numPositionsPerRow; with
				// 6 and 4, row 1 is at z -6, -7.5, -9, -10.5.
				localZ -= distBetweenCols;
			}
		}
	}

	public virtual Vector3 GetLocalPos(int i)
	{
		return positions[i];
	}

	public virtual Vector3 GetWorldPos(int i)
	{
		return transform.TransformPoint(positions[i]);
	}

	public virtual Quaternion GetWorldRot(int i)
	{
		return transform.rotation;
	}

	protected virtual void DrawGizmoCarPosition(int index)
	{
		Vector3 pos = positions[index];

		Vector3[] points = new Vector3[4];
		points[0] = transform.TransformPoint(pos + new Vector3(-0.5f * positionSize.x, 0.0f, 0.35f * positionSize.y));
		points[1] = transform.TransformPoint(pos + new Vector3(-0.5f * positionSize.x, 0.0f, 0.5f * positionSize.y));
		points[2] = transform.TransformPoint(pos + new Vector3(0.5f * positionSize.x, 0.0f, 0.5f * positionSize.y));
		points[3] = transform.TransformPoint(pos + new Vector3(0.5f * positionSize.x, 0.0f, 0.35f * positionSize.y));

		Gizmos.color = Color.white;
		Gizmos.DrawLine(points[0], points[1]);
		Gizmos.DrawLine(points[1], points[2]);
		Gizmos.DrawLine(points[2], points[3]);
	}

	/// <summary>
	/// By default the order is reversed by player count: with 8 players car 0 takes slot 7; with 4,
	/// slot 3.
	/// </summary>
	public virtual int GetGridIndex(int carIndex)
	{
		if (reverseGridOrder)
			return carIndex;
		else
			return GameSetupInfo.Instance.NumPlayers - carIndex - 1;
	}
}
