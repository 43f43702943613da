/*
 * A discoverable device with an identifier and a name.
 */
namespace BELRORIA.Fit.Core.Models
{
    public interface IBtLeDevice
    {
        string Identifier { get; }
        string Name { get; }
    }
}
