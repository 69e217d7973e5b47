using UnityEngine;

/// <summary>
/// A track point. next chains nodes and is null by default.
/// </summary>
public class TrainTrackNode : MonoBehaviour
{
	public TrainTrackNode next = null;

	public float tangentSize = 10.0f;

	// Start is called before the first frame update
	void Start()
	{

	}

	// Update is called once per frame
	void Update()
	{

	}
}
