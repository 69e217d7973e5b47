// Stand-in for UnityEngine's Debug (Unity engine is not rebuilt; see README).
using System;

namespace UnityEngine
{
    // Log messages go to standard error (standard output belongs to the start program).
    public static class Debug
    {
        static void Write(string level, object message)
        {
            Console.Error.WriteLine(level + (message != null ? message.ToString() : "Null"));
        }

        public static void Log(object message)
        {
            Write("", message);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Write("", string.Format(format, args));
        }

        public static void LogWarning(object message)
        {
            Write("Warning: ", message);
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            Write("Warning: ", string.Format(format, args));
        }

        public static void LogError(object message)
        {
            Write("Error: ", message);
        }

        public static void LogException(Exception exception)
        {
            Write("Exception: ", exception);
        }

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                Write("Assertion failed", "");
            }
        }
    }
}
