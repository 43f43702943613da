/*
 * Declares an internal serializable exception carrying only what Exception holds, set through the
 * empty, message, or message-and-inner constructors.
 */
using System;
using System.Runtime.Serialization;

namespace BELRORIA.Fit.Unity.Exceptions
{
    [Serializable]
    class UnityNetworkErrorOccurredException : Exception
    {
        public UnityNetworkErrorOccurredException()
        {
        }

        public UnityNetworkErrorOccurredException(string message) : base(message)
        {
        }

        public UnityNetworkErrorOccurredException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor; everything it restores lives in the base class.
        /// </summary>
        protected UnityNetworkErrorOccurredException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
