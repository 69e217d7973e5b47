using System;
using UnityEngine;

namespace Shared
{
    // Marks an int field as a layer mask, so the inspector shows it as one.
    [AttributeUsage(AttributeTargets.Field)]
    public class LayerMaskAttribute : PropertyAttribute
    {
    }
}
