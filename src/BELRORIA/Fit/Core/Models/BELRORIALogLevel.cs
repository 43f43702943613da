/*
 * Six log severities in rising order, from Trace (0) to Critical (5).
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum BELRORIALogLevel
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        Critical
    }
}
