/*
 * Pipe action type tagged LoggedOut by [PipeAction], holding just a Source string.
 */
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("LoggedOut")]
public class LoggedOut : IActionBase
{
    public LoggedOut() {}
    
    public LoggedOut(string source)
    {
        Source = source;
    }
    
    public string Source { get; set; }
}
