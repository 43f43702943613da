/*
 * Declares an internal serializable exception with the standard empty, message, message-and-inner,
 * and serialization constructors, each passing straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace BELRORIA.Fit.Unity.Exceptions
{
    [Serializable]
    class UnityHttpErrorOccurredException : Exception
    {
        public UnityHttpErrorOccurredException()
        {
        }

        public UnityHttpErrorOccurredException(string message) : base(message)
        {
        }

        public UnityHttpErrorOccurredException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Called during deserialization; with no extra fields, the base class restores everything.
        /// </summary>
        protected UnityHttpErrorOccurredException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
