/*
 * Serializable pipe action, tagged with its class name, with no payload beyond the inherited
 * Source string.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(PauseSystemOverlay))]
    public class PauseSystemOverlay : ActionBase
    {
        public PauseSystemOverlay() { }
        public PauseSystemOverlay(string source) : this()
        {
            Source = source;
        }
    }
}
