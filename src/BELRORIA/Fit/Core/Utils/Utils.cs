/*
 * Searches a collection for an element whose runtime type equals the given type exactly, so
 * subclasses do not match; GetExceptionOf returns the first match or default.
 */
using System;
using System.Collections.ObjectModel;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Utils
{
    public class Utils
    {
        public static bool HasException<T>(ReadOnlyCollection<T> exceptions, Type exception)
        {
            foreach (T ex in exceptions)
                if (ex.GetType() == exception) return true;

            return false;
        }
        public static T GetExceptionOf<T>(ReadOnlyCollection<T> exceptions, Type exception)
        {
            foreach (var ex in exceptions)
                if (ex.GetType() == exception) return ex;

            return default;
        }
    }
}
