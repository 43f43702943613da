using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Watch;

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
