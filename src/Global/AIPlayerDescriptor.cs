/*
 * Chooses the AI opponents for a race. One instance holds the serialized roster in players. Start
 * keeps the first instance across scene loads and destroys later copies, and Create or Instance
 * reach it. GetRandomPlayersForRace walks the roster in a shuffled order, lets each chosen entry
 * roll a vehicle class by weight within the filter, and resolves the rolled id and paintjob
 * through VehicleManager. A single MultithreadRandom serves both the order and every roll.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Shared;

using Shared.Menus;
using Shared.MultiThread;

using Debug = UnityEngine.Debug;

// AI Player
public class AIPlayersDefinition : MonoBehaviour
{
    /// <summary>
    /// Strides for walking the roster; each is prime, so unless the roster size is a multiple of
    /// the chosen stride the walk visits every entry once before repeating.
    /// </summary>
    private readonly int[]                     RandomIncValues   = { 11, 17, 19, 29 };
    private          MultithreadRandom           random          = new MultithreadRandom();

    private static AIPlayersDefinition  instance;
    
    public AIPlayerInfo[] players;

    public static AIPlayersDefinition Instance => instance;
    
    /// <summary>
    /// Returns the cached instance, or searches for an active one when none is cached yet; the
    /// result is null if none exists.
    /// </summary>
    public static AIPlayersDefinition Create()
    {
        if (instance==null)
        {
            instance = FindObjectOfType<AIPlayersDefinition>();
        }

        return instance;
    }
    

    void Start()
    {
        // Destroy duplicates.
        if (instance!=null && instance!=this)
        {
            Destroy(this.gameObject);
            return;
        }
        
        instance = this;
        DontDestroyOnLoad(this.gameObject);
    }

    
    // Get final list
    //==============================
    public List<AIPlayerForRace> GetRandomPlayersForRace(int numPlayers, VehicleClass vehicleFilter)
    {
        // Select "numPlayers" from the players list:
        int numTotalPlayers        = Mathf.Min(numPlayers, players.Length);
        
        // - Prepare Output.
        List<AIPlayerForRace> output = new(numTotalPlayers);
        
        var vehicleManager         = VehicleManager.Instance;
        
        // Create a random index for a random list of players
        int initialIndex           = random.Range(numTotalPlayers);
        int randomIncIndex         = random.Range(RandomIncValues.Length);
        int rndInc                 = RandomIncValues[randomIncIndex];

        for (int i=0; i<numTotalPlayers; i++)
        {
            // The start index plus i times the stride, modulo the roster size: with 8 players,
            // start 2 and stride 11 the picks are 2, 5, 0, 3. The count was already capped at
            // players.Length above.
            int playerIndex      = (initialIndex + i*rndInc) % players.Length;
            var playerInfo       = players[playerIndex];
            var playerData       = new AIPlayerForRace();
            
            playerData.name      = playerInfo.LocalizedName;
            var vehiclePaint     = playerInfo.PickRandomVehicle(vehicleFilter, random);
            playerData.vehicle   = vehicleManager.GetVehicleInfo(vehiclePaint.id);
            playerData.paintjob  = playerData.vehicle.GetPaintjob(vehiclePaint.paintjob);
            // A paintjob name that isn't found on the vehicle falls back to the vehicle's first
            // paintjob.
            if (playerData.paintjob==null)
            {
                playerData.paintjob = playerData.vehicle.paintjobs[0];
            }
            
            output.Add(playerData);
        }

        return output;
    }
    
    //==============================

    
    // Classes to store information
    //==============================
    [Serializable]
    public class AIPlayerVehicleInfo
    {
        /// <summary>
        /// id is looked up by VehicleManager.GetVehicleInfo, paintjob by the vehicle's GetPaintjob,
        /// and chancesForCar is this class's weight in PickRandomVehicle.
        /// </summary>
        public string id          = "";
        public string paintjob    = "";
        public int    chancesForCar = 1;
    }
    
    
    [Serializable]
    public class AIPlayerInfo
    {
        public string nonLocName  = "";
        public AIPlayerVehicleInfo whackyCar     = new();
        public AIPlayerVehicleInfo muscleCar     = new();
        public AIPlayerVehicleInfo granTurismo   = new();
        public AIPlayerVehicleInfo supercar      = new();
        public AIPlayerVehicleInfo singleSeater  = new();

        
        /// <summary>
        /// nonLocName is a localization key, resolved again on every read.
        /// </summary>
        public string LocalizedName => LocalizationManager.Get(nonLocName);


        /// <summary>
        /// Weighted roll. The first pass sums the weights of the classes the filter allows, and the
        /// roll is taken over that sum. The second pass walks the same classes in the same order,
        /// adding each weight until the roll falls below the running total. With all five classes
        /// allowed and weights 1, 2, 1, 1, 1 the total is 6, and a roll of 2 lands in muscleCar
        /// (running totals 1, then 3).
        /// </summary>
        public AIPlayerVehicleInfo PickRandomVehicle(VehicleClass filter, MultithreadRandom random)
        {
            int sumPercentages = 0;
            if (VehicleManager.IsClassAllowed( VehicleClass.WhackyCars, filter))   sumPercentages += whackyCar.chancesForCar;
            if (VehicleManager.IsClassAllowed( VehicleClass.MuscleCars, filter))   sumPercentages += muscleCar.chancesForCar;
            if (VehicleManager.IsClassAllowed( VehicleClass.GranTurismo, filter))  sumPercentages += granTurismo.chancesForCar;
            if (VehicleManager.IsClassAllowed( VehicleClass.Supercars, filter))    sumPercentages += supercar.chancesForCar;
            if (VehicleManager.IsClassAllowed( VehicleClass.SingleSeaters, filter))sumPercentages += singleSeater.chancesForCar;
            
            int rnd = random.Range(sumPercentages);
            
            AIPlayerVehicleInfo output = null;
            sumPercentages = 0;
            if (VehicleManager.IsClassAllowed( VehicleClass.WhackyCars, filter))
            {
                 sumPercentages+= whackyCar.chancesForCar;
                 if (rnd < sumPercentages)
                 {
                     output = whackyCar;
                 }
            }

            if (output==null && VehicleManager.IsClassAllowed( VehicleClass.MuscleCars, filter))
            {
                sumPercentages+= muscleCar.chancesForCar;
                if (rnd < sumPercentages)
                {
                    output = muscleCar;
                }
            }
            if (output==null && VehicleManager.IsClassAllowed( VehicleClass.GranTurismo, filter))
            {
                sumPercentages+= granTurismo.chancesForCar;
                if (rnd < sumPercentages)
                {
                    output = granTurismo;
                }
            }
            if (output==null && VehicleManager.IsClassAllowed( VehicleClass.Supercars, filter))
            {
                sumPercentages+= supercar.chancesForCar;
                if (rnd < sumPercentages)
                {
                    output = supercar;
                }
            }

            // Single seaters come last, so any roll that is not below the first four running
            // totals lands here.
            if (output==null)
            {
                output = singleSeater;
            }
            
            return output;
        }
    }
    
    
    [Serializable]
    public class AIPlayerForRace
    {
        public string        name;
        public VehicleInfo   vehicle;
        public PaintjobInfo  paintjob; 
    }
    //==============================

}
