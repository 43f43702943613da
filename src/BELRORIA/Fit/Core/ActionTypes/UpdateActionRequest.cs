/*
 * Serializable pipe action, tagged with its class name; the constructor sets only Source, so
 * UpdateAction keeps its default until assigned separately.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(UpdateActionRequest))]
    public class UpdateActionRequest : ActionBase
    {
        public UpdateActionType UpdateAction { get; set; }

        public UpdateActionRequest() { }
        public UpdateActionRequest(string source) : this()
        {
            this.Source = source;
        }
    }
}
