/*
 * Declares an internal serializable exception that keeps the response body text alongside the
 * error message and optional inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace BELRORIA.Fit.Unity.Exceptions
{
    [Serializable]
    class UnityWebRequestorException : Exception
    {
        public UnityWebRequestorException()
        {
        }
        public UnityWebRequestorException(string message, string response) : base(message)
        {
            this.Response = response;
        }

        public UnityWebRequestorException(string message, string response, Exception innerException) : base(message, innerException)
        {
            this.Response = response;
        }

        /// <summary>
        /// Only base state is restored here, so a deserialized instance has a null Response, as
        /// does one made by the empty constructor.
        /// </summary>
        protected UnityWebRequestorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public string Response { get; private set; }
    }
}
