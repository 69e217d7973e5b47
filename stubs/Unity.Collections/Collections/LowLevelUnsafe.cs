// Stand-in for the Unity.Collections.LowLevel.Unsafe namespace (only imported by the game, no members used).
namespace Unity.Collections.LowLevel.Unsafe
{
    // Marker so that the namespace exists for `using`: an empty namespace is not visible from another assembly.
    internal static class NamespaceMarker
    {
    }
}
