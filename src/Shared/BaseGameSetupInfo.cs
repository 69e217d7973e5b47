namespace Shared
{
    // Base of the game's setup singleton: the signed-in user and the framework's navigation requests.
    public abstract class BaseGameSetupInfo
    {
        private static BaseGameSetupInfo baseInst;

        public BaseUserInfo userInfo;

        // Set when the user must go back to the initial (sign-in) screen, e.g. after signing out
        public bool wantsToGoBackToInitialScreen;

        public static BaseGameSetupInfo BaseInst
        {
            get { return baseInst; }
        }

        protected BaseGameSetupInfo()
        {
            baseInst = this;
        }
    }
}
