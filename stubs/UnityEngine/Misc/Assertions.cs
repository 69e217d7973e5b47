// Stand-in for UnityEngine.Assertions (Unity engine is not rebuilt; see README).
namespace UnityEngine.Assertions
{
    // A failed assertion is logged as an error, as Unity does by default.
    public static class Assert
    {
        public static void IsTrue(bool condition)
        {
            IsTrue(condition, null);
        }

        public static void IsTrue(bool condition, string message)
        {
            if (!condition)
            {
                Debug.LogError("Assertion failed. Value was False" + (message != null ? ": " + message : ""));
            }
        }

        public static void IsFalse(bool condition)
        {
            IsFalse(condition, null);
        }

        public static void IsFalse(bool condition, string message)
        {
            if (condition)
            {
                Debug.LogError("Assertion failed. Value was True" + (message != null ? ": " + message : ""));
            }
        }
    }
}
