/*
 * Pairs a source string with a typed payload; both are set only by the constructor.
 */
using System;

namespace BELRORIA.Fit.Core.Models
{
    [Serializable]
    public class UIEvent<T>
    {
        public string Source { get; private set; }
        public T Args { get; private set; }

        public UIEvent(string source, T args)
        {
            Source = source;
            Args = args;
        }
    }
}
