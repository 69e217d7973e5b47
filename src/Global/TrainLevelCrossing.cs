/*
 * Lowers a level-crossing barrier while any listed train's track distance lies in a window around
 * posAlongTrack, and raises it otherwise; the fade value turns the barrier from 0 to -90 degrees
 * of yaw.
 */
using Shared;
using Shared.Maths;
using UnityEngine;

public class TrainLevelCrossing : BaseFadableBehaviour
{

	public Transform barrier = null;

	public TrainTrackGen trainTrack = null;

	public MovingToyTrain[] trains = null;

	public float posAlongTrack = 0.0f;
	public float safetyTrackDist = 25.0f;

	public float trainLength = 100.0f;

	protected override void UpdateHidden()
	{
		CheckOpenCloseBarrier();
	}

	protected override void UpdateVisible()
	{
		CheckOpenCloseBarrier();
	}

	protected override void UpdateFadingOut()
	{
		base.UpdateFadingOut();
		CheckOpenCloseBarrier();
	}

	protected override void UpdateFading(float fadeT)
	{
		float angle = -fadeT * 90.0f;
		barrier.transform.localEulerAngles = new Vector3(0.0f, angle, 0.0f);
	}

	private void CheckOpenCloseBarrier()
	{
		float trackLength = trainTrack.SplineLength;
		float start = posAlongTrack - safetyTrackDist;
		// The window wraps past the track's ends: with length 1000, posAlongTrack 10, safety 25
		// and train length 100, start is 985 and end is 135, so the second branch below accepts
		// distances from 985 up or from 0 to 135.
		if (start < 0.0f) start += trackLength;

		float end = posAlongTrack + trainLength + safetyTrackDist;
		if (end > trackLength) end -= trackLength;

		bool shouldClose = false;
		for (int i = 0; !shouldClose && i < trains.Length; i++)
		{
			float pos = trains[i].Distance;

			if (start < end)
			{
				shouldClose = start <= pos && pos <= end;
			}
			else
			{
				shouldClose = (start <= pos && pos <= trackLength + end) || (start - trackLength <= pos && pos <= end);
			}

		}

		if (shouldClose)
		{
			if (fadeState == FadeState.Hidden || fadeState == FadeState.FadingOut)
			{
				StartFadingIn();
			}
		}
		else
		{
			if (fadeState == FadeState.Visible)
			{
				StartFadingOut();
			}
		}
	}
}
