/*
 * Serializable pipe action, tagged with its class name; the constructor sets only Source, so
 * Status must be assigned after construction.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(UpdateStatusResponse))]
    public class UpdateStatusResponse : ActionBase
    {
        public UpdateStatusResponse() { }

        public UpdateStatusResponse(string source) : this()
        {
            Source = source;
        }
        public ClientUpdateStatus Status { get; set; }
    }
}
