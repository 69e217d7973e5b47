using UnityEngine;

namespace Shared
{
    // A component that can be brought back to its initial state to be reused.
    public abstract class ResetteableComp : MonoBehaviour
    {
        public abstract void Reset();
    }
}
