/*
 * Subtype of BelroriaApiException for invalid workouts. Both constructors use the message-only
 * base forms, so Code stays null and HasCode is false.
 */
using System;

namespace BELRORIA.Fit.Core.Exceptions
{
    /// <summary>
    /// Belroria API invalid workout exception
    /// </summary>
    public class BelroriaApiInvalidWorkoutException : BelroriaApiException
    {
		public BelroriaApiInvalidWorkoutException(string message) : base(message)
        {
        }

		public BelroriaApiInvalidWorkoutException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
