namespace Shared.StateMachine
{
    // A state of a BaseStateMachine. timer counts the seconds since the state was entered.
    public abstract class BaseState
    {
        protected BaseStateMachine stateMachine;
        protected bool active;
        protected float timer;

        public float Timer { get { return timer; } }

        // Index of this state in its machine
        public abstract int TypeIdentifier { get; }

        public BaseState(BaseStateMachine stateMachine)
        {
            this.stateMachine = stateMachine;
        }

        public virtual void EnterState()
        {
            active = true;
            timer = 0.0f;
        }

        public virtual void ExitState()
        {
            active = false;
        }

        public virtual void Update(float dt)
        {
            timer += dt;
        }

        // The state the machine must be in after this update: this one unless overridden
        public virtual int MustChangeState()
        {
            return TypeIdentifier;
        }
    }
}
