// Stand-in for the UnityEngine.Assertions namespace (only imported by the game, no members used).
namespace UnityEngine.Assertions
{
    // Marker so that the namespace exists for `using`: an empty namespace is not visible from another assembly.
    internal static class NamespaceMarker
    {
    }
}
