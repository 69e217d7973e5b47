/*
 * Configures the shared AI state machine for destruction derby. It reports one state slot per
 * derby state type, re-evaluates every half second, builds the three derby states on demand and
 * starts in GoToCenter. Each state it creates receives this machine, through which it reads the
 * current state and the AI player.
 */
using Shared;
using Shared.StateMachine;
using UnityEngine;

namespace AI
{
    public class DestructionDerbyStateMachine : AIBaseStateMachine
    {
        /// <summary>
        /// Distance along the desired direction at which every derby state places the steering
        /// point it writes to the AI player.
        /// </summary>
        public const float DistAheadForTarget = 30.0f;
        public const float EvaluationPeriod = 0.5f;
        public override int NumStates => (int)AIDestructionDerbyStateType.Count;
        public override float TimeBetweenStateEvaluations { get => EvaluationPeriod; }

        public DestructionDerbyStateMachine(AIPlayer aiPlayer) : base(aiPlayer)
        {
        }

        /// <summary>
        /// Returns null for any id outside the three derby states, including Count.
        /// </summary>
        protected override BaseState CreateState(int stateType)
        {
            BaseState ret = null;
            switch ((AIDestructionDerbyStateType)stateType)
            {
                case AIDestructionDerbyStateType.GoToCenter:
                    ret = new DDGoToCenter(this);
                    break;
                case AIDestructionDerbyStateType.AttackPlayer:
                    ret = new DDAttackPlayer(this);
                    break;
                case AIDestructionDerbyStateType.GoToPointOfInterest:
                    ret = new DDGoToPointOfInterest(this);
                    break;
            }
            return ret;
        }

        protected override int GetInitialState()
        {
            return (int)AIDestructionDerbyStateType.GoToCenter;
        }
    }
}
