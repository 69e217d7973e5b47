using System.Collections.Generic;
using UnityEngine;

namespace Shared
{
    // Pool of instances of a prefab. Pop hands out an active instance (reset through its PooledObject components);
    // PooledObject.Release gives it back. When empty the pool grows by growSize instances (none if growSize is 0).
    public class GameObjectPool
    {
        readonly GameObject prefab;
        readonly int growSize;
        readonly List<GameObject> available = new List<GameObject>();

        public GameObjectPool(GameObject prefab, int initialSize, int growSize)
        {
            this.prefab = prefab;
            this.growSize = growSize;
            Grow(initialSize);
        }

        public GameObject Pop()
        {
            // Instances may have been destroyed with their scene
            available.RemoveAll(go => go == null);
            if (available.Count == 0)
            {
                Grow(growSize);
                if (available.Count == 0)
                {
                    return null;
                }
            }

            GameObject obj = available[available.Count - 1];
            available.RemoveAt(available.Count - 1);

            obj.SetActive(true);
            foreach (PooledObject pooled in obj.GetComponents<PooledObject>())
            {
                pooled.Reset();
            }
            return obj;
        }

        // Takes back an instance (PooledObject.Release does it); a second push of the same instance is ignored
        public void Push(GameObject obj)
        {
            if (available.Contains(obj))
            {
                return;
            }
            obj.SetActive(false);
            available.Add(obj);
        }

        void Grow(int count)
        {
            for (int i = 0; i < count; i++)
            {
                GameObject obj = Object.Instantiate(prefab);
                foreach (PooledObject pooled in obj.GetComponents<PooledObject>())
                {
                    pooled.Init(this);
                }
                obj.SetActive(false);
                available.Add(obj);
            }
        }
    }
}
