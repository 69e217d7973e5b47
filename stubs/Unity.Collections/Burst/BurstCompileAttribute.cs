// Stand-in for Unity.Burst's BurstCompileAttribute (no Burst compiler: jobs run as plain C#).
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
    }
}
