/*
 * Pipe action type tagged StopServices, holding only a Source string.
 */
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("StopServices")]
public class StopServices : IActionBase
{
    public StopServices() {}
    
    public StopServices(string source)
    {
        Source = source;
    }
    
    public string Source { get; set; }
}
