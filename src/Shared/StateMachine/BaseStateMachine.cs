namespace Shared.StateMachine
{
    // Holds one instance of each of its NumStates states (made by CreateState) and runs the current one.
    public abstract class BaseStateMachine
    {
        protected BaseState[] states;
        protected int currState = -1;

        public int CurrentState { get { return currState; } }

        public abstract int NumStates { get; }

        protected abstract BaseState CreateState(int stateType);

        protected virtual int GetInitialState()
        {
            return 0;
        }

        // Creates the states and enters the initial one
        public void Init()
        {
            states = new BaseState[NumStates];
            for (int i = 0; i < states.Length; i++)
            {
                states[i] = CreateState(i);
            }

            currState = -1;
            ChangeState(GetInitialState());
        }

        public T GetState<T>(int stateType) where T : BaseState
        {
            return states[stateType] as T;
        }

        // The new state is already the current one while its EnterState runs
        public void ChangeState(int newState)
        {
            if (currState >= 0)
            {
                states[currState].ExitState();
            }

            currState = newState;
            states[currState].EnterState();
        }

        // Updates the current state, then moves to the state it asks for (unless its update already changed state)
        public virtual void Update(float dt)
        {
            if (currState < 0)
            {
                return;
            }

            int updatedState = currState;
            BaseState state = states[currState];
            state.Update(dt);
            if (currState != updatedState)
            {
                return;
            }

            int nextState = state.MustChangeState();
            if (nextState != currState)
            {
                ChangeState(nextState);
            }
        }
    }
}
