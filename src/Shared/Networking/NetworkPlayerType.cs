namespace Shared.Networking
{
    // A lobby member seen from this game: the player on this machine, or one playing elsewhere
    public enum NetworkPlayerType
    {
        Local,
        Remote,
        Human = Local,
    }
}
