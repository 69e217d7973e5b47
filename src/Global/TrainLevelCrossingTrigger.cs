/*
 * Closes a barrier while an object tagged Train stays in this trigger, and reopens it once
 * timeToCloseBarrier seconds pass in the visible phase with no new contact, since each stay
 * callback resets that countdown.
 */
using Shared;
using UnityEngine;

public class TrainLevelCrossingTrigger : BaseFadableBehaviour
{
	public Transform barrier = null;

	public float timeToCloseBarrier = 0.5f;

	private float timer = 0.0f;

	void OnTriggerStay(Collider col)
	{
		if (!col.CompareTag("Train"))
		{
			return;
		}

		if (fadeState != FadeState.FadingIn || fadeState != FadeState.FadingOut)
		{
			StartFadingIn();
		}

		timer = 0.0f;
	}

	protected override void UpdateVisible()
	{
		// increase timer, if reaches the threshold then re-open the gate
		float dt = Time.deltaTime;
		timer += dt;
		if (timer >= timeToCloseBarrier)
		{
			StartFadingOut();
		}
	}

	protected override void UpdateFading(float fadeT)
	{
		float angle = -fadeT * 90.0f;
		barrier.transform.localEulerAngles = new Vector3(0.0f, angle, 0.0f);
	}
}
