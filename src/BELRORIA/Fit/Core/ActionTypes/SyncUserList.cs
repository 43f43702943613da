/*
 * Serializable pipe action, tagged with its class name, that carries a source string and an array
 * of UserAuth entries stored by reference.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(SyncUserList))]
    public class SyncUserList : ActionBase
    {
        public SyncUserList() { }

        public SyncUserList(string source, UserAuth[] users) : this()
        {
            Source = source;
            Users = users;
        }
        public UserAuth[] Users { get; set; }
    }
}
