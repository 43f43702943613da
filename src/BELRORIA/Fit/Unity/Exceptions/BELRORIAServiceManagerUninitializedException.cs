/*
 * Declares an internal serializable exception offering the usual constructors: none, a message, a
 * message with an inner exception, and deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace BELRORIA.Fit.Unity.Exceptions
{
    [Serializable]
    class BELRORIAServiceManagerUninitializedException : Exception
    {
        public BELRORIAServiceManagerUninitializedException()
        {
        }

        public BELRORIAServiceManagerUninitializedException(string message) : base(message)
        {
        }

        public BELRORIAServiceManagerUninitializedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Adds no fields of its own, so the base class restores all state when deserializing.
        /// </summary>
        protected BELRORIAServiceManagerUninitializedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
