/*
 * Declares an internal serializable exception whose four constructors add nothing beyond what
 * Exception already stores: message, inner exception and serialized state.
 */
using System;
using System.Runtime.Serialization;

namespace BELRORIA.Fit.Unity.Exceptions
{
    [Serializable]
    class UnityHttpRequestFailedException : Exception
    {
        public UnityHttpRequestFailedException()
        {
        }

        public UnityHttpRequestFailedException(string message) : base(message)
        {
        }

        public UnityHttpRequestFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Invoked when deserializing; the base class restores the message and inner exception.
        /// </summary>
        protected UnityHttpRequestFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
