using System;

using UnityEngine;

using Shared.Serialization;

using Steamworks;

namespace STC2
{
	/// <summary>
	/// Holds the player's lifetime counters, saves and loads them through the shared serializer,
	/// and mirrors five of them with Steam stats. Deserialize reads the local values and then
	/// merges in the Steam values; Serialize writes them, clears the dirty flag and pushes them
	/// back to Steam. The per-race-type arrays stay local only, and they, not totalEventsWon, are
	/// what GetTotalEventsWon and the win achievements count.
	/// </summary>
	public class UserStats : Porting.BaseUserStats
	{
		#region Statistics

		/// <summary> Total number of events played </summary>
		internal int totalEventsPlayed;
		/// <summary> Total number of events won </summary>
		internal int totalEventsWon;
		/// <summary> Number of times a power up as been used </summary>
		internal int totalPowerUpsUsed;

		/// <summary> Number of cars destroyed altogether </summary>
		internal int totalCarsDestroyed;
		/// <summary> Number of meters raced </summary>
		internal float totalRacedDistance;

		/// <summary> Array where for each index, there is a counter for how many races of a given type has been played. </summary>
		internal int[] racesPlayedPerEventType = new int[NUM_RACE_TYPES];
		/// <summary> Array where for each index, there is a counter for how many races of a given type has been won. </summary>
		internal int[] racesWonPerEventType = new int[NUM_RACE_TYPES];

		#endregion

		/// <summary>
		/// Both per-type arrays have this length and are indexed by race type value. Deserialize
		/// resizes loaded arrays to it.
		/// </summary>
		private const int NUM_RACE_TYPES = 7;

		/// <summary>Number of races played</summary>
		public int TotalEventsPlayed { get { return totalEventsPlayed; } }
		/// <summary>Number of races won</summary>
		public int TotalEventsWon { get { return totalEventsWon; } }

		/// <summary>
		/// Sums the per-type counters whose bit is set in the mask. &lt;&lt; binds tighter than
		/// &amp;, so this tests bit raceType: a mask of 5 (bits 0 and 2) adds the counts at indices
		/// 0 and 2. Bits above 6 are ignored.
		/// </summary>
		public int GetTotalEventsPlayed(RaceTypeMask eventTypes)
		{
			int eventsPlayed = 0;
			for (int raceType = 0; raceType < NUM_RACE_TYPES; ++raceType)
			{
				if (0 != (1 << raceType & (int) eventTypes))
					eventsPlayed += racesPlayedPerEventType[raceType];
			}
			return eventsPlayed;
		}

		public int GetTotalEventsWon(RaceTypeMask eventTypes)
		{
			int eventsWon = 0;
			for (int raceType = 0; raceType < NUM_RACE_TYPES; ++raceType)
			{
				if (0 != (1 << raceType & (int) eventTypes))
					eventsWon += racesWonPerEventType[raceType];
			}
			return eventsWon;
		}

		/// <summary>
		/// Does nothing unless Steam is initialized. Each counter keeps the larger of its local and
		/// Steam values, so neither source can lower it, and a stat that fails to read leaves the
		/// local value as it was. totalEventsPlayed is stored under the Steam name
		/// total_races_played.
		/// </summary>
		public override void UpdateStatsFromSteam()
		{
			if (!SteamManager.Initialized)
				return;

			int statValue = 0;
			if (SteamUserStats.GetStat("total_events_won", out statValue))
			{
				totalEventsWon = Mathf.Max(totalEventsWon, statValue);
			}

			if (SteamUserStats.GetStat("total_races_played", out statValue))
			{
				totalEventsPlayed = Mathf.Max(totalEventsPlayed, statValue);
			}

			if (SteamUserStats.GetStat("total_powerups_used", out statValue))
			{
				totalPowerUpsUsed = Mathf.Max(totalPowerUpsUsed, statValue);
			}

			if (SteamUserStats.GetStat("total_cars_destroyed", out statValue))
			{
				totalCarsDestroyed = Mathf.Max(totalCarsDestroyed, statValue);
			}

			// Distance is a float stat, so it is read through the float overload into its own
			// variable.
			float statValue2 = 0;
			if (SteamUserStats.GetStat("total_raced_distance", out statValue2))
			{
				totalRacedDistance = Mathf.Max(totalRacedDistance, statValue2);
			}
		}

