/*
 * Async internet check whose last result stays readable afterwards.
 */
using System.Threading.Tasks;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IConnectionChecker
    {
        Task<bool> CheckInternetUp(bool force = false);
        bool LastInternetCheck { get; }
    }
}
