using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Data
{
    /// <summary>
    /// A cached value with the time (Unix ms) it was last set.
    /// </summary>
    public class CacheItem<T>
    {
        public CacheItem()
        {
        }

        public CacheItem(T item)
        {
            SetItem(item);
        }

        public T Item { get; set; }

        public long LastUpdated { get; set; }

        public void SetItem(T item)
        {
            Item = item;
            LastUpdated = DateUtils.SysMillis();
        }
    }
}
