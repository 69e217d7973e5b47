/*
 * Runs the fixed-step physics of the registered race cars and their wheels, and picks one of four
 * strategies on each FixedUpdate according to updateType. Sequential calls every wheel and then
 * every car on the main thread. SequentialThreaded schedules raycast batches, then hands all cars
 * to one task and the wheels to tasks of up to eight through MultithreadTaskManager, then
 * busy-waits and finishes the work on the main thread. The two job modes copy wheel data into
 * NativeArrays and run Burst jobs that choose each wheel's ground hit and compute its suspension
 * force, while main-thread car or wheel work runs alongside. They read the persistent arrays that
 * Init fills, and they allocate TempJob arrays during a step and free them at its end.
 */
using Shared;
using Shared.MultiThread;
using Shared.Vehicle;

using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.Rendering;

using Unity.Mathematics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Burst;

namespace Vehicle
{
	/// <summary>
	/// Scene component that registers itself with ObjectTracker and is found or created through
	/// Create; cars and wheels add themselves through the Register methods.
	/// </summary>
	public class VehiclesPhysicsSystem : MonoBehaviour
	{
		/// <summary>
		/// Selects the FixedUpdate strategy. Count is not a mode: FixedUpdate has no case for it,
		/// so selecting it runs no physics step.
		/// </summary>
		public enum UpdateType
		{
			Sequential,
			SequentialThreaded,
			CarsWheelsJobs,
			MixedJobs,
			Count,
		}

		public UpdateType updateType = UpdateType.SequentialThreaded;

		/// <summary>
		/// registered prevents a second ObjectTracker registration. initialized marks that the
		/// persistent arrays exist, and DisposeAllocatedArrays only frees them when it is set.
		/// </summary>
		private bool registered = false;
		private bool initialized = false;

		/// <summary>
		/// RegisterCar fills cars and logicPlayers together; Update iterates logicPlayers and every
		/// physics mode iterates cars.
		/// </summary>
		private List<RaceCar> cars = new List<RaceCar>();
		private List<LogicPlayer> logicPlayers = new List<LogicPlayer>();
		/// <summary>
		/// A wheel's position in this list is its index into every per-wheel NativeArray, so the
		/// order must not change between Init and the job steps.
		/// </summary>
		private List<RaceWheelSim> wheels = new List<RaceWheelSim>(32);
		/// <summary>
		/// notBrokenWheels and curvaturePredictionWheels are cleared and refilled by
		/// ResetAndPrepareWheels on each job-mode step.
		/// </summary>
		private List<RaceWheelSim> notBrokenWheels = new List<RaceWheelSim>(32);
		private List<RaceWheelSim> curvaturePredictionWheels = new List<RaceWheelSim>(32);

		MultithreadTaskManager taskMgr;

		int groundLayer;

		/// <summary>
		/// Delegates are created once in Start and reused for every ExecuteTask call instead of
		/// converting a method group each frame.
		/// </summary>
		TaskWorkDelegate carWorkDelegate;
		TaskWorkDelegate wheelWorkDelegate;
		TaskFinishedDelegate carFinishedDelegate;
		TaskFinishedDelegate wheelFinishedDelegate;
		/// <summary>
		/// Set by FinishedAllCarsMultithreadFixedUpdate and polled in a busy loop by
		/// EndCarsMultithreadFixedUpdate; volatile makes the loop re-read it on every pass.
		/// </summary>
		volatile bool finishedUpdatingAllCars = false;

		TaskWorkDelegate allCarsWorkDelegate;
		TaskFinishedDelegate allCarsFinishedDelegate;
		TaskWorkDelegate multipleWheelsWorkDelegate;
		TaskFinishedDelegate multipleWheelsFinishDelegate;

		/// <summary>
		/// Inclusive wheel index range for one task; a full task of eight wheels starting at 8 is
		/// startIndex 8, endIndex 15.
		/// </summary>
		public struct WheelAsyncTaskInfo
		{
			public int startIndex;
			public int endIndex;

			public WheelAsyncTaskInfo(int start, int end)
			{
				this.startIndex = start;
				this.endIndex = end;
			}
		}

		/// <summary>
		/// Task-finish callbacks increment numWheelTasksFinished under the lock. totalWheelTasks is
		/// written only by the main thread while it queues tasks. EndWheelsMultithreadFixedUpdate
		/// compares the two values.
		/// </summary>
		object numWheelTasksFinishedLock = new object();
		volatile int numWheelTasksFinished = 0;
		int totalWheelTasks = 0;

		JobHandle handleRaycasts;
		JobHandle handleRaycastsNoVehicle;
		JobHandle handleFindBestRaycast;
		JobHandle suspensionJobHandle;

		#region Cached Arrays
		/// <summary>
		/// Maps each wheel index to its car's index in cars, found with IndexOf in Init.
		/// </summary>
		NativeArray<int> carIndexPerWheel;
		/// <summary>
		/// For example, car 0 with three colliders and car 1 with two give IDs [a,b,c,d,e] and
		/// offsets [0,3,5].
		/// </summary>
		NativeArray<int> carColliderIDs;     // Collider IDs of every car in the scene, grouped per car.
		NativeArray<int> carFirstColliderID; // Offset of each car's first collider in carColliderIDs, plus the end offset.
		                                     // The job's IsValidCollider() rejects hits against the wheel's own car colliders.

		NativeArray<float> wheelRadii;
		/// <summary>
		/// Snapshots of wheel and vehicle settings copied once in Init; the jobs read these copies,
		/// so later edits to a wheel's spring or radius do not reach them until Init runs again
		/// after DisposeAllocatedArrays.
		/// </summary>
		NativeArray<float> suspensionUpperPos;
		NativeArray<float> suspensionLowerPos;
		NativeArray<float> suspensionSpringKs;
		NativeArray<float> suspensionDampingKs;
		NativeArray<float> totalCarMassesPerWheel;
		NativeArray<float> carMassSuportedByWheel;
		NativeArray<float> suspensionWheelInGroundForceFactors;
		#endregion

		#region Temporary (Allocated and Deallocated every frame)
		/// <summary>
		/// One entry per car, filled by PrepareCarsForUpdate and read by the suspension job through
		/// carIndexPerWheel.
		/// </summary>
		NativeArray<int> numWheelsOnGroundPerCar;
		NativeArray<float> timeJumpingPerCar;

		/// <summary>
		/// One command per wheel. The results hold two slots per wheel, at 2i and 2i+1, which is
		/// the layout the hit-selection job walks.
		/// </summary>
		NativeArray<RaycastCommand> wheelRaycastCommands;
		NativeArray<RaycastCommand> wheelRaycastCommandsNoVehicle;
		NativeArray<RaycastHit> wheelRaycastResults;
		NativeArray<RaycastHit> wheelRaycastResultsNoVehicle;

		/// <summary>
		/// Distance returned by PrepareRaycastCommand. The hit job accepts a hit closer than this,
		/// or any hit on the Ground layer.
		/// </summary>
		NativeArray<float> normalRaycastDists;

