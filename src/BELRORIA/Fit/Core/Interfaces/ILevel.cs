/*
 * Declares an empty marker interface that adds no members to its implementers.
 */
namespace BELRORIA.Fit.Core.Interfaces
{
    public interface ILevel
    {
    }
}
