/*
 * Pipe action type tagged UserAuthRequested, whose only data is a Source string.
 */
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("UserAuthRequested")]
public class UserAuthRequested : IActionBase
{
    public UserAuthRequested() {}
    
    public UserAuthRequested(string source)
    {
        Source = source;
    }
    
    public string Source { get; set; }
}
