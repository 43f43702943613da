/*
 * Serializable pipe action, tagged with its class name, that carries a source string and a
 * StartWorkoutInfo object; the empty constructor leaves it unset.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(StartWorkout))]
    public class StartWorkout : ActionBase
    {
        public StartWorkoutInfo StartWorkoutInfo { get; set; }

        public StartWorkout() { }
        public StartWorkout(string source, StartWorkoutInfo info) : this()
        {
            Source = source;
            StartWorkoutInfo = info;
        }
    }
}
