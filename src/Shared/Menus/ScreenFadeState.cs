namespace Shared.Menus
{
    public enum ScreenFadeState
    {
        Deactivated,
        FadingIn,
        Active,
        FadingOut,

        // Other names the screens use for a fully shown screen
        Showing = Active,
        FadedIn = Active,
        Fading_In_Complete = Active
    }
}
