using System;
using System.Collections.Generic;
using System.IO;

namespace BELRORIA.Fit.Core.Interfaces
{
    /// <summary>
    /// Separate type so callers can tell network failures apart from other WebRequestorException
    /// cases.
    /// </summary>
    public class WebRequestorNetworkException : WebRequestorException
    {
        public WebRequestorNetworkException (string message, System.Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A wrapper class for all exceptions that occur in a web request
    /// This is the base class for errors that cannot be automatically retried
    /// </summary>
    public class WebRequestorException : Exception
    {
        /// <summary>
        /// Non-network based exception
        /// </summary>
        public WebRequestorException(string message, Exception innerException = null) : base(message, innerException)
        {
        }

        /// <summary>
        /// Non-network based exception with code
        /// </summary>
        public WebRequestorException (string message, int code, Exception innerException = null)
            : base(message, innerException)
        {
            // Code stays null for the constructor that takes no code.
            Code = code;
        }

        /// <summary>
        /// Code based / HTTP exception
        /// </summary>
        public WebRequestorException (int code, Exception innerException = null)
            : base("Web request failed", innerException)
        {
            // HTTP status or other numeric failure code. The message is always the generic text.
            Code = code;
        }

        /// <summary>
        /// Code that was returned from the exception.  This is set to NULL if
        /// it was a local exception
        /// </summary>
        public int? Code { get; private set; } = null;
        
    }

    /// <summary>
    /// WebRequestor response to http call
    /// </summary>
    public class WebRequestorResponse
    {
        /// <summary>
        /// Headers that were returned in response
        /// </summary>
        public Dictionary<string, string> ResponseHeaders { get; private set; }
            = new Dictionary<string, string>();

        /// <summary>
        /// Constructor for web request response
        /// </summary>
        public WebRequestorResponse (int code, Dictionary<string, string> responseHeaders,
            Stream responseStream)
        {
            // Headers are copied into this object's own dictionary, using the default
            // case-sensitive comparer whatever the source used. Null headers throw.
            foreach (string key in responseHeaders.Keys) {
                this.ResponseHeaders.Add (key, responseHeaders [key]);
            }
            // The stream is stored as given and is neither read nor disposed here.
            this.ResponseStream = responseStream;
            this.Code = code;
        }

        /// <summary>
        /// Code of http requests
        /// </summary>
        /// <value>The code.</value>
        public int Code { get; private set; }

        /// <summary>
        /// Gets the response stream.  Always set
        /// </summary>
        /// <value>The response stream.</value>
        public Stream ResponseStream { get; private set; }


    }
}
