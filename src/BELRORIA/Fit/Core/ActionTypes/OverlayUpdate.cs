/*
 * Serializable pipe action, tagged with its class name, that carries a source string and an
 * OverlayStatusUpdate; the empty constructor leaves Status unset.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(OverlayUpdate))]
    public class OverlayUpdate : ActionBase
    {
        public OverlayStatusUpdate Status { get; set; }

        public OverlayUpdate() { }
        public OverlayUpdate(string source, OverlayStatusUpdate status) : this()
        {
            Source = source;
            Status = status;
        }
    }
}
