/*
 * Exception that may carry a numeric Code. The two constructors taking an int set Code, and the
 * two without one leave it null. HasCode reports which of these cases applies.
 */
using System;
namespace BELRORIA.Fit.Core.Exceptions
{
	public class BelroriaApiException : Exception
	{
		public int? Code { get; private set; } = null;

		public bool HasCode { get { return Code.HasValue; } }

		public BelroriaApiException (int code, string message) : base (message)
		{
			Code = code;
		}

		public BelroriaApiException (int code, string message, Exception ex) : base (message, ex)
		{
			Code = code;
		}

		public BelroriaApiException (string message) : base (message)
		{
		}

		public BelroriaApiException (string message, Exception ex) : base (message, ex)
		{
		}
	}
}
