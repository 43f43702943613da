namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// Metadata about workout ending to be used for analytics, logging.
    /// </summary>
    public class EndWorkoutInfo
    {
        
    }
}
