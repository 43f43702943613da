/*
 * Five activity intensities ordered from Inactive (0) to Vigorous (4).
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum ActivityLevel
    {
        Inactive,
        Light,
        Moderate,
        Intense,
        Vigorous
    }
}
