/*
 * Fills one row of the results table, either from a LogicPlayer still in the scene or from a
 * stored PlayerResultInfo. Both overloads set the name and the localized vehicle name, then reuse
 * the fastest-lap and race-time columns according to event type. In DestructionDerby those columns
 * show wrecks inflicted and times wrecked. In Destruction the race-time column shows dummy cars
 * wrecked and the fastest-lap column is hidden. Elimination leaves the fastest lap blank, and
 * other modes show fastest lap and total time.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace Menus
{
    public class ResultsRowWidget : MonoBehaviour
    {
        public TextMeshProUGUI posLabel;
        public TextMeshProUGUI nameLabel;
        public TextMeshProUGUI carLabel;
        public TextMeshProUGUI fastestLapLabel;
        public TextMeshProUGUI raceTimeLabel;

        void Start()
        {
        }

        public void FillInfo(LogicPlayer player)
        {
            // PlayerIndex must index GameSetupInfo's players array; that setup entry supplies the
            // name and the vehicle id.
            PlayerSetupInfo playerSetup = GameSetupInfo.Instance.players[player.PlayerIndex];

            // Name
            string name = playerSetup.name;
            nameLabel.text = name;

            // Vehicle Name
            VehicleInfo vehicleInfo = VehicleManager.Instance.GetVehicleInfo(playerSetup.vehicleInfo.vehicleId);
            carLabel.text = vehicleInfo.LocalizedName;

            // Different data depending on event type
            RaceType eventType = GameSetupInfo.Instance.eventSetup.eventType;
            switch(eventType)
            {
                case RaceType.DestructionDerby:
                    fastestLapLabel.text = player.Stats.numWreckedPlayers.ToString();
                    raceTimeLabel.text = player.Stats.timesWrecked.ToString();
                    break;

                case RaceType.Destruction:
                    raceTimeLabel.text = player.Stats.numDummyCarsWrecked.ToString();
                    fastestLapLabel.gameObject.SetActive(false);
                    break;

                default:
                    if (eventType != RaceType.Elimination)
                    {
                        // Fastest lap
                        List<float> lapTimes = player.LapTimes;
                        float fastestLap = 0.0f;
                        if (lapTimes.Count > 0)
                        {
                            fastestLap = lapTimes[0];

                            for (int i = 1; i < lapTimes.Count; ++i)
                            {
                                float v = lapTimes[i];
                                if (v < fastestLap)
                                {
                                    fastestLap = v;
                                }
                            }
                        }
                        string fastestLapStr = Shared.Utils.TimeToString(fastestLap);
                        fastestLapLabel.text = fastestLapStr;
                    }
                    else
                    {
                        fastestLapLabel.text = "";
                    }

                    // Total Race Time
                    string raceTimeStr = Shared.Utils.TimeToString(player.TotalRaceTime);
                    raceTimeLabel.text = raceTimeStr;
                    break;
            }
        }

        /// <summary>
        /// Same layout as the LogicPlayer overload, but the fastest lap comes precomputed from the
        /// result record, while the event type is still read from the current GameSetupInfo.
        /// </summary>
        public void FillInfo(PlayerResultInfo player)
        {
            // Name
            string name = player.name;
            nameLabel.text = name;

            // Vehicle Name
            VehicleInfo vehicleInfo = VehicleManager.Instance.GetVehicleInfo(player.vehicleId);
            carLabel.text = vehicleInfo.LocalizedName;

            // Different data depending on event type
            RaceType eventType = GameSetupInfo.Instance.eventSetup.eventType;
            switch (eventType)
            {
                case RaceType.DestructionDerby:
                    fastestLapLabel.text = player.stats.numWreckedPlayers.ToString();
                    raceTimeLabel.text = player.stats.timesWrecked.ToString();
                    break;

                case RaceType.Destruction:
                    raceTimeLabel.text = player.stats.numDummyCarsWrecked.ToString();
                    fastestLapLabel.gameObject.SetActive(false);
                    break;

                default:
                    if (eventType != RaceType.Elimination)
                    {
                        // Fastest lap
                        string fastestLapStr = Shared.Utils.TimeToString(player.FastestLap);
                        fastestLapLabel.text = fastestLapStr;
                    }
                    else
                    {
                        fastestLapLabel.text = "";
                    }

                    // Total Race Time
                    string raceTimeStr = Shared.Utils.TimeToString(player.totalRaceTime);
                    raceTimeLabel.text = raceTimeStr;
                    break;
            }
        }
    }
}
