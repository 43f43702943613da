/*
 * A Workout that additionally carries the user's BioData.
 */
using Newtonsoft.Json;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Models
{
    public class FinalizeWorkout : Workout
    {
        public BioData BioData;
    }
}
