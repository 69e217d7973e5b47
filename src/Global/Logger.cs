// The game's logger: every message goes through UnityEngine.Debug, prefixed with its channel when it has one.
public static class Logger
{
    public static void Log(string msg)
    {
        UnityEngine.Debug.Log(msg);
    }

    public static void Log(LogChannels ch, string msg)
    {
        UnityEngine.Debug.Log(Prefix(ch) + msg);
    }

    public static void LogFormat(string fmt, params object[] args)
    {
        UnityEngine.Debug.Log(string.Format(fmt, args));
    }

    public static void LogFormat(LogChannels ch, string fmt, params object[] args)
    {
        UnityEngine.Debug.Log(Prefix(ch) + string.Format(fmt, args));
    }

    // Verbose messages are plain log messages marked as such
    public static void LogVerbose(LogChannels ch, string msg)
    {
        UnityEngine.Debug.Log(Prefix(ch) + "(verbose) " + msg);
    }

    public static void LogWarning(string msg)
    {
        UnityEngine.Debug.LogWarning(msg);
    }

    public static void LogWarning(LogChannels ch, string msg)
    {
        UnityEngine.Debug.LogWarning(Prefix(ch) + msg);
    }

    public static void LogWarningFormat(string fmt, params object[] args)
    {
        UnityEngine.Debug.LogWarning(string.Format(fmt, args));
    }

    public static void LogWarningFormat(LogChannels ch, string fmt, params object[] args)
    {
        UnityEngine.Debug.LogWarning(Prefix(ch) + string.Format(fmt, args));
    }

    public static void LogErrorFormat(LogChannels ch, string fmt, params object[] args)
    {
        UnityEngine.Debug.LogError(Prefix(ch) + string.Format(fmt, args));
    }

    static string Prefix(LogChannels ch)
    {
        return "[" + ch + "] ";
    }
}
