// Stand-in for Unity.Collections' NativeList (native memory is a managed list here).
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    // Copies of the struct share the same list, as copies of a native list share memory.
    public struct NativeList<T> : IDisposable where T : unmanaged
    {
        private List<T> m_List;

        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_List = new List<T>(initialCapacity);
        }

        public bool IsCreated { get { return m_List != null; } }

        public int Length { get { return m_List.Count; } }

        public T this[int index]
        {
            get { return m_List[index]; }
        }

        public void Add(in T value)
        {
            m_List.Add(value);
        }

        public void Dispose()
        {
            m_List = null;
        }
    }
}
