/*
 * Pipe action type tagged SyncUserList, pairing a Source string with an array of UserAuth entries.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("SyncUserList")]
public class SyncUserList : IActionBase
{
    public SyncUserList() {}
    
    public SyncUserList(string source, UserAuth[] users)
    {
        Source = source;
        // The array is stored by reference, so the caller and this action share the same elements.
        Users = users;
    }

    public string Source { get; set; }
    
    public UserAuth[] Users { get; set; }
}
