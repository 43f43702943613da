/*
 * VR systems known here, with Unknown as the default, value 0.
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum VRSystemType
    {
        Unknown,
        Unity,
        Quest
    }
}
