namespace BELRORIA.Fit.Core.Utils
{
    /// <summary>
    /// Keeps the last Capacity items; Add overwrites the oldest once full.
    /// </summary>
    public class CircularBuffer<T>
    {
        private readonly T[] _items;
        private int _next;

        public CircularBuffer(int capacity)
        {
            _items = new T[capacity];
        }

        public int Count { get; private set; }

        public T Newest => _items[(_next + _items.Length - 1) % _items.Length];

        public void Add(T item)
        {
            _items[_next] = item;
            _next = (_next + 1) % _items.Length;
            if (Count < _items.Length)
                Count++;
        }
    }
}
