/*
 * Acts as both plugin manager and hook target while loading and running no plugins. Each
 * lifecycle, login, workout and VR notification returns an already completed task, so awaiting
 * callers continue at once.
 */
namespace BELRORIA.Fit.Unity.Stubs
{
    using System.Threading.Tasks;

    using BELRORIA.Fit.Core.Interfaces;
    using BELRORIA.Fit.Core.Models;

    public class PluginManagerStub : IPluginManager, IPluginHooks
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
        /// The plugin type constraint is still checked at compile time, but no plugin is loaded.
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
