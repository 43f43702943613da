/*
 * Network-failure subtype of BelroriaApiException. Neither constructor takes a code, so Code
 * remains null and HasCode returns false.
 */
using System;

namespace BELRORIA.Fit.Core.Exceptions
{
    /// <summary>
    /// Belroria API network exception
    /// </summary>
    public class BelroriaApiNetworkException : BelroriaApiException
    {
        public BelroriaApiNetworkException(string message) : base(message)
        {
        }
        public BelroriaApiNetworkException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
