using UnityEngine;

/// <summary>
/// This class creates the start grid and orients the vehicles
/// accordingly. It also displays the start lights.
/// </summary>
public class StartGrid : MonoBehaviour
{
	public TransformPathEditor pathEditor;

	public void Init()
	{
		// A path editor assigned in the inspector is kept; the scene is searched only when the
		// field is empty.
		if( pathEditor == null )
		{
			pathEditor = GameObject.FindObjectOfType<TransformPathEditor>();
		}
	}

	/// <summary>
	/// Get the world position of the grid for the give grid index.
	/// Note that the grid position only will return the position,
	/// a different function must be used to set the car at the right position,
	/// this different function might involve rotating and translating the car
	/// to its right spot.
	/// </summary>
	/// <returns>The grid position.</returns>
	/// <param name="gridIndex">Grid index.</param>
	public Vector3 GetWorldPos( int gridIndex )
	{
		// This requires pathEditor to be set, either in the inspector or by Init().
		Vector3 result = pathEditor.GetWorldPoint( gridIndex );
		return result;
	}

	/// <summary>
	/// Get the rotation necessary for the car to be oriented
	/// according to this grid's position.
	/// </summary>
	/// <returns>The rotation.</returns>
	/// <param name="gridIndex">Grid index.</param>
	public Quaternion GetWorldRot( int gridIndex )
	{
		Quaternion result = pathEditor.GetWorldRotation( gridIndex );
		return result;
	}

	/// <summary>
	/// Get the grid index for the given player.
	/// </summary>
	/// <returns>The index to use when assigning grid position.</returns>
	/// <param name="playerIndex">Player index.</param>
	public int GetGridIndex( int playerIndex )
	{
		// Player 2 is placed on grid index 1, the same spot as player 1, while every other index
		// passes through unchanged, e.g. 0→0, 1→1, 2→1, 3→3.
		int gridIndex = playerIndex == 2 ? 1 : playerIndex;
		return gridIndex;
	}
}
