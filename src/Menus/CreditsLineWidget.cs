/*
 * Scrolls one credits line at a constant speed while fading it in at the start and out at the end,
 * then deactivates it once its duration has elapsed. Reset rewinds the timer and hides the text so
 * the same line can run again.
 */
using Shared;
using Shared.Menus;
using TMPro;
using UnityEngine;

namespace Menus
{
	public class CreditsLineWidget : ResetteableComp
	{
		public TextMeshProUGUI label;
		public string Line { get { return line; } 
							set { line = value; label.text = value; } }
		public Vector3 Speed { get { return speed; } set { speed = value; } }
		public float Duration { get { return duration; } set { duration = value; } }
		public float FadeDuration { get { return fadeDuration; } set { fadeDuration = value; } }
		public float Timer { get { return timer; } }

		private string line = "";
		private float fadeDuration = 1.0f;
		private float duration = 20.0f;
		private Vector3 speed = new Vector3(0.0f, 50.0f, 0.0f);
		private float timer = 0.0f;

		private void Start()
		{

		}

		private void Update()
		{
			float dt = Time.deltaTime;
			timer += dt;

			// Interpolate Alpha in/out.
			float alpha = 1.0f;
			// With the defaults (fade 1, duration 20), a timer of 0.5 gives alpha 0.5, a timer of
			// 10 leaves alpha at 1, and a timer of 19.5 gives (20 - 19.5) / 1 = 0.5.
			if(timer < fadeDuration)
			{
				alpha = Mathf.Clamp01(timer / fadeDuration);
			}
			else if(timer > (duration - fadeDuration))
			{
				alpha = Mathf.Clamp01((duration - timer) / fadeDuration);
			}
			label.alpha = alpha;

			// Update transform.
			transform.localPosition += speed * dt;

			// Deactivate when finished.
			if(timer >= duration)
			{
				gameObject.SetActive(false);
			}
		}

		public override void Reset()
		{
			timer = 0.0f;
			label.alpha = 0.0f;
		}

		public void SetNonLocalizedLine(string str)
		{
			Line = LocalizationManager.Get(str);
		}
	}
}
