/*
 * Pulses a warning indicator while a missile targets the assigned player. Each frame it measures
 * the missile's distance, turns that into a pulse period, advances a timer through the period, and
 * applies the evolution curve to scale and tint the images. Reset assigns the player and restarts
 * the pulse. Without a player, the distance and period stay as they were. With no missile, the
 * distance is taken as maxDist, which gives the slowest period.
 */
using Constants;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Menus
{
	/// <summary>
	/// Show the incoming missile indicator when a missile is targeting some player
	/// </summary>
	public class IncomingMissileWarningWidget : MonoBehaviour 
	{
		public List<Image> scalableItems = new List<Image>();
		public List<Image> colorAffectedItems = new List<Image>();

		public float durationMaxDist = 0.5f;
		public float durationMinDist = 0.25f;
		public float minDist = 100;
		public float maxDist = 400;

		/// <summary>
		/// The default curve rises from 0 to 1 at mid-period and back to 0, giving one swell per
		/// period.
		/// </summary>
		public AnimationCurve evolution = new AnimationCurve(new Keyframe[] { 
			new Keyframe(0, 0, 0, 0), 
			new Keyframe(0.5f, 1, 0, 0), 
			new Keyframe(1, 0, 0, 0) });
		public float minScale = 1;
		public float maxScale = 1.25f;

		public Color minCol = new Color(1, 1, 1, 0);
		public Color maxCol = new Color(1, 1, 1, 1);

		/// <summary>
		/// Authored scales are captured in Start, so scaling multiplies the original size instead
		/// of compounding each frame. Entries line up by index with scalableItems.
		/// </summary>
		private List<Vector3> defaultScales = new List<Vector3>();

		private float duration = 0.5f;
		private float timer = 0;

		private float distance = 1000;
		private float scale = 1;
		private Color col = new Color(1, 1, 1, 0);

		private LogicPlayer player;

		void Start () 
		{
			defaultScales.Clear();

			for (int n = 0; n < scalableItems.Count; ++n)
			{
				defaultScales.Add(scalableItems[n].transform.localScale);
			}
		}
		
		void Update ()
		{
			float dt = Time.deltaTime;

			UpdateDistance();

			UpdateScaleAndColor(dt);

			UpdateWidgets();
		}

		public void Reset(LogicPlayer player)
		{
			this.player = player;

			timer = 0;
			scale = minScale;
			col = minCol;
			distance = 1000;
			duration = durationMaxDist;
		}

		public void UpdateDistance()
		{
			if (player == null) { return; }

			Missile missile = player.MissileTargetingMe;

			if (missile != null)
			{
				distance = (missile.transform.position - player.transform.position).magnitude;
			}
			else
			{
				distance = maxDist;
			}

			// Near the missile the pulse is faster. With the defaults, a distance of 250
			// normalizes to 0.5 and gives a 0.375 s period; anything under 100 gives 0.25 s.
			float normDist = Mathf.Clamp01((distance - minDist) / (maxDist - minDist));
			duration = Mathf.Lerp(durationMinDist, durationMaxDist, normDist);
		}

		private void UpdateScaleAndColor(float dt)
		{
			timer += dt;
			if (timer >= duration)
			{
				// Subtracting the period instead of zeroing the timer keeps the leftover time, so
				// the phase stays continuous.
				timer -= duration;
			}

			float t = (timer / duration);
			float evo = evolution.Evaluate(t);
			scale = Mathf.Lerp(minScale, maxScale, evo);
			col = Color.Lerp(minCol, maxCol, evo);
		}

		private void UpdateWidgets()
		{
			for (int n = 0; n < scalableItems.Count; ++n)
			{
				scalableItems[n].transform.localScale = defaultScales[n] * scale;
			}
			
			for (int n = 0; n < colorAffectedItems.Count; ++n)
			{
				colorAffectedItems[n].color = col;
			}
		}

	}
}
