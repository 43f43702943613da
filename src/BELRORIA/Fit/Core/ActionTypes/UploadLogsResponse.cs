/*
 * Serializable pipe action, tagged with its class name, that carries a source string and a Success
 * flag, which defaults to false when unset.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(UploadLogsResponse))]
    public class UploadLogsResponse : ActionBase
    {
        public UploadLogsResponse() { }

        public UploadLogsResponse(string source, bool success) : this()
        {
            Source = source;
            Success = success;
        }
        public bool Success { get; set; }
    }
}
