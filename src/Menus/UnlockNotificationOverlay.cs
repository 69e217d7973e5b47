/*
 * Shows unlock notifications one at a time. Setting the ShowCupUnlocked, ShowVehicleUnlocked or
 * ShowPaintjobUnlocked flag queues a message. Whenever no notification is running, Update clears
 * the highest-priority flag and starts a coroutine. The coroutine slides the panel in from its
 * offset, holds it, slides it back out and hides it. Flags set while a notification is showing
 * wait for the next free frame.
 */
using Shared.Maths;
using Shared.Menus;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Menus
{
	public class UnlockNotificationOverlay : MonoBehaviour
	{
		public float fadeTime = 0.5f;
		public float notificationTime = 5.0f;
		public Vector3 notificationPanelOffset = new Vector3(-600.0f, 0.0f, 0.0f);

		public Transform notificationPanel;
		public TextMeshProUGUI notificationLabel;

		public InterpolationType interpType = InterpolationType.ExponentialEaseOut;

		// Status Variables.
		private bool showVehicleUnlocked;
		private bool showPaintjobUnlocked;
		private bool showCupUnlocked;

		private Coroutine activeCoroutine;

		public bool ShowVehicleUnlocked
		{
			get { return showVehicleUnlocked; }
			set { showVehicleUnlocked = value; }
		}

		public bool ShowPaintjobUnlocked
		{
			get { return showPaintjobUnlocked; }
			set { showPaintjobUnlocked = value; }
		}

		public bool ShowCupUnlocked
		{
			get { return showCupUnlocked; }
			set { showCupUnlocked = value; }
		}

		/// <summary>
		/// Each flag holds a single pending message, so setting it again before it is shown still
		/// gives one notification.
		/// </summary>
		private void Update()
		{
			// Coroutine must not be active to show again.
			if(activeCoroutine != null)
			{
				return;
			}

			// Cups have higher priority than vehicles or paintjobs.
			if(showCupUnlocked)
			{
				showCupUnlocked = false;
				string msg = LocalizationManager.Get("CUP_UNLOCKED_NOTIFICATION");
				ShowNotificationPanel(msg);
			}
			else if(showVehicleUnlocked)
			{
				showVehicleUnlocked = false;
				string msg = LocalizationManager.Get("VEHICLE_UNLOCKED_NOTIFICATION");
				ShowNotificationPanel(msg);
			}
			else if(showPaintjobUnlocked)
			{
				showPaintjobUnlocked = false;
				string msg = LocalizationManager.Get("PAINTJOB_UNLOCKED_NOTIFICATION");
				ShowNotificationPanel(msg);
			}
		}

		private void ShowNotificationPanel(string localizedMsg)
		{
			notificationLabel.text = localizedMsg;

			activeCoroutine = StartCoroutine(ShowNotificationPanel());
		}

		private System.Collections.IEnumerator ShowNotificationPanel()
		{
			float timer = 0.0f;
			notificationPanel.gameObject.SetActive(true);
			notificationPanel.localPosition = notificationPanelOffset;

			// Interpolate over time.
			while(timer < fadeTime)
			{
				yield return null;

				timer += Time.deltaTime;

				// Interpolate the vector.
				float tNorm = 1.0f - Mathf.Clamp01(timer / fadeTime);
				// tNorm falls from 1 to 0 as the timer grows, so the panel moves from the full
				// offset toward its rest position. With fadeTime 0.5, a timer of 0.25 gives tNorm
				// 0.5 before easing.
				float t = BasicInterpolation.Interpolate(interpType, tNorm);
				notificationPanel.localPosition = t * notificationPanelOffset;
			}

			// Make sure we are in the right position.
			notificationPanel.localPosition = new Vector3(0.0f, 0.0f, 0.0f);

			// Wait until we re-enable the fadeout.
			yield return new WaitForSeconds(notificationTime);

			// Fade out.
			timer = 0.0f;
			// The fade-out mirrors the fade-in with tNorm rising from 0 to 1, moving the panel
			// back out to the offset.
			while(timer < fadeTime)
			{
				yield return null;

				timer += Time.deltaTime;

				// Interpolate the vector.
				float tNorm = Mathf.Clamp01(timer / fadeTime);
				float t = BasicInterpolation.Interpolate(interpType, tNorm);
				notificationPanel.localPosition = t * notificationPanelOffset;
			}

			// Turn off, reset the position.
			notificationPanel.localPosition = notificationPanelOffset;
			notificationPanel.gameObject.SetActive(false);

			// Clearing the handle lets Update start the next pending notification.
			activeCoroutine = null;
		}
	}
}
