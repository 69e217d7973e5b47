/*
 * Base for AI states that report a priority through Evaluate and stamp lastTimeExecuted with the
 * level time on each update and on exit; -1 means the state has not run yet.
 */
using UnityEngine;

using Shared.StateMachine;

namespace AI
{
	public abstract class AIBaseState : BaseState
	{
		protected AIPlayer AIPlayer { get { return ((AIBaseStateMachine)stateMachine).AIPlayer; } }

		protected float lastTimeExecuted = -1.0f;

		public abstract int Evaluate();

		public AIBaseState(AIBaseStateMachine stateMachine) : base(stateMachine)
		{
		}

		public override void Update(float dt)
		{
			lastTimeExecuted = Time.timeSinceLevelLoad;
			base.Update(dt);
		}

		public override void ExitState()
		{
			lastTimeExecuted = Time.timeSinceLevelLoad;
			base.ExitState();
		}
	}
}
