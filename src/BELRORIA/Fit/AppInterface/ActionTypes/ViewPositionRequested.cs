/*
 * Pipe action type tagged ViewPositionRequested; it carries only a Source string, with no position
 * data of its own.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("ViewPositionRequested")]
public class ViewPositionRequested : IActionBase
{
    public ViewPositionRequested() {}
    
    public ViewPositionRequested(string source)
    {
        Source = source;
    }
    
    public string Source { get; set; }
}