		/// <summary>
		/// Hit data copied out of the RaycastHit results, because a Burst job cannot read managed
		/// Collider objects. A collider ID of 0 with a distance of float.MaxValue marks an empty
		/// slot.
		/// </summary>
		NativeArray<int> wheelRaycastsHitColliderIDs;
		NativeArray<float> wheelRaycastsHitDists;
		NativeArray<int> wheelRaycastsHitLayers;
		NativeArray<bool> wheelRaycastsHitIsTrigger;

		/// <summary>
		/// Per wheel, the result slot that the job chose, or -1 when no slot passed the checks.
		/// </summary>
		NativeArray<int> wheelRaycastsClosestHitIndexes;

		/// <summary>
		/// Collider ID and distance of each wheel's chosen hit, with 0 and float.MaxValue when
		/// there is none; these are the suspension job's ground input.
		/// </summary>
		NativeArray<int> hitColliderIDs;
		NativeArray<float> hitDists;
		NativeArray<float3> wheelUpVectors;

		/// <summary>
		/// Each wheel's Vehicle.TimeGrounded, copied per wheel so the job needs no car lookup for
		/// it.
		/// </summary>
		NativeArray<float> perWheelCarTimeGrounded;

		/// <summary>
		/// In/out suspension state: copied from each WheelSuspension before the job and written
		/// back after it for wheels that are not broken.
		/// </summary>
		NativeArray<float> suspensionDisplacements;
		NativeArray<float> suspensionSpeeds;
		NativeArray<float> suspensionActualDisplacements;
		NativeArray<float> suspensionIdealDisplacements;
		NativeArray<float> suspensionDistsToGround;
		NativeArray<float> suspensionLastDisplacements;
		NativeArray<float3> suspensionSpringForces;
		#endregion

		#region Unity Methods
		private void Awake()
		{
			if (!registered)
			{
				ObjectTracker.RegisterObject(this);
				registered = true;
			}
		}

		/// <summary>
		/// Frees only the persistent arrays; the TempJob arrays are allocated and freed inside each
		/// physics step.
		/// </summary>
		private void OnDestroy()
		{
			if (registered)
			{
				ObjectTracker.UnregisterObject(this);
				registered = false;
			}

			DisposeAllocatedArrays();
		}

		/// <summary>
		/// Creates the task pool used by SequentialThreaded and binds the work and finish callbacks
		/// that its tasks run.
		/// </summary>
		private void Start()
		{
			taskMgr = MultithreadTaskManager.Create();

			carWorkDelegate = RaceCar.DoSequentialThreadedFixedUpdate;
			carFinishedDelegate = RaceCar.FinishedSequentialThreadedFixedUpdate;
			wheelWorkDelegate = RaceWheelSim.DoMultithreadFixedUpdate;
			wheelFinishedDelegate = RaceWheelSim.FinishMultithreadFixedUpdate;

			allCarsWorkDelegate = AllCarsMultithreadFixedUpdate;
			allCarsFinishedDelegate = FinishedAllCarsMultithreadFixedUpdate;
			multipleWheelsWorkDelegate = MultipleWheelsMultithreadFixedUpdate;
			multipleWheelsFinishDelegate = FinishedMultipleWheelsMultithreadFixedUpdate;
		}

		/// <summary>
		/// Each player's async track logic started in the previous Update is ended before that
		/// player's sync update. New async work starts only after every player has run its sync
		/// update, so it overlaps the rest of the frame.
		/// </summary>
		private void Update()
		{
			float dt = Time.deltaTime;
			foreach (var player in logicPlayers)
			{
				player.EndAsyncTrackLogicUpdate();
				player.DoSyncUpdate(dt);
			}

			foreach (var player in logicPlayers)
			{
				player.StartAsyncTrackLogicUpdate(dt);
			}
		}

		/// <summary>
		/// Every mode uses Time.fixedDeltaTime as dt; an UpdateType without a case skips the step.
		/// </summary>
		private void FixedUpdate()
		{
			float dt = Time.fixedDeltaTime;

			switch (updateType)
			{
				case UpdateType.Sequential:
					SequentialFixedUpdate(dt);
					break;

				case UpdateType.SequentialThreaded:
					SequentialThreadedFixedUpdate(dt);
					break;

				case UpdateType.CarsWheelsJobs:
					CarsWheelsJobsFixedUpdate(dt);
					break;

				case UpdateType.MixedJobs:
					MixedJobsFixedUpdate(dt);
					break;
			}
		}
		#endregion

		#region Public Interface
		/// <summary>
		/// A car that is already registered is ignored, so its Player is never added to
		/// logicPlayers twice.
		/// </summary>
		public void RegisterCar(RaceCar car)
		{
			int index = cars.IndexOf(car);
			if (index < 0)
			{
				cars.Add(car);
				logicPlayers.Add(car.Player);
			}
		}

		public void UnregisterCar(RaceCar car)
		{
			cars.Remove(car);
		}

		/// <summary>
		/// Duplicate registrations are ignored; the registration order sets the wheel indexes that
		/// Init later packs.
		/// </summary>
		public void RegisterWheelSim(RaceWheelSim wheel)
		{
			int index = wheels.IndexOf(wheel);
			if (index < 0)
			{
				wheels.Add(wheel);
			}
		}

		public void UnregisterWheelSim(RaceWheelSim wheel)
		{
			wheels.Remove(wheel);
		}

