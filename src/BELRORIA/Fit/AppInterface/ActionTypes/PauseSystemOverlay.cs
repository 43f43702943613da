/*
 * Pipe action type tagged PauseSystemOverlay, whose only data is a Source string.
 */
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("PauseSystemOverlay")]
public class PauseSystemOverlay : IActionBase
{
    public PauseSystemOverlay() {}
    /// <summary>
    /// Neither constructor checks source, so Source can hold null.
    /// </summary>
    public PauseSystemOverlay(string source)
    {
        Source = source;
    }

    public string Source { get; set; }
}
