namespace Shared
{
    // Budgeted source of plain objects: Pop creates up to initialSize objects, as they are needed; past that it only
    // creates new ones when AllowNews is set, otherwise it returns null.
    public class BasicPool<T> where T : class, new()
    {
        readonly int initialSize;
        int numCreated;

        public bool AllowNews { get; set; }

        public BasicPool(int initialSize)
        {
            this.initialSize = initialSize;
        }

        public T Pop()
        {
            if (numCreated < initialSize || AllowNews)
            {
                numCreated++;
                return new T();
            }
            return null;
        }
    }
}
