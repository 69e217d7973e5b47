/*
 * Stats bars with a second row of sliders showing a vehicle's stats including upgrades. Both rows
 * share the base widget's timer and easing. SetVehicle retargets the base bars through
 * SetVehicleStats and the car bars alongside them, and Update moves both rows toward their targets
 * together. SetVehicle copies the base targets into the car row when ownedVehicle is null or
 * upgradesEmpty is false.
 */
using Shared.Maths;
using UnityEngine;
using UnityEngine.UI;

namespace Menus
{
	public class VehicleCareerStatsWidget : VehicleStatsWidget
	{
		public Slider[] carProgressBars;

		protected float[] prevCarValues;
		protected float[] currCarValues;

		protected override void Update()
		{
			if (time < timeToChangeStats)
			{
				float dt = Time.deltaTime;
				time += dt;
				float t = Mathf.Clamp01(time / timeToChangeStats);
				t = BasicInterpolation.Interpolate(interpType, t);
				// The loop runs over progressBars.Length, so carProgressBars needs at least as
				// many sliders.
				for (int k = 0; k < progressBars.Length; k++)
				{
					progressBars[k].value = Mathf.Lerp(prevValues[k], currValues[k], t);
					carProgressBars[k].value = Mathf.Lerp(prevCarValues[k], currCarValues[k], t);
				}
			}
		}

		public override void Init()
		{
			// Overrides the base Init so the car arrays are allocated with the base ones.
			// SetVehicleStats calls Init through virtual dispatch when needed, so the car arrays
			// exist before SetVehicle writes them.
			int vehicleStatsCount = progressBars.Length;
			if (prevValues == null ||
				prevValues.Length != vehicleStatsCount)
			{
				prevValues = new float[vehicleStatsCount];
				currValues = new float[vehicleStatsCount];
				prevCarValues = new float[vehicleStatsCount];
				currCarValues = new float[vehicleStatsCount];
			}

			for (int k = 0; k < vehicleStatsCount; k++)
			{
				prevValues[k] = 0;
				currValues[k] = 0;
				prevCarValues[k] = 0;
				currCarValues[k] = 0;
			}
		}

		public void SetVehicle(GarageCarInfo ownedVehicle, VehicleInfo vehicleInfo)
		{
			SetVehicleStats(vehicleInfo.stats);

			for (int k = 0; k < prevValues.Length; k++)
			{
				// Starting from the slider's current value lets a change made mid-animation
				// continue smoothly.
				prevCarValues[k] = carProgressBars[k].value;
			}

			if (ownedVehicle != null)
			{
				VehicleStats totalVehicleStats = vehicleInfo.GetStatsWithUpgrades(ownedVehicle);

				// Each stat is divided by 100: an upgraded topSpeed of 80 sets a target of 0.8.
				currCarValues[0] = totalVehicleStats.topSpeed / 100f;
				currCarValues[1] = totalVehicleStats.acceleration / 100f;
				currCarValues[2] = totalVehicleStats.handling / 100f;
				currCarValues[3] = totalVehicleStats.strength / 100f;
				currCarValues[4] = totalVehicleStats.boost / 100f;
			}
			else
			{
				for (int k = 0; k < currValues.Length; k++)
					currCarValues[k] = currValues[k];
			}
		}

		public void SetVehicle(VehicleInfo vehicleInfo, bool upgradesEmpty)
		{
			SetVehicleStats(vehicleInfo.stats);

			for (int k = 0; k < prevValues.Length; k++)
			{
				prevCarValues[k] = carProgressBars[k].value;
			}

			if (upgradesEmpty)
			{
				VehicleStats totalVehicleStats = vehicleInfo.GetStatsWithNoUpgrades();

				currCarValues[0] = totalVehicleStats.topSpeed / 100f;
				currCarValues[1] = totalVehicleStats.acceleration / 100f;
				currCarValues[2] = totalVehicleStats.handling / 100f;
				currCarValues[3] = totalVehicleStats.strength / 100f;
				currCarValues[4] = totalVehicleStats.boost / 100f;
			}
			else
			{
				for (int k = 0; k < currValues.Length; k++)
					currCarValues[k] = currValues[k];
			}
		}
	}
}