		/// <summary>
		/// Writes the five counters to Steam. A failed write is only logged, and the remaining
		/// writes are still attempted.
		/// </summary>
		public override void UpdateSteamStats()
		{
			if (!SteamManager.Initialized)
				return;

			if (!SteamUserStats.SetStat("total_events_won", totalEventsWon))
			{
				Logger.Log(LogChannels.Steam, "Error setting stat total_events_won");
			}
			
			if (!SteamUserStats.SetStat("total_races_played", totalEventsPlayed))
			{
				Logger.Log(LogChannels.Steam, "Error setting stat total_races_played");
			}
			
			if (!SteamUserStats.SetStat("total_powerups_used", totalPowerUpsUsed))
			{
				Logger.Log(LogChannels.Steam, "Error setting stat total_powerups_used");
			}

			if (!SteamUserStats.SetStat("total_cars_destroyed", totalCarsDestroyed))
			{
				Logger.Log(LogChannels.Steam, "Error setting stat total_cars_destroyed");
			}

			if (!SteamUserStats.SetStat("total_raced_distance", totalRacedDistance))
			{
				Logger.Log(LogChannels.Steam, "Error setting stat total_raced_distance");
			}
		}

		public override void Serialize(IBasicSerializer serializer, string attribName)
		{
			serializer.StartObject(attribName);
			serializer.Serialize("totalEventsPlayed", totalEventsPlayed);
			serializer.Serialize("totalEventsWon", totalEventsWon);
			serializer.Serialize("totalPowerUpsUsed", totalPowerUpsUsed);

			serializer.Serialize("totalCarsDestroyed", totalCarsDestroyed);
			serializer.Serialize("totalRacedDistance", totalRacedDistance);

			Shared.Serialization.SerializerHelper.Serialize(serializer, "racesPlayedPerEventType", racesPlayedPerEventType);
			Shared.Serialization.SerializerHelper.Serialize(serializer, "racesWonPerEventType", racesWonPerEventType);

			serializer.EndObject(attribName);

			// The stats count as saved once written, and every save also pushes them to Steam.
			dirty = false;

			UpdateSteamStats();
		}

		public override bool Deserialize(IBasicDeserializer deserializer)
		{
			// &= on bool does not short-circuit, so every field is still read after an earlier
			// failure, and the method returns false if any read failed.
			bool readOk = true;
			readOk &= deserializer.Deserialize("totalEventsPlayed", ref totalEventsPlayed);
			readOk &= deserializer.Deserialize("totalEventsWon", ref totalEventsWon);
			readOk &= deserializer.Deserialize("totalPowerUpsUsed", ref totalPowerUpsUsed);

			readOk &= deserializer.Deserialize("totalCarsDestroyed", ref totalCarsDestroyed);
			readOk &= deserializer.Deserialize("totalRacedDistance", ref totalRacedDistance);

			readOk &= Shared.Serialization.DeserializerHelper.Deserialize(deserializer, "racesPlayedPerEventType", ref racesPlayedPerEventType);
			readOk &= Shared.Serialization.DeserializerHelper.Deserialize(deserializer, "racesWonPerEventType", ref racesWonPerEventType);

			// Arrays saved with a different number of race types are truncated or padded with
			// zeros to length 7, so the index loops above stay in range.
			if (racesPlayedPerEventType.Length != NUM_RACE_TYPES)
			{
				Array.Resize(ref racesPlayedPerEventType, NUM_RACE_TYPES);
			}
			if (racesWonPerEventType.Length != NUM_RACE_TYPES)
			{
				Array.Resize(ref racesWonPerEventType, NUM_RACE_TYPES);
			}

			// Merging from Steam after the local read lets the larger of the two values win for
			// the five shared counters.
			UpdateStatsFromSteam();

			return readOk;
		}
	}
}
