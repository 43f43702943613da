/*
 * Pipe action type tagged ResumeSystemOverlay by [PipeAction], with a Source string as its only
 * data.
 */
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("ResumeSystemOverlay")]
public class ResumeSystemOverlay : IActionBase
{
    public ResumeSystemOverlay() {}
    
    public ResumeSystemOverlay(string source)
    {
        Source = source;
    }

    public string Source { get; set; }
}
