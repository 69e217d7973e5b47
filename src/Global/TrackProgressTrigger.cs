/*
 * Trigger volume that reports any entering collider with a LogicPlayer in its parents to that
 * player, and draws its box in translucent yellow in the editor.
 */
using UnityEngine;

public class TrackProgressTrigger : MonoBehaviour 
{
	public TrackProgressTrigger nextTrigger;
	
	void OnTriggerEnter(Collider other)
	{
		LogicPlayer player = other.GetComponentInParent<LogicPlayer>();
		if (player != null)
		{
			player.CarInTrackTrigger(this);
		}
	}

	void OnDrawGizmos()
	{
		BoxCollider box = GetComponent<BoxCollider>();
		if (box != null)
		{
			Gizmos.matrix = transform.localToWorldMatrix;
			Gizmos.color = new Color(1, 1, 0, 0.5f);
			Gizmos.DrawCube(box.center, box.size);
			Gizmos.matrix = Matrix4x4.identity;
		}
	}
}
