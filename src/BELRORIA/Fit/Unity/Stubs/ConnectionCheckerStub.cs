/*
 * Reports the internet as reachable: the cached value and every check, forced or not, return true
 * with no network call.
 */
namespace BELRORIA.Fit.Unity.Stubs
{
    using System.Threading.Tasks;

    using BELRORIA.Fit.Core.Interfaces;

    public class ConnectionCheckerStub : IConnectionChecker
    {
        public bool LastInternetCheck => true;

        public async Task<bool> CheckInternetUp(bool force = false)
        {
            return true;
        }
    }
}
