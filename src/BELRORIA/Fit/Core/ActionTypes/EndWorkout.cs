/*
 * Action carrying EndWorkoutInfo along with the sender's Source. The two-argument constructor
 * assigns both, and the parameterless constructor leaves both at their defaults.
 */
using System;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [Serializable]
    [PipeAction ("EndWorkout")]    
    public class EndWorkout : ActionBase
    {
        public EndWorkout () { }

        public EndWorkout (string source, EndWorkoutInfo endWorkoutInfo)
        {
            this.Source = source;
            this.EndWorkoutInfo = endWorkoutInfo;
        }

        public EndWorkoutInfo EndWorkoutInfo { get; set; }
    }
}
