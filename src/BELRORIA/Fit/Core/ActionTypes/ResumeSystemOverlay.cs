/*
 * Serializable pipe action, tagged with its class name, that carries nothing but the inherited
 * Source string.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(ResumeSystemOverlay))]
    public class ResumeSystemOverlay : ActionBase
    {
        public ResumeSystemOverlay() { }
        public ResumeSystemOverlay(string source) : this()
        {
            Source = source;
        }
    }
}
