/*
 * Plugin manager and plugin hook set that loads and runs no plugins. Each lifecycle hook (start,
 * stop, login, logout, workout start and end, VR start and end) returns an already completed task,
 * and the explicit type load does nothing.
 */
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
    public class PsuedoPluginManager : IPluginManager, IPluginHooks
    {
        public Task AfterWorkoutStart(Workout workout)
        {
            return Task.CompletedTask;
        }

        public Task BeforeWorkoutEnd(Workout workout)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The type constraint is still checked at compile time, so callers must name a plugin type
        /// even though nothing is loaded.
        /// </summary>
        public void LoadPluginTypeExplicit<T>() where T : IBelroriaPlugin
        {

        }

        public Task Start()
        {
            return Task.CompletedTask;
        }

        public Task Stop()
        {
            return Task.CompletedTask;
        }

        public Task UserLogin(UserAuth userAuth)
        {
            return Task.CompletedTask;
        }

        public Task UserLogout()
        {
            return Task.CompletedTask;
        }

        public Task VREnd()
        {
            return Task.CompletedTask;
        }

        public Task VRStart(VRSystemType systemType)
        {
            return Task.CompletedTask;
        }
    }
}
