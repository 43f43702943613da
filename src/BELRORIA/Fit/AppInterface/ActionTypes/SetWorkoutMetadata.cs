/*
 * Pipe action type tagged SetWorkoutMetadata, holding a Source string and the metadata as one
 * plain string in Metadata.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("SetWorkoutMetadata")]
public class SetWorkoutMetadata : IActionBase
{
    public SetWorkoutMetadata() {}
    
    public SetWorkoutMetadata(string source, string metadata)
    {
        Source = source;
        Metadata = metadata;
    }

    public string Source { get; set; }
    
    public string Metadata { get; set; }
}