		/// <summary>
		/// Safe to call repeatedly. It returns without setting initialized until the registered
		/// counts match the expected game setup, so a caller can retry once every car and wheel has
		/// registered.
		/// </summary>
		public void Init()
		{
			if (initialized)
			{
				return;
			}

			var gameSetupInfo = GameSetupInfo.Instance;

			// The expected car count is the player count, plus six in Destruction races, with four
			// wheels per car: eight players in Destruction gives 14 cars and 56 wheels.
			int numCars = gameSetupInfo.players.Length;
			if (gameSetupInfo.eventSetup.eventType == RaceType.Destruction)
			{
				numCars += 6;
			}

			int numWheels = 4 * numCars;

			// A count mismatch leaves every persistent array unallocated and initialized false.
			if (cars.Count != numCars || wheels.Count != numWheels)
			{
				return;
			}

			groundLayer = LayerMask.NameToLayer("Ground");

			#region Fill up arrays
			// Looks up each wheel's owning car by reference in cars to build the per-wheel car
			// index.
			carIndexPerWheel = new NativeArray<int>(numWheels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
			{
				for (int i = 0; i < numWheels; i++)
				{
					var wheelCar = wheels[i].WheelInfo.car as RaceCar;
					int carIndex = cars.IndexOf(wheelCar);
					carIndexPerWheel[i] = carIndex;
				}
			}

			// Flattens every collider under each car, inactive ones included because of the true
			// argument, into one ID table with per-car start offsets.
			List<int> tempColliderIDs = new List<int>();
			{
				carFirstColliderID = new NativeArray<int>(numCars + 1, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
				for (int i = 0; i < numCars; i++)
				{
					var colliders = cars[i].GetComponentsInChildren<Collider>(true);
					carFirstColliderID[i] = tempColliderIDs.Count;
					for (int j = 0; j < colliders.Length; j++)
					{
						int instanceId = colliders[j].GetInstanceID();
						tempColliderIDs.Add(instanceId);
					}
				}
				// The extra end offset lets the job read carFirstColliderID[carIndex + 1] for the
				// last car too.
				carFirstColliderID[numCars] = tempColliderIDs.Count;

				carColliderIDs = new NativeArray<int>(tempColliderIDs.ToArray(), Allocator.Persistent);
			}

			// UninitializedMemory is fine here because the loop below writes every element.
			wheelRadii = new NativeArray<float>(numWheels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
			suspensionUpperPos = new NativeArray<float>(numWheels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
			suspensionLowerPos = new NativeArray<float>(numWheels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
			suspensionSpringKs = new NativeArray<float>(numWheels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
			suspensionDampingKs = new NativeArray<float>(numWheels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
			totalCarMassesPerWheel = new NativeArray<float>(numWheels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
			carMassSuportedByWheel = new NativeArray<float>(numWheels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
			suspensionWheelInGroundForceFactors = new NativeArray<float>(numWheels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
			for (int i = 0; i < numWheels; i++)
			{
				var wheel = wheels[i];

				wheelRadii[i] = wheel.radius;
				suspensionUpperPos[i] = wheel.suspensionSpring.upperPos;
				suspensionLowerPos[i] = wheel.suspensionSpring.lowerPos;
				suspensionSpringKs[i] = wheel.suspensionSpring.spring;
				suspensionDampingKs[i] = wheel.suspensionSpring.damper;
				totalCarMassesPerWheel[i] = wheel.Vehicle.mass;
				carMassSuportedByWheel[i] = wheel.suspensionSpring.carMassOnSpring;
				suspensionWheelInGroundForceFactors[i] = wheel.Vehicle.suspensionWheelInGroundForceFactor;
			}
			#endregion

			initialized = true;
		}

		/// <summary>
		/// Resets initialized after freeing, so Init can allocate the arrays again.
		/// </summary>
		private void DisposeAllocatedArrays()
		{
			if (!initialized)
			{
				return;
			}

			carIndexPerWheel.Dispose();
			carColliderIDs.Dispose();
			carFirstColliderID.Dispose();

			wheelRadii.Dispose();
			suspensionUpperPos.Dispose();
			suspensionLowerPos.Dispose();
			suspensionSpringKs.Dispose();
			suspensionDampingKs.Dispose();
			totalCarMassesPerWheel.Dispose();
			carMassSuportedByWheel.Dispose();
			suspensionWheelInGroundForceFactors.Dispose();

			initialized = false;
		}
		#endregion

		#region Sequential Version
		/// <summary>
		/// All wheels update before any car within the step.
		/// </summary>
		private void SequentialFixedUpdate(float dt)
		{
			foreach (var wheel in wheels)
			{
				wheel.DoFixedUpdate(dt);
			}
			foreach (var car in cars)
			{
				car.DoFixedUpdate(dt);
			}
		}
		#endregion

		#region Sequential Threaded Version
		/// <summary>
		/// The raycasts are scheduled first so they run while the cars are prepared. The wheel
		/// tasks start only after the raycasts complete, and the car results are synced before the
		/// wheel results.
		/// </summary>
		private void SequentialThreadedFixedUpdate(float dt)
		{
			StartWheelsAsyncRaycast(dt);
			StartCarsMultithreadFixedUpdate(dt);
			StartWheelsMultithreadFixedUpdate(dt);

			EndCarsMultithreadFixedUpdate(dt);
			EndWheelsMultithreadFixedUpdate(dt);
		}
		#endregion

		#region Cars and Wheels with Jobs
		/// <summary>
		/// Runs all car work on the main thread before the job-based wheel pass, then frees the
		/// TempJob arrays that both passes allocated.
		/// </summary>
		private void CarsWheelsJobsFixedUpdate(float dt)
		{
			FixedUpdateCarsParted(dt);
			FixedUpdateWheels(dt);

			DisposeTempArrays();
		}
		#endregion

		#region Mixed Job Version
		/// <summary>
		/// Each Start call schedules a job, and the car or wheel calls after it run on the main
		/// thread while that job works. The matching End call completes the job before its output
		/// is read. PrepareCarsForUpdate must run before StartSuspensionJob because the job reads
		/// the per-car arrays it fills.
		/// </summary>
		private void MixedJobsFixedUpdate(float dt)
		{
			ResetAndPrepareWheels(dt);
			int numWheels = wheels.Count;
			int totalRaycasts = numWheels * 2;

			StartWheelRaycasts(numWheels, totalRaycasts);

			PrepareCarsForUpdate(dt);
			UpdateCarPhysicsParameters(dt);

			EndWheelRaycastAndStartFindBestHit(numWheels, totalRaycasts);

			ApplyCarForces(dt);
			OtherCarFixedUpdates(dt);

			EndFindBestHitAndAnalyze(numWheels);

			StartSuspensionJob(dt, numWheels);

			UpdateWheelsVelocities(dt);
			ApplyWheelsForces(dt);

			EndSuspensionJobAndApplyForces();

			UpdateCurvaturePredictionWheels(dt);

			DisposeTempArrays();
		}
		#endregion

		#region Methods for Async Update
		/// <summary>
		/// Car preparation runs on the main thread; then one task runs the rest of the update for
		/// the whole list. The flags are cleared before the task is queued so a finish callback
		/// cannot be overwritten.
		/// </summary>
		void StartCarsMultithreadFixedUpdate(float dt)
		{
			foreach (var car in cars)
			{
				car.PrepareVariablesFixedUpdate(dt);
				car.UpdateEngineAndGearbox(dt);
				car.CalculateGroundPositionAndNormal(dt);

				car.FinishedMultithreadUpdate = false;
			}

			finishedUpdatingAllCars = false;
			taskMgr.ExecuteTask(cars, allCarsWorkDelegate, allCarsFinishedDelegate);
		}

		/// <summary>
		/// Casts two rays per wheel: one with the wheel's RaycastMask and one with
		/// RaycastNoVehiclesMask. The arrays live until StartWheelsMultithreadFixedUpdate has
		/// analyzed the results and freed them.
		/// </summary>
		void StartWheelsAsyncRaycast(float dt)
		{
			int numWheels = wheels.Count;
			int totalRaycasts = 2 * numWheels;

			wheelRaycastResults = new NativeArray<RaycastHit>(totalRaycasts, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			wheelRaycastResultsNoVehicle = new NativeArray<RaycastHit>(totalRaycasts, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			wheelRaycastCommands = new NativeArray<RaycastCommand>(numWheels, Allocator.TempJob);
			wheelRaycastCommandsNoVehicle = new NativeArray<RaycastCommand>(numWheels, Allocator.TempJob);

			normalRaycastDists = new NativeArray<float>(numWheels, Allocator.TempJob);
			for (int i = 0; i < wheels.Count; i++)
			{
				var wheel = wheels[i];

				wheel.ResetUpdateAttribs();
				wheel.UpdateCachedAttribs(dt);

				float normalDist;
				var raycastCmd = RaceWheelSim.PrepareRaycastCommand(wheel.Position, wheel.Up, wheel.radius,
					wheel.suspensionSpring.lowerPos, wheel.suspensionSpring.upperPos, wheel.IsGrounded, wheel.RaycastMask, out normalDist);

				// Same origin, direction and length as the normal ray, with only the mask changed
				// and at most two hits.
				var raycastCmdNoVehicle = new RaycastCommand(raycastCmd.from, raycastCmd.direction, raycastCmd.distance, wheel.RaycastNoVehiclesMask, 2);

				normalRaycastDists[i] = normalDist;

				wheelRaycastCommands[i] = raycastCmd;
				wheelRaycastCommandsNoVehicle[i] = raycastCmdNoVehicle;
			}

			// Both batches get empty dependencies, so the two can run at the same time; 4 is the
			// minimum number of commands handed to each worker batch.
			handleRaycasts = RaycastCommand.ScheduleBatch(wheelRaycastCommands, wheelRaycastResults, 4, new JobHandle());
			handleRaycastsNoVehicle = RaycastCommand.ScheduleBatch(wheelRaycastCommandsNoVehicle, wheelRaycastResultsNoVehicle, 4, new JobHandle());

			// Starts the scheduled batches now, so they run while the car preparation executes.
			JobHandle.ScheduleBatchedJobs();
		}

		/// <summary>
		/// Analyzes the raycast results on the main thread and then queues wheel tasks of eight in
		/// index order. With 20 wheels the tasks cover 0-7, 8-15 and 16-19, so totalWheelTasks is
		/// 3.
		/// </summary>
		void StartWheelsMultithreadFixedUpdate(float dt)
		{
			handleRaycasts.Complete();
			handleRaycastsNoVehicle.Complete();

			lock (numWheelTasksFinishedLock)
			{
				numWheelTasksFinished = 0;
			}
			totalWheelTasks = 0;

			int nextWheelToStart = 0;
			for (int i = 0; i < wheels.Count; i++)
			{
				var wheel = wheels[i];

				if (!wheel.IsBroken)
				{
					int firstRaycastIndex = i * 2;
					// Passes the out distance from PrepareRaycastCommand and the command's full
					// ray length as two separate values.
					float normalRaycastDist = wheelRaycastCommands[i].distance;
					wheel.AnalyzeExternalDoubleRaycastResults(wheelRaycastResults, wheelRaycastResultsNoVehicle, firstRaycastIndex, normalRaycastDists[i], normalRaycastDist);

					wheel.CalculateWheelGroundVelocity();

				} else {

					wheel.UpdateBrokenWheel(dt);
				}

				// The flag is cleared before the task that covers this wheel is queued, because
				// that task starts only once i reaches the end of its group of eight.
				wheel.FinishedMultithreadFixedUpdate = false;

				// Every 8 wheels, start a new task
				if (((i + 1) % 8) == 0)
				{
					WheelAsyncTaskInfo taskInfo = new WheelAsyncTaskInfo(nextWheelToStart, i);
					taskMgr.ExecuteTask(taskInfo, multipleWheelsWorkDelegate, multipleWheelsFinishDelegate);

					nextWheelToStart = i + 1;
					totalWheelTasks++;
				}
			}

			// Queues the remaining wheels when the count is not a multiple of eight.
			if (nextWheelToStart != wheels.Count)
			{
				WheelAsyncTaskInfo taskInfo = new WheelAsyncTaskInfo(nextWheelToStart, wheels.Count - 1);
				taskMgr.ExecuteTask(taskInfo, multipleWheelsWorkDelegate, multipleWheelsFinishDelegate);
				totalWheelTasks++;
			}

			// The raycast data has been consumed by the analysis loop above, so this mode frees it
			// here rather than through DisposeTempArrays.
			wheelRaycastResults.Dispose();
			wheelRaycastResultsNoVehicle.Dispose();
			wheelRaycastCommands.Dispose();
			wheelRaycastCommandsNoVehicle.Dispose();
			normalRaycastDists.Dispose();
		}

		/// <summary>
		/// Blocks the main thread until the finish callback reports the car task done, then runs
		/// each car's main-thread part.
		/// </summary>
		void EndCarsMultithreadFixedUpdate(float dt)
		{
			do {} while (!finishedUpdatingAllCars);
			foreach (var car in cars)
			{
				car.DoSyncSequentialThreadedFixedUpdate(dt);
			}
		}
		/// <summary>
		/// Each wheel waits until its own task has finished or until every queued wheel task has
		/// been counted, then runs its main-thread part.
		/// </summary>
		void EndWheelsMultithreadFixedUpdate(float dt)
		{
			foreach (var wheel in wheels)
			{
				do { } while (!wheel.FinishedMultithreadFixedUpdate && numWheelTasksFinished < totalWheelTasks);

				wheel.DoSyncPostMultithreadFixedUpdate(dt);
			}
		}

		/// <summary>
		/// Static task body: obj is the cars list passed to ExecuteTask, and the cars are updated
		/// in list order on the task's thread.
		/// </summary>
		static void AllCarsMultithreadFixedUpdate(System.Object obj)
		{
			var cars = obj as List<RaceCar>;
			foreach (var car in cars)
			{
				RaceCar.DoSequentialThreadedFixedUpdate(car);
			}
		}
		/// <summary>
		/// Sets the done flag whether or not the task threw, so the busy wait in
		/// EndCarsMultithreadFixedUpdate ends even after an error. The exception is only logged.
		/// </summary>
		void FinishedAllCarsMultithreadFixedUpdate(System.Object obj, System.Exception e)
		{
			finishedUpdatingAllCars = true;

			var cars = obj as List<RaceCar>;
			foreach (var car in cars)
			{
				car.FinishedMultithreadUpdate = true;
			}

			if (e != null)
			{
				Debug.LogWarningFormat("Error while executing all cars updates: {0}", e.ToString());
			}
		}

		/// <summary>
		/// Walks the inclusive range from WheelAsyncTaskInfo through the shared wheels list.
		/// </summary>
		void MultipleWheelsMultithreadFixedUpdate(System.Object obj)
		{
			WheelAsyncTaskInfo taskInfo = (WheelAsyncTaskInfo)obj;
			for (int i = taskInfo.startIndex; i <= taskInfo.endIndex; i++)
			{
				RaceWheelSim.DoMultithreadFixedUpdate(wheels[i]);
			}
		}

		/// <summary>
		/// The counter is incremented before the per-wheel flags are set. Either one lets
		/// EndWheelsMultithreadFixedUpdate pass, and an error is only logged.
		/// </summary>
		void FinishedMultipleWheelsMultithreadFixedUpdate(System.Object obj, System.Exception e)
		{
			lock (numWheelTasksFinishedLock)
			{
				numWheelTasksFinished++;
			}

			WheelAsyncTaskInfo taskInfo = (WheelAsyncTaskInfo)obj;
			for (int i = taskInfo.startIndex; i <= taskInfo.endIndex; i++)
			{
				wheels[i].FinishedMultithreadFixedUpdate = true;
			}

			if (e != null)
			{
				Debug.LogWarningFormat("Error while executing multiple wheels updates ({0}-{1}): {2}", taskInfo.startIndex, taskInfo.endIndex, e.ToString());
			}
		}
		#endregion

		#region Methods for Cars and Wheels with Jobs
		/// <summary>
		/// Runs every step for one car before moving to the next car, whereas FixedUpdateCarsParted
		/// runs each step across all cars before the next step.
		/// </summary>
		void FixedUpdateCarsNormal(float dt)
		{
			numWheelsOnGroundPerCar = new NativeArray<int>(cars.Count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			timeJumpingPerCar = new NativeArray<float>(cars.Count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			for (int i = 0; i < cars.Count; i++)
			{
				var car = cars[i];
				car.PrepareVariablesFixedUpdate(dt);
				car.UpdateEngineAndGearbox(dt);

				car.UpdateCarPhysicsParameters(dt);
				car.ApplyCarForces(dt);
				car.UpdateStickToGround(dt);
				car.UpdateInterpolation(dt);
				car.ApplyMultithreadForces(dt);
			}
		}

		void FixedUpdateCarsParted(float dt)
		{
			PrepareCarsForUpdate(dt);
			UpdateCarPhysicsParameters(dt);
			ApplyCarForces(dt);
			OtherCarFixedUpdates(dt);
		}

		/// <summary>
		/// Takes the per-car NumWheelsOnGround and TimeJumping after the car preparation, for the
		/// suspension job.
		/// </summary>
		void PrepareCarsForUpdate(float dt)
		{
			numWheelsOnGroundPerCar = new NativeArray<int>(cars.Count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			timeJumpingPerCar = new NativeArray<float>(cars.Count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			for (int i = 0; i < cars.Count; i++)
			{
				var car = cars[i];

				car.PrepareVariablesFixedUpdate(dt);
				car.UpdateEngineAndGearbox(dt);

				numWheelsOnGroundPerCar[i] = car.NumWheelsOnGround;
				timeJumpingPerCar[i] = car.TimeJumping;
			}
		}

		void UpdateCarPhysicsParameters(float dt)
		{
			foreach (var car in cars)
			{
				car.UpdateCarPhysicsParameters(dt);
			}
		}

		void ApplyCarForces(float dt)
		{
			foreach (var car in cars)
			{
				car.ApplyCarForces(dt);
			}
		}

		void OtherCarFixedUpdates(float dt)
		{
			foreach (var car in cars)
			{
				car.UpdateStickToGround(dt);
				car.UpdateInterpolation(dt);
				car.ApplyMultithreadForces(dt);
			}
		}

		/// <summary>
		/// Fully synchronous raycast phase, followed by the suspension job; wheel velocities and
		/// forces are computed on the main thread while that job runs.
		/// </summary>
		public void FixedUpdateWheels(float dt)
		{
			ResetAndPrepareWheels(dt);

			int numWheels = wheels.Count;
			int totalRaycasts = numWheels * 2;

			DoWheelsRaycasts(numWheels, totalRaycasts);

			StartSuspensionJob(dt, numWheels);

			UpdateWheelsVelocities(dt);
			ApplyWheelsForces(dt);

			EndSuspensionJobAndApplyForces();

			UpdateCurvaturePredictionWheels(dt);
		}

		/// <summary>
		/// Broken wheels get UpdateBrokenWheel instead of joining notBrokenWheels. The curvature
		/// list may contain broken wheels, and UpdateCurvaturePredictionWheels skips them.
		/// </summary>
		void ResetAndPrepareWheels(float dt)
		{
			notBrokenWheels.Clear();
			curvaturePredictionWheels.Clear();
			for (int i = 0; i < wheels.Count; i++)
			{
				var wheel = wheels[i];

				wheel.ResetUpdateAttribs();

				if (!wheel.IsBroken)
				{
					notBrokenWheels.Add(wheel);
				}
				else
				{
					wheel.UpdateBrokenWheel(dt);
				}

				if (wheel.UseRoadCurvaturePrediction)
				{
					curvaturePredictionWheels.Add(wheel);
				}
			}
		}

		/// <summary>
		/// Frees the TempJob arrays that the job modes allocate within one step; the NoVehicle
		/// arrays are not included because only SequentialThreaded allocates them, and it frees
		/// them itself.
		/// </summary>
		void DisposeTempArrays()
		{
			numWheelsOnGroundPerCar.Dispose();
			timeJumpingPerCar.Dispose();

			wheelRaycastResults.Dispose();
			wheelRaycastCommands.Dispose();
			normalRaycastDists.Dispose();

			wheelRaycastsHitColliderIDs.Dispose();
			wheelRaycastsHitDists.Dispose();
			wheelRaycastsHitLayers.Dispose();
			wheelRaycastsHitIsTrigger.Dispose();

			wheelRaycastsClosestHitIndexes.Dispose();

			hitColliderIDs.Dispose();
			hitDists.Dispose();

			wheelUpVectors.Dispose();
			perWheelCarTimeGrounded.Dispose();

			suspensionDisplacements.Dispose();
			suspensionSpeeds.Dispose();
			suspensionActualDisplacements.Dispose();
			suspensionIdealDisplacements.Dispose();
			suspensionDistsToGround.Dispose();
			suspensionLastDisplacements.Dispose();
			suspensionSpringForces.Dispose();
		}

		void DoWheelsRaycasts(int numWheels, int totalRaycasts)
		{
			StartWheelRaycasts(numWheels, totalRaycasts);

			EndWheelRaycastAndStartFindBestHit(numWheels, totalRaycasts);

			EndFindBestHitAndAnalyze(numWheels);
		}

		/// <summary>
		/// Ray origin and direction come from the live transform; radius and spring limits come
		/// from the arrays copied in Init.
		/// </summary>
		void StartWheelRaycasts(int numWheels, int totalRaycasts)
		{
			wheelRaycastResults = new NativeArray<RaycastHit>(totalRaycasts, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			wheelRaycastCommands = new NativeArray<RaycastCommand>(numWheels, Allocator.TempJob);

			normalRaycastDists = new NativeArray<float>(numWheels, Allocator.TempJob);
			wheelUpVectors = new NativeArray<float3>(numWheels, Allocator.TempJob);
			for (int i = 0; i < wheels.Count; i++)
			{
				var wheel = wheels[i];
				var wheelTransform = wheel.transform;
				Vector3 wheelUpVector = wheelTransform.up;
				wheelUpVectors[i] = wheelUpVector;

				float normalDist;
				wheelRaycastCommands[i] = RaceWheelSim.PrepareRaycastCommand(wheelTransform.position, wheelUpVector, wheelRadii[i],
					suspensionLowerPos[i], suspensionUpperPos[i], wheel.IsGrounded, wheel.RaycastMask, out normalDist);

				normalRaycastDists[i] = normalDist;
			}

			handleRaycasts = RaycastCommand.ScheduleBatch(wheelRaycastCommands, wheelRaycastResults, 4, new JobHandle());

			JobHandle.ScheduleBatchedJobs();
		}

		/// <summary>
		/// Completes the raycast batch, flattens every result slot into plain arrays, and schedules
		/// the parallel job that picks one slot per wheel.
		/// </summary>
		void EndWheelRaycastAndStartFindBestHit(int numWheels, int totalRaycasts)
		{
			handleRaycasts.Complete();

			wheelRaycastsHitColliderIDs = new NativeArray<int>(totalRaycasts, Allocator.TempJob);
			wheelRaycastsHitDists = new NativeArray<float>(totalRaycasts, Allocator.TempJob);
			wheelRaycastsHitLayers = new NativeArray<int>(totalRaycasts, Allocator.TempJob);
			wheelRaycastsHitIsTrigger = new NativeArray<bool>(totalRaycasts, Allocator.TempJob);
			for (int i = 0; i < totalRaycasts; i++)
			{
				var hit = wheelRaycastResults[i];
				var collider = hit.collider;
				// A slot without a collider gets ID 0 and float.MaxValue, which the job treats as
				// the end of that wheel's hits.
				if (collider != null)
				{
					wheelRaycastsHitColliderIDs[i] = collider.GetInstanceID();
					wheelRaycastsHitDists[i] = wheelRaycastResults[i].distance;
					wheelRaycastsHitLayers[i] = collider.gameObject.layer;
					wheelRaycastsHitIsTrigger[i] = collider.isTrigger;
				}
				else
				{
					wheelRaycastsHitColliderIDs[i] = 0;
					wheelRaycastsHitDists[i] = float.MaxValue;
					wheelRaycastsHitLayers[i] = 0;
					wheelRaycastsHitIsTrigger[i] = false;
				}
			}

			wheelRaycastsClosestHitIndexes = new NativeArray<int>(numWheels, Allocator.TempJob);
			var findHitJob = new FindValidFirstRaycastHitJob()
			{ 
				hitColliderIDs = wheelRaycastsHitColliderIDs,
				hitDistances = wheelRaycastsHitDists,
				hitLayers = wheelRaycastsHitLayers,
				hitIsTrigger = wheelRaycastsHitIsTrigger,
				carIndexPerWheel = carIndexPerWheel,
				carColliderIDs = carColliderIDs,
				carFirstColliderID = carFirstColliderID,

				normalRaycastDists = normalRaycastDists,
				groundLayer = groundLayer,

				closestHitIndexes = wheelRaycastsClosestHitIndexes,
			};

			handleFindBestRaycast = findHitJob.Schedule(numWheels, 4, new JobHandle());

			JobHandle.ScheduleBatchedJobs();
		}

		/// <summary>
		/// Completes the hit job and applies each wheel's chosen hit. With index -1 the wheel gets
		/// a default RaycastHit and a distance of float.MaxValue, and its collider ID becomes 0.
		/// </summary>
		void EndFindBestHitAndAnalyze(int numWheels)
		{
			handleFindBestRaycast.Complete();

			hitColliderIDs = new NativeArray<int>(numWheels, Allocator.TempJob);
			hitDists = new NativeArray<float>(numWheels, Allocator.TempJob);

			for (int i = 0; i < wheels.Count; i++)
			{
				var wheel = wheels[i];
				var hitResult = wheelRaycastsClosestHitIndexes[i] >= 0 ? wheelRaycastResults[wheelRaycastsClosestHitIndexes[i]] : new RaycastHit() { };
				float hitDist = wheelRaycastsClosestHitIndexes[i] >= 0 ? hitResult.distance : float.MaxValue;
				wheel.SetRaycastHit(hitResult);
				wheel.AnalyzeRaycastResults(hitDist, wheelRaycastCommands[i].distance);

				hitColliderIDs[i] = hitResult.collider != null ? hitResult.collider.GetInstanceID() : 0;
				hitDists[i] = hitDist;
			}
		}

		/// <summary>
		/// Copies the current suspension state and car grounded time into TempJob arrays and
		/// schedules the force job; nothing reads the output arrays until
		/// EndSuspensionJobAndApplyForces completes it.
		/// </summary>
		void StartSuspensionJob(float dt, int numWheels)
		{
			perWheelCarTimeGrounded = new NativeArray<float>(numWheels, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);

			suspensionDisplacements = new NativeArray<float>(numWheels, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			suspensionSpeeds = new NativeArray<float>(numWheels, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			suspensionActualDisplacements = new NativeArray<float>(numWheels, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			suspensionIdealDisplacements = new NativeArray<float>(numWheels, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			suspensionDistsToGround = new NativeArray<float>(numWheels, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			suspensionLastDisplacements = new NativeArray<float>(numWheels, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			suspensionSpringForces = new NativeArray<float3>(numWheels, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			for (int i = 0; i < numWheels; i++)
			{
				var wheel = wheels[i];
				var susp = wheel.WheelSuspension;
				perWheelCarTimeGrounded[i] = wheel.Vehicle.TimeGrounded;
				suspensionDisplacements[i] = susp.Displacement;
				suspensionSpeeds[i] = susp.Speed;
			}

			var instance = VehicleManager.Instance;
			var calcForceJob = new CalcWheelSuspensionForcesJob()
			{
				carIndexPerWheel = carIndexPerWheel,

				wheelRadii = wheelRadii,
				suspensionUpperPos = suspensionUpperPos,
				suspensionLowerPos = suspensionLowerPos,
				suspensionSpringKs = suspensionSpringKs,
				suspensionDampingKs = suspensionDampingKs,
				carMasses = totalCarMassesPerWheel,
				suspensionWheelInGroundForceFactors = suspensionWheelInGroundForceFactors,

				hitColliderIDs = hitColliderIDs,
				hitDistances = hitDists,
				wheelUps = wheelUpVectors,
				carTimeGrounded = perWheelCarTimeGrounded,
				carMassOnWheel = carMassSuportedByWheel,

				numWheelsOnGroundPerCar = numWheelsOnGroundPerCar,
				timeJumpingPerCar = timeJumpingPerCar,

				dt = dt,
				timeInAirToRemoveSuspensionForces = instance.physicsParams.timeInAirToRemoveSuspensionForces,
				suspCarTimeGroundedToAllowDownwardsForce = instance.physicsParams.suspensionTimeGroundedToAllowDownwardsForce,

				displacements = suspensionDisplacements,
				suspensionSpeeds = suspensionSpeeds,
				actualDisplacements = suspensionActualDisplacements,
				idealDisplacements = suspensionIdealDisplacements,
				distsToGround = suspensionDistsToGround,
				lastDisplacements = suspensionLastDisplacements,
				springForces = suspensionSpringForces,
			};
			// Runs one Execute per wheel index, in batches of at least four.
			suspensionJobHandle = calcForceJob.Schedule(wheels.Count, 4, new JobHandle());
		}

		/// <summary>
		/// Broken wheels keep their suspension state untouched and receive no spring force, even
		/// though the job computed values for them.
		/// </summary>
		void EndSuspensionJobAndApplyForces()
		{
			suspensionJobHandle.Complete();
			for (int i = 0; i < wheels.Count; i++)
			{
				var wheel = wheels[i];

				if (!wheel.IsBroken)
				{
					var susp = wheel.WheelSuspension;
					susp.Displacement = suspensionDisplacements[i];
					susp.Speed = suspensionSpeeds[i];
					susp.ActualDisplacement = suspensionActualDisplacements[i];
					susp.IdealDisplacement = suspensionIdealDisplacements[i];
					susp.DistToGround = suspensionDistsToGround[i];
					susp.LastDisplacement = suspensionLastDisplacements[i];
					susp.ApplySuspensionForce(suspensionSpringForces[i]);
				}
			}
		}

		/// <summary>
		/// Broken wheels are skipped here and in ApplyWheelsForces.
		/// </summary>
		void UpdateWheelsVelocities(float dt)
		{
			foreach (var wheel in wheels)
			{
				if (!wheel.IsBroken)
				{
					wheel.CalculateGroundVelocities();
					wheel.AdaptAngularVelocityToGroundSpeed(dt);
					wheel.UpdateWheelRPM(dt);
				}
			}
		}

		void ApplyWheelsForces(float dt)
		{
			foreach (var wheel in wheels)
			{
				if (!wheel.IsBroken)
				{
					wheel.ApplyWheelForces(dt);
				}
			}
		}

		void UpdateCurvaturePredictionWheels(float dt)
		{
			foreach (var wheel in curvaturePredictionWheels)
			{
				if (!wheel.IsBroken)
				{
					wheel.UpdateRoadCurvaturePredictionSuspension(dt);
				}
			}
		}
		#endregion

		/// <summary>
		/// Gets a reference to the VehiclesPhysicsSystem instance already instanced in the scene.
		/// If there is no instanced object, creates a new gameObject and adds the component to it.
		/// </summary>
		public static VehiclesPhysicsSystem Create()
		{
			
			// Lookup order: the ObjectTracker entry, then any instance in the scene, then a new
			// GameObject.
			VehiclesPhysicsSystem instance = ObjectTracker.GetObject<VehiclesPhysicsSystem>();

			if (instance == null)
			{
				instance = FindObjectOfType<VehiclesPhysicsSystem>();
			}
			if (instance == null)
			{
				var go = new GameObject("Vehicle Physics System");
				instance = go.AddComponent<VehiclesPhysicsSystem>();
			}

			// A found instance whose Awake has not run yet is registered here, and the registered
			// flag stops Awake from registering it again.
			if (!instance.registered)
			{
				ObjectTracker.RegisterObject(instance);
				instance.registered = true;
			}

			return instance;
		}

		#region Jobs
		/// <summary>
		/// Finds which hit is valid for every wheel.
		/// </summary>
		[BurstCompile]
		public struct FindValidFirstRaycastHitJob : IJobParallelFor
		{
			// Inputs
			[ReadOnly] public NativeArray<int> hitColliderIDs;
			[ReadOnly] public NativeArray<float> hitDistances;
			[ReadOnly] public NativeArray<int> hitLayers;
			[ReadOnly] public NativeArray<bool> hitIsTrigger;

			[ReadOnly] public NativeArray<int> carIndexPerWheel;		//  Indexes to access cars below
																		//  ↓
			[ReadOnly] public NativeArray<int> carColliderIDs;			// [ Car0_1, Car0_2, ..., CarN_1, CarN_2 ]
			[ReadOnly] public NativeArray<int> carFirstColliderID;		// [ Car0_offset, Car1_offset, ..., CarN_offset, LastNext_offset ]
			[ReadOnly] public NativeArray<float> normalRaycastDists;

			[ReadOnly] public int groundLayer;

			// Outputs
			public NativeArray<int> closestHitIndexes;

			/// <summary>
			/// Examines wheel i's slots 2i and 2i+1 and stops at the first empty one. A hit is kept
			/// if it is closer than the best so far, lies within normalDist or is on the Ground
			/// layer, and is a non-trigger collider that is not part of the wheel's own car. For
			/// example, slot 2i on the wheel's own car at 0.3 and slot 2i+1 on the ground at 0.5
			/// give bestIndex 2i+1.
			/// </summary>
			public void Execute(int i)
			{
				float bestDist = float.MaxValue;
				int bestIndex = -1;

				int carIndex = carIndexPerWheel[i];
				int colliderIndex = carFirstColliderID[carIndex];
				int nextCarColliderIndex = carFirstColliderID[carIndex + 1];

				for (int j = 2 * i; j < 2 * (i + 1); j++)
				{
					if (hitColliderIDs[j] == 0)
					{
						break;
					}
	
					float normalDist = normalRaycastDists[i];
					float hitDist = hitDistances[j];
					if (hitDist < bestDist)
					{
						if (hitDist < normalDist || hitLayers[j] == groundLayer)
						{
							if (IsValidCollider(hitColliderIDs[j], hitIsTrigger[j], colliderIndex, nextCarColliderIndex))
							{
								bestDist = hitDist;
								bestIndex = j;
							}
						}
					}
				}

				closestHitIndexes[i] = bestIndex;
			}

			/// <summary>
			/// Triggers fail at once because the loop never runs. Otherwise the loop's update
			/// clause compares colId with every ID in [startIndex, endIndex) and stops at the first
			/// match; with offsets 3 and 5 it checks entries 3 and 4.
			/// </summary>
			private bool IsValidCollider(int colId, bool isTrigger, int startIndex, int endIndex)
			{
				bool valid = !isTrigger;

				for (int g = startIndex; valid && g < endIndex; valid = (colId != carColliderIDs[g]), g++)
				{}

				return valid;
			}
		}

		/// <summary>
		/// Job to calculate the forces of the wheels' suspensions,
		/// </summary>
		[BurstCompile]
		public struct CalcWheelSuspensionForcesJob : IJobParallelFor
		{
			[ReadOnly] public NativeArray<int> carIndexPerWheel;

			[ReadOnly] public NativeArray<float> wheelRadii;
			[ReadOnly] public NativeArray<float> suspensionUpperPos;
			[ReadOnly] public NativeArray<float> suspensionLowerPos;
			[ReadOnly] public NativeArray<float> suspensionSpringKs;
			[ReadOnly] public NativeArray<float> suspensionDampingKs;
			[ReadOnly] public NativeArray<float> carMasses;
			[ReadOnly] public NativeArray<float> suspensionWheelInGroundForceFactors;

			[ReadOnly] public NativeArray<int> hitColliderIDs;
			[ReadOnly] public NativeArray<float> hitDistances;
			[ReadOnly] public NativeArray<float3> wheelUps;

			[ReadOnly] public NativeArray<float> carTimeGrounded;
			[ReadOnly] public NativeArray<float> carMassOnWheel;

			[ReadOnly] public NativeArray<int> numWheelsOnGroundPerCar;
			[ReadOnly] public NativeArray<float> timeJumpingPerCar;

			[ReadOnly] public float dt;
			[ReadOnly] public float timeInAirToRemoveSuspensionForces;
			[ReadOnly] public float suspCarTimeGroundedToAllowDownwardsForce;

			public NativeArray<float> displacements;
			public NativeArray<float> suspensionSpeeds;
			public NativeArray<float> actualDisplacements;
			public NativeArray<float> idealDisplacements;
			public NativeArray<float> distsToGround;
			public NativeArray<float> lastDisplacements;
			public NativeArray<float3> springForces;

			/// <summary>
			/// For wheel i: computes displacement from the chosen hit, then the spring and damping
			/// force, clamps the force by sign and grounded time, adds the wheel-in-ground push,
			/// fades the force while the whole car is airborne, and points it along the wheel's up
			/// vector.
			/// </summary>
			public void Execute(int i)
			{
				var colId = hitColliderIDs[i];
				var hitDist = hitDistances[i];
				var radius = wheelRadii[i];
				var suspUpperPos = suspensionUpperPos[i];
				var suspLowerPos = suspensionLowerPos[i];

				// The previous displacement is saved before CalculateDisplacement replaces it,
				// because the damping speed needs both values.
				lastDisplacements[i] = displacements[i];

				float actualDisplacement, idealDisplacement, distToGround, displacement;
				CalculateDisplacement(colId, hitDist, radius, suspUpperPos, suspLowerPos, out actualDisplacement, out idealDisplacement, out distToGround, out displacement);

				float displacementForceMag, totalForceMag;
				float speed = suspensionSpeeds[i];
				CalculateSpringForce(dt, actualDisplacement, displacement, lastDisplacements[i], distToGround,
					suspUpperPos, suspLowerPos, suspensionSpringKs[i], suspensionDampingKs[i], carMasses[i], ref speed, out displacementForceMag, out totalForceMag);

				// If test displacement is smaller than ideal displacement and ray suggests wheel is inside the ground, suspension pushes wheel outwards.
				if (displacementForceMag > 0)
				{
					totalForceMag = Mathf.Max(totalForceMag, 0);
				}
				else if (displacementForceMag < 0 && carTimeGrounded[i] < suspCarTimeGroundedToAllowDownwardsForce)
				{
					// Allowing the wheel to go upwards before the car is grounded for a while improves behavior when falling down/starting, etc.
					// But if the spring just went over its max displacement because of a quick change in height (top a slope, for example), then the suspension can push downwards without problem.
					totalForceMag = 0;
				}

				float wheelInGroundExtraForce = CalculateWheelInGroundExtraForce(dt, actualDisplacement, suspUpperPos, carMassOnWheel[i], suspensionWheelInGroundForceFactors[i]);
				totalForceMag += wheelInGroundExtraForce;

				var carIndex = carIndexPerWheel[i];
				float3 force;
				// When no wheel of the car is grounded, the force fades as the jump goes on: with
				// timeInAirToRemoveSuspensionForces 0.5 and timeJumping 0.25 it is halved, and it
				// reaches zero at 0.5.
				if (numWheelsOnGroundPerCar[carIndex] == 0)
				{
					// Remove the wheel force if the car is high above ground
					float timeJumping = timeJumpingPerCar[carIndex];
					float airRatio = Mathf.Clamp01(timeJumping / timeInAirToRemoveSuspensionForces);
					float groundRatio = 1f - airRatio;
					totalForceMag *= groundRatio;
				}

				force = totalForceMag * wheelUps[i];

				// Update Per Wheel stuff
				suspensionSpeeds[i] = speed;
				actualDisplacements[i] = actualDisplacement;
				idealDisplacements[i] = idealDisplacement;
				distsToGround[i] = distToGround;
				displacements[i] = displacement;
				
				springForces[i] = force;
			}

			/// <summary>
			/// With radius 0.4, upper 0.1, lower 0.5 and a hit at 0.9: actual = 0.9 - 0.7 = 0.2,
			/// distToGround = max(0, 0.2 - 0.5) = 0, and ideal = clamp(0.2, 0.1, 0.5) = 0.2.
			/// Without a hit, all displacements sit at lowerPos and distToGround is 0.
			/// </summary>
			void CalculateDisplacement(int colliderId, float hitDist, float radius, float suspUpperPos, float suspLowerPos,
				out float actualDisplacement, out float idealDisplacement, out float distToGround, out float displacement)
			{
				if (colliderId != 0)
				{
					actualDisplacement = hitDist - ((2f * radius) - suspUpperPos); 
					distToGround = Mathf.Max(0, actualDisplacement - suspLowerPos);
					idealDisplacement = Mathf.Clamp(actualDisplacement, suspUpperPos, suspLowerPos);
				}
				else
				{
					idealDisplacement = suspLowerPos;
					actualDisplacement = idealDisplacement;
					distToGround = 0;
				}

				displacement = idealDisplacement;
			}

			void CalculateSpringForce(float dt, float actualDisplacement, float displacement, float lastDisplacement, float distToGround,
				float suspUpperPos, float suspLowerPos, float springK, float dampK, float carMass,
				ref float speed, out float displacementForceMag, out float totalForceMag)
			{
				// The cubic yields -0.5 at x = 0, 0.5 at x = 0.5 and 1.5 at x = 1, with x clamped
				// to [-1, 2]. With upper 0.1, lower 0.5 and actual 0.2: suspLength 0.1, test 0.3,
				// x = 0.75, and the force is 0.8125 times 0.4 times springK. A wheel 0.2 above the
				// ground gives x = -0.5 and -4.5 times the same scale, pulling it down.
				float maxDisplacement = suspLowerPos - suspUpperPos;

				// Displacement force:
				// 4x^3 - 6x^2 + 4x - 0.5
				displacementForceMag = 0;
				{
					float testDisplacement = 0f;

					// Test the suspension with a length of (max + min) / 2 as if there was no ground,
					// if the distance to the ground is closer than that, push the wheel out.
					if (distToGround <= 0)
					{
						float suspLength = actualDisplacement - suspUpperPos;
						testDisplacement = maxDisplacement - suspLength;
					}
					else
					{
						testDisplacement = -distToGround;
					}

					float normalizedForceMagnitude = Mathf.Clamp((testDisplacement / maxDisplacement), -1f, 2f);
					float correctionMagnitude = 4f*normalizedForceMagnitude*normalizedForceMagnitude*normalizedForceMagnitude -6f*normalizedForceMagnitude*normalizedForceMagnitude + 4f*normalizedForceMagnitude - 0.5f;
					displacementForceMag = correctionMagnitude * (maxDisplacement * springK);
				}

				// Speed is the change in displacement over the step: 0.2 to 0.22 with dt 0.02
				// gives 1, and the damping force is then dampK times carMass.
				speed = (displacement - lastDisplacement) / dt;
				float dampingForce = speed * dampK * carMass;
				dampingForce = Mathf.Max(dampingForce, 0); // Clamp this value so the damping doesn't fight the spring forces so much

				totalForceMag = displacementForceMag - dampingForce;
			}

			/// <summary>
			/// Grows with the square of how far actualDisplacement has gone above upperPos: with
			/// upper 0.1 and actual 0.05 the excess is 0.05, giving factor * 0.0025 * mass / dt. It
			/// is zero while the wheel stays within the spring range.
			/// </summary>
			float CalculateWheelInGroundExtraForce(float dt, float actualDisplacement, float suspUpperPos, float carMassOnSpring, float wheelInGroundForceFactor)
			{
				float exceedingDistanceFromSpring = Mathf.Max(0f, suspUpperPos - actualDisplacement);

				return wheelInGroundForceFactor * exceedingDistanceFromSpring * exceedingDistanceFromSpring * carMassOnSpring / dt;
			}
		}

		#endregion
	}
}
