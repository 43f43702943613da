/*
 * NSD message kinds; HeartRate is the only one.
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum NSDMessageType
    {
        HeartRate
    }
}
