/*
 * Pipe action type pairing a Source string with an OverlaySettings object held in ViewPosition.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("ViewPisitionStateChange")]
public class ViewPositionStateChange : IActionBase
{
    public ViewPositionStateChange() {}
    
    public ViewPositionStateChange(string source, OverlaySettings viewPosition)
    {
        Source = source;
        // The OverlaySettings reference is stored as passed, not copied, and a null argument is
        // accepted.
        ViewPosition = viewPosition;
    }

    public string Source { get; set; }
    
    public OverlaySettings ViewPosition { get; set; }
}
