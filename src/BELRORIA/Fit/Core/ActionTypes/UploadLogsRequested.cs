/*
 * Serializable pipe action, tagged with its class name, that carries nothing but the inherited
 * Source string.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(UploadLogsRequested))]
    public class UploadLogsRequested : ActionBase
    {
        public UploadLogsRequested() { }

        public UploadLogsRequested(string source) : this()
        {
            this.Source = source;
        }
    }
}
