/*
 * Pipe action type tagged StartWorkout, pairing a Source string with a StartWorkoutInfo object.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("StartWorkout")]
public class StartWorkout : IActionBase
{
    public StartWorkoutInfo StartWorkoutInfo { get; set; }
    public string Source { get; set; }
    
    public StartWorkout() {}

    /// <summary>
    /// Arguments come source first, then info, the same order as the other action types'
    /// two-argument constructors.
    /// </summary>
    public StartWorkout(string source, StartWorkoutInfo info)
    {
        Source = source;
        StartWorkoutInfo = info;
    }
}
