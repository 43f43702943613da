/*
 * Plugin contract: start and stop, plus synchronous callbacks for VR start and end, user login and
 * logout, and workout start and end.
 */
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IBelroriaPlugin
    {
        void Start();
        void Stop();
        void VRStart(VRSystemType systemType);
        void VREnd();
        void UserLogin(UserAuth userAuth);
        void UserLogout();
        void AfterWorkoutStart(Workout workout);
        void BeforeWorkoutEnd(Workout workout);
    }
}
