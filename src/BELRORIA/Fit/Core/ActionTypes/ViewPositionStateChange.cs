/*
 * Serializable pipe action that carries a source string and an OverlaySettings value; its pipe
 * name is a literal string, so renaming the class leaves the name unchanged.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction("ViewPisitionStateChange")]
    public class ViewPositionStateChange : ActionBase
    {
        public ViewPositionStateChange() { }

        public ViewPositionStateChange(string source, OverlaySettings viewPosition) : this()
        {
            Source = source;
            ViewPosition = viewPosition;
        }
        public OverlaySettings ViewPosition { get; set; }
    }
}
