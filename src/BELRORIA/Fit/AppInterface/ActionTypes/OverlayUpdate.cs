/*
 * Pipe action type tagged OverlayUpdate, pairing a Source string with an OverlayStatusUpdate held
 * in Status.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("OverlayUpdate")]
public class OverlayUpdate : IActionBase
{
    public string Source { get; set; }
    public OverlayStatusUpdate Status { get; set; }
    
    /// <summary>
    /// Leaves Source and Status null until their setters run.
    /// </summary>
    public OverlayUpdate() {}

    public OverlayUpdate(string source, OverlayStatusUpdate status)
    {
        Source = source;
        Status = status;
    }
}
