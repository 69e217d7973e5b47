/*
 * Animates a set of stat sliders from their shown values to a new vehicle's stats, each divided by
 * 100, over timeToChangeStats seconds with the chosen easing. time starts at 100, so nothing
 * animates until SetVehicleStats sets it to zero.
 */
using Shared.Maths;
using UnityEngine;
using UnityEngine.UI;

namespace Menus
{
	public class VehicleStatsWidget : MonoBehaviour
	{
		public Slider[] progressBars;

		public float timeToChangeStats = 1.0f;
		public InterpolationType interpType = InterpolationType.SmoothStep;

		protected float time = 100;
		protected float[] prevValues;
		protected float[] currValues;

		protected virtual void Start()
		{
			if (prevValues == null)
				Init();
		}

		protected virtual void Update()
		{
			if (time < timeToChangeStats)
			{
				float dt = Time.deltaTime;
				time += dt;
				float t = Mathf.Clamp01(time / timeToChangeStats);
				t = BasicInterpolation.Interpolate(interpType, t);
				for (int k = 0; k < progressBars.Length; k++)
				{
					progressBars[k].value = Mathf.Lerp(prevValues[k], currValues[k], t);
				}
			}
		}

		public virtual void Init()
		{
			// Reallocates only when the slider count changes, then zeroes every entry.
			int vehicleStatsCount = progressBars.Length;
			if (prevValues == null ||
				prevValues.Length != vehicleStatsCount)
			{
				prevValues = new float[vehicleStatsCount];
				currValues = new float[vehicleStatsCount];
			}

			for (int k = 0; k < vehicleStatsCount; k++)
			{
				prevValues[k] = 0;
				currValues[k] = 0;
			}
		}

		public virtual void SetVehicleStats(VehicleStats stats)
		{
			if (prevValues == null)
				Init();

			for (int k = 0; k < prevValues.Length; k++)
			{
				// Starting from the current slider value keeps a retarget made mid-animation from
				// jumping.
				prevValues[k] = progressBars[k].value;
			}

			// The indices 0 to 4 are fixed, so at least five sliders are needed; a handling of 45
			// targets 0.45.
			currValues[0] = stats.topSpeed / 100f;
			currValues[1] = stats.acceleration / 100f;
			currValues[2] = stats.handling / 100f;
			currValues[3] = stats.strength / 100f;
			currValues[4] = stats.boost / 100f;

			time = 0;
		}
	}
}
