using UnityEngine;

// Base of the behaviours that draw their debug information (through Shared.DebugInfo.DrawHelper) when asked to.
public abstract class DebugRenderObj : MonoBehaviour
{
    public abstract void DebugRender();
}
