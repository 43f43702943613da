/*
 * Pipe action type tagged UserListRequested, whose only data is a Source string.
 */
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("UserListRequested")]
public class UserListRequested : IActionBase
{
    public UserListRequested() {}
    
    public UserListRequested(string source)
    {
        Source = source;
    }
    
    public string Source { get; set; }
}
