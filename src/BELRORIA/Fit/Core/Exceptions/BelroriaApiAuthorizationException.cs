/*
 * Authorization-specific subtype of BelroriaApiException. Both constructors pass through to the
 * base constructors that leave Code null, so HasCode is false.
 */
using System;

namespace BELRORIA.Fit.Core.Exceptions
{
    /// <summary>
    /// Belroria API authorization exception
    /// </summary>
    public class BelroriaApiAuthorizationException : BelroriaApiException
    {
        public BelroriaApiAuthorizationException(string message) : base(message)
        {
        }

        public BelroriaApiAuthorizationException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
