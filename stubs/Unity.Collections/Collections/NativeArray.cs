// Stand-in for Unity.Collections' NativeArray and its enums and attributes (native memory is a managed array here).
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        TempJob = 3,
        Persistent = 4
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    // Copies of the struct share the same array, as copies of a native array share memory.
    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] m_Array;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_Array = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            m_Array = (T[])array.Clone();
        }

        public bool IsCreated { get { return m_Array != null; } }

        public int Length { get { return m_Array.Length; } }

        public T this[int index]
        {
            get { return m_Array[index]; }
            set { m_Array[index] = value; }
        }

        public void Dispose()
        {
            m_Array = null;
        }

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
        {
            Array.Copy(src.m_Array, srcIndex, dst, dstIndex, length);
        }
    }
}
