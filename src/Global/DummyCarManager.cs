/*
 * Keeps a fixed pool of six AI dummy cars and shows them during a race. Init creates every car
 * inactive on the grid and puts it in the hidden list. Update then runs a state machine: it waits
 * until the race is running, brings back one hidden car at a time, and on race finish eliminates
 * the active cars and later disables all of them. activeCars and hiddenCars split the pool between
 * them. HideCar moves a car back to the hidden list, so it can be spawned again. Init fills the
 * pool, so call it before the race starts.
 */
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using Vehicle;
using Shared.Inputs;
using Shared.Net;

public class DummyCarManager
{
	public enum State
	{
		WaitingToStart,
		InRace,
		FinishedWaitingToDisappear,
		Finished,
		Count
	}

	public const int NumDummyCars = 6;
	public const float MinRaceTimeToStartShowingCars = 3.0f;
	public const float TimeToDestroyCars = 3.0f;
	public const float TimeToRespawnCar = 1.5f;
	public const float DistanceToRespawnAheadOfPlayer = 150.0f;	// how far does the player have to be for the car to respawn ahead
	public const float MaxDistanceToStayFromPlayer = 500.0f;
	public const float MaxTimeToStayOutOfDistToRespawn = 1.0f;

	RaceManager raceMgr;
	bool initialized = false;

	/// <summary>
	/// Zero is WaitingToStart.
	/// </summary>
	State state = 0;
	float timer = 0.0f;
	float spawnTimer = 0.0f;
	float distanceNextRespawn = DistanceToRespawnAheadOfPlayer;

	// all the dummy cars
	RaceCar[] dummyCars;

	List<RaceCar> activeCars = new List<RaceCar>();

	List<RaceCar> hiddenCars = new List<RaceCar>();

	public RaceManager RaceMgr {
		get { return raceMgr; }
	}

	public bool Initialized {
		get { return initialized; }
	}

	/// <summary>
	/// Each read flips the stored sign, so successive reads give 150, -150, 150 and so on.
	/// </summary>
	public float DistanceNextRespawn {
		get {
			float ret = distanceNextRespawn;
			distanceNextRespawn = -distanceNextRespawn;
			return ret;
		}
	}

	public List<RaceCar> ActiveCars {
		get { return activeCars; }
	}

	public DummyCarManager(RaceManager raceMgr)
	{
		this.raceMgr = raceMgr;
	}

	public void Init()
	{
		if(initialized)
			return;

		VehicleManager vehMgr = VehicleManager.Instance;
		GameSetupInfo gameSetup = GameSetupInfo.Instance;

		PlayerSetupInfo setup = new PlayerSetupInfo();
		// One setup object is reused for every car, and only its index changes per loop.
		setup.index = -1; // needs to be updated per dummy car
		setup.name = "Dummy Car";
		setup.inputType = InputType.AI;
		setup.networkPlayer = null;
		setup.rewiredPlayer = null;
		setup.skill = 0.5f;
		setup.vehicleInfo = new VehicleSetupInfo();
		setup.vehicleInfo.vehicleId = "_DummyCar";
		setup.vehicleInfo.paintjobId = "";
		setup.vehicleInfo.upgradesInfo = null;
	
		dummyCars = new RaceCar[NumDummyCars];
		for(int i = 0; i < NumDummyCars; ++i)
		{
			GameObject go = GameObject.Instantiate(vehMgr.dummyCarPrefab);
			go.name = string.Format("{0} {1}", "Dummy Car", (i+1));
			go.SetActive(false);

			dummyCars[i] = go.GetComponent<RaceCar>();

			// Dummy indices start after the local players. With 2 local players the cars take grid
			// slots 2 to 7.
			int idx = gameSetup.NumLocalPlayers + i;
			setup.index = idx;

			dummyCars[i].Init(true, idx, setup);

			go.transform.position = raceMgr.grid.GetWorldPos(idx);
			go.transform.rotation = raceMgr.grid.GetWorldRot(idx);
		}

		activeCars.Clear();
		hiddenCars.Clear();
		// Every car starts hidden, and UpdateInRace reveals them one by one.
		hiddenCars.AddRange(dummyCars);

		initialized = true;
	}

	public void Update(float dt)
	{
		switch(state)
		{
			case State.WaitingToStart :
				UpdateWaitingToStart();
				break;
			case State.InRace :
				UpdateInRace(dt);
				break;
			case State.FinishedWaitingToDisappear :
				UpdateFinishedWaitingToDisappear(dt);
				break;
			case State.Finished :
				UpdateFinished();
				break;
		}
	}

	void UpdateWaitingToStart()
	{
		// Both conditions must hold. At RaceTime 2.9 the state stays WaitingToStart.
		if(raceMgr.CurrState >= RaceState.InRace && raceMgr.RaceTime >= MinRaceTimeToStartShowingCars)
		{
			state = State.InRace;
			timer = 0.0f;
			// A spawnTimer of zero lets the first car appear on the first InRace update.
			spawnTimer = 0.0f;
		}
	}

	void UpdateInRace(float dt)
	{
		// Active cars are eliminated at once. Disabling them is left to the next state after
		// TimeToDestroyCars.
		if(raceMgr.CurrState == RaceState.RaceFinished)
		{
			state = State.FinishedWaitingToDisappear;
			timer = 0.0f;
			for(int i = 0; i < activeCars.Count; ++i)
				activeCars[i].Player.EliminatePlayer();
			return;
		}

		// if we are here, race is currently ongoing
		if(hiddenCars.Count > 0)
		{
			spawnTimer -= dt;

			if(spawnTimer <= 0.0f)
			{
				// add one car

				// just grab one of the hidden cars
				RaceCar car = hiddenCars[hiddenCars.Count-1];
				hiddenCars.RemoveAt(hiddenCars.Count-1);

				activeCars.Add(car);

				car.gameObject.SetActive(true);
				car.Player.RespawnCarInTime(0.0f);

				// Later cars appear one every 1.5 seconds while any remain hidden.
				spawnTimer = TimeToRespawnCar;
			}
		}
	}

	void UpdateFinishedWaitingToDisappear(float dt)
	{
		timer += dt;
		if(timer >= TimeToDestroyCars)
		{
			state = State.Finished;
			timer = 0.0f;

			// "destroy" all of them by simply disabling them
			activeCars.Clear();
			// This disables the whole pool, including cars still hidden.
			for(int i = 0; i < dummyCars.Length; ++i)
				dummyCars[i].gameObject.SetActive(false);
		}
	}

	void UpdateFinished()
	{
		// nothing to do
	}

	/// <summary>
	/// Cars not in the active list are ignored. A hidden car goes back into the spawn queue and is
	/// revived on a later spawn tick.
	/// </summary>
	public void HideCar(RaceCar car)
	{
		// try to find this car in the active cars
		int idx = activeCars.IndexOf(car);
		if(idx < 0)
		{
			return;
		}

		activeCars.RemoveAt(idx);
		hiddenCars.Add(car);
		car.gameObject.SetActive(false);
	}
}
