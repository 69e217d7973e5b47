/*
 * Runs AI states and, every TimeBetweenStateEvaluations seconds, asks each state for a priority on
 * the constant scale below. It switches to the state with the highest priority before the regular
 * update runs.
 */
using Shared.StateMachine;

namespace AI
{
	public abstract class AIBaseStateMachine : BaseStateMachine
	{
		public const int NotValidPriority = 0;
		public const int LowPriority = 10;
		public const int MediumPriority = 20;
		public const int HighPriority = 40;
		public const int KeepStatePriority = 60;
		public const int ForceStatePriority = 100;

		protected AIPlayer aiPlayer;
		public AIPlayer AIPlayer { get { return aiPlayer; } }

		protected float evaluationTimer = 0;
		public abstract float TimeBetweenStateEvaluations { get; }

		public AIBaseStateMachine(AIPlayer aiPlayer)
		{
			this.aiPlayer = aiPlayer;
		}

		public override void Update(float dt)
		{
			this.evaluationTimer += dt;
			if (this.evaluationTimer >= TimeBetweenStateEvaluations)
				this.EvaluateAllStates();
			base.Update(dt);
		}

		/// <summary>
		/// The comparison is strictly greater, so ties keep the lower index. With priorities [20,
		/// 40, 40], state 1 wins, and state 0 stays chosen if no other state beats it.
		/// </summary>
		private void EvaluateAllStates()
		{
			// The timer is reset to zero rather than reduced, so any time past the interval is
			// dropped.
			this.evaluationTimer = 0;

			// First Evaluate the initial state
			int priority = ((AIBaseState)this.states[0]).Evaluate();
			int newState = 0;

			// Evaluate the rest of the states only if the priority is higher than the previous one
			for (int k = 1; k < this.states.Length; k++)
			{
				int statePriority = ((AIBaseState)states[k]).Evaluate();
				if (statePriority > priority)
				{
					priority = statePriority;
					newState = k;
				}
			}

			// Change state if needed
			if (newState != currState)
				this.ChangeState(newState);
		}
	}
}
