using System;
using System.Collections.ObjectModel;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Utils
{
    public class Utils
    {
        /// <summary>
        /// Matches the exact runtime type only, so derived types do not count.
        /// </summary>
        public static bool hasException<T>(ReadOnlyCollection<T> Collection, Type exception)
        {
            foreach (T _Collection in Collection)
                if (_Collection.GetType() == exception) return true;

            return false;
        }
        /// <summary>
        /// Returns the first element of exactly that type, or default when none matches.
        /// </summary>
        public static T GetExceptionOf<T>(ReadOnlyCollection<T> ExceptCollect, Type exception)
        {
            foreach (var Excetion in ExceptCollect)
                if (Excetion.GetType() == exception) return Excetion;

            return default;
        }
    }
}
