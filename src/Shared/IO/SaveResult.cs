namespace Shared.IO
{
    // Outcome of a save or load request.
    public enum SaveResult
    {
        Saved,
        Loaded,
        NotFound,
        Error,
        Timeout
    }
}
