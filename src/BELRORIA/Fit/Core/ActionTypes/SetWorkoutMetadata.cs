/*
 * Serializable pipe action, tagged with its class name, that carries a source string and workout
 * metadata as one plain string.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(SetWorkoutMetadata))]
    public class SetWorkoutMetadata : ActionBase
    {
        public SetWorkoutMetadata() { }
        public SetWorkoutMetadata(string source, string metadata) : this()
        {
            Source = source;
            Metadata = metadata;
        }
        public string Metadata { get; set; }
    }
}
