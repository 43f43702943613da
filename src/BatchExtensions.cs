/*
 * Splits a sequence lazily into new lists of batchSize items and yields the short remainder last.
 * For example, five items with size 2 give batches of 2, 2 and 1, and an empty input gives none.
 */
using System.Collections.Generic;

internal static class BatchExtensions
{
    public static IEnumerable<List<T>> Batch<T>(this IEnumerable<T> enumerable, int batchSize)
    {
        List<T> batch = null;
        foreach (T item in enumerable)
        {
            if (batch == null)
                batch = new List<T>(batchSize);

            batch.Add(item);
            if (batch.Count >= batchSize)
            {
                yield return batch;
                batch = null;
            }
        }
        if (batch != null)
            yield return batch;
    }
}
