using UnityEngine;

namespace Shared
{
    // Component of a pooled instance: knows its pool, is reset when popped and goes back to the pool when released.
    public class PooledObject : MonoBehaviour
    {
        protected GameObjectPool pool;

        // Called once, when the pool creates the instance
        public virtual void Init(GameObjectPool pool)
        {
            this.pool = pool;
        }

        // Called each time the pool hands the instance out
        public virtual void Reset()
        {
            gameObject.SetActive(true);
        }

        public virtual void Release()
        {
            if (pool != null)
            {
                pool.Push(gameObject);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
