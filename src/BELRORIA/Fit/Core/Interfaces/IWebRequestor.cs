/*
 * Raw HTTP GET and POST with headers supplied by the caller. POST sends a stream together with its
 * media type and length, and both return a WebRequestorResponse.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IWebRequestor
    {
        Task<WebRequestorResponse> Get(string uri, Dictionary<string, string> headers, bool preferDirectStream = false);
        Task<WebRequestorResponse> Post(string uri, Dictionary<string, string> headers, string mediaType, int contentLength, Stream input, bool preferDirectStream = false);
    }
}
