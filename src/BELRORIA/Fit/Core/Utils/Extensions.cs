/*
 * Adds ForEach to IList<T>, calling the action on each item in enumeration order.
 */
using System;
using System.Collections.Generic;

namespace BELRORIA.Fit.Core.Utils
{
    public static class Extensions
    {
        public static void ForEach<T>(this IList<T> list, Action<T> action)
        {
            foreach (var item in list)
            {
                action(item);
            }
        }
    }
}
