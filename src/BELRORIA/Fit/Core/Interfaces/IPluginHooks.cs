/*
 * Async versions of the plugin callbacks for login, logout, workout start and end, and VR start
 * and end.
 */
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IPluginHooks
    {
        Task UserLogin(UserAuth userAuth);
        Task UserLogout();
        Task AfterWorkoutStart(Workout workout);
        Task BeforeWorkoutEnd(Workout workout);
        Task VRStart(VRSystemType systemType);
        Task VREnd();
    }
}
