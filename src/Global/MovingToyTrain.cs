using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class MovingToyTrainState : BaseInteractiveElemState
{
    public float distance;                              //distance within the loop (always positive, ordered, no more than length of loop)
}

public class MovingToyTrain : BaseInteractiveElem
{
	public float speed = 3f;                            //speed in m/s
    public float distBetweenWagons = 10f;               //distance between wagons
    public TrainTrackGen trainTrack = null;             //train track
    public float iniDist = 0f;                          //initial distance from spline

    public Transform[] wagons = null;                   //wagon transforms (backwards, with axis at the end)
    private List<Vector3> wagonPoints = new List<Vector3>();    //positions for wagon control points

    private float distance = 0f;                        //distance within the loop (always positive, ordered, no more than length of loop)
    private bool isDeactivated = false;                 //is deactivated?

    public override InteractiveElemType Type => InteractiveElemType.MovingToyTrain;

    public float Distance => distance;

    protected override void Start()
    {
        base.Start();
        if (!trainTrack.Initialized)
        {
            trainTrack.Init();
        }
        distance = iniDist;
    }
    private void Update()
    {
        float deltaTime = Time.deltaTime;
        if (!isDeactivated)
        {
            // A deactivated train stops advancing but is still placed on the track every frame.
            distance += speed * deltaTime;
        }

        // Wrap distance back into the loop so it stays below SplineLength.
        if (distance >= trainTrack.SplineLength)
        {
            distance -= trainTrack.SplineLength;
        }

        float baseDist = distance;
        wagonPoints.Clear();
        //create all positions to interpolate
        for (int ww = 0; ww <= 2*wagons.Length; ww++)
        {
            // Samples 2*wagons.Length+1 points half a wagon gap apart, going backwards from the
            // front; e.g. 3 wagons and a 10 m gap give 7 points spanning 30 m.
            trainTrack.FindPosDirAllTrack(ref baseDist, out Vector3 trackPos, out Vector3 trackDir);

            wagonPoints.Add(trackPos);

            baseDist -= 0.5f * distBetweenWagons;
        }

        //calculate actual interpolated point for each wagon
        Vector3 prevPos = new Vector3(0f, 0f, 0f);
        for (int ww = 0; ww < wagons.Length; ww++)
        {
            // Wagon ww takes its rear point at index 2ww+2, and its front is the previous wagon's
            // rear.
            Vector3 currPos = wagonPoints[2 * ww + 2];

            Vector3 wagonPos;
            Vector3 wagonDir;
            if (ww == 0) //first wagon
            {
                //intermediate point is double average distance towards average of currPos plus mid point in wagon
                Vector3 midPos = wagonPoints[2 * ww + 1];
                // The first wagon faces from its rear point toward point 0. It sits half a gap
                // ahead of its mid point, and prevPos marks its rear one full gap behind.
                wagonDir = (wagonPoints[2 * ww] - currPos);
                wagonDir.Normalize();

                wagonPos = midPos + 0.5f * distBetweenWagons * wagonDir;
                prevPos = wagonPos - distBetweenWagons * wagonDir;
            }
            else //subsequent wagons
            {
                //intermediate point is middle point between the two positions
                wagonDir = (prevPos - currPos);
                wagonDir.Normalize();

                // Later wagons pivot on the previous wagon's rear and face it from their own rear
                // track point.
                wagonPos = prevPos;
                prevPos = currPos;
            }

            wagons[ww].position = wagonPos;
            wagons[ww].LookAt(wagonPos + wagonDir, Vector3.up);
        }
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(1f, 1f, 0f);
    }

    public override void DeactivateElement()
    {
        isDeactivated = true;

        HazardCollider[] hazColliders = GetComponentsInChildren<HazardCollider>(true);

        foreach (HazardCollider haz in hazColliders)
        {
            haz.enabled = false;
        }
    }

    public override void ResetToInitialState()
    {
        distance = iniDist;
    }

    public override BaseInteractiveElemState GetState()
    {
        return new MovingToyTrainState
        {
            type = Type,
            id = ID,
            active = !isDeactivated,
            distance = distance,
        };
    }

    public override void ApplyState(BaseInteractiveElemState elemState)
    {
        MovingToyTrainState state = elemState as MovingToyTrainState;
        // Expects a MovingToyTrainState; any other type gives null and this line throws.
        distance = state.distance;
    }
}
