/*
 * Builds and runs the generic host that holds the program's services. Init creates a
 * ProgramControl and builds the host with the shared services, this control as IProgramControl and
 * the Worker hosted service. It then blocks in Run until the host stops. The control's exit and
 * restart requests call the ExitAction that Init sets after building, which asks the host to stop;
 * restartOnExit records which of the two was asked for.
 */
using System;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace BELRORIA.Fit.Unity
{
    public class HostCreation
    {
        public static bool restartOnExit = false;
        public static void Init(string[] args)
        {
            IHost host = null;
            try
            {
                Db.Warning("BELRORIA is initializing core dependencies");
                var pc = new ProgramControl();
                    

                host = CreateHostBuilder(args,pc)
                    .Build();

                // Set after Build because the action needs the built host; a request made before
                // this line finds no action and does nothing.
                pc.ExitAction = new Action(() =>
                {
                    // The returned task is not awaited; Run itself returns once the host has
                    // stopped.
                    host.StopAsync();
                });
                host.Run(); // same as calling start and then just blocking with while(true) { Thread.Sleep() }
            }
            catch (Exception ex)
            {
                BELRORIA.Fit.Utils.Logger.log.Error(ex);
            }
            Db.Warning("BELRORIA has exited!");
        }

        public static IHostBuilder CreateHostBuilder(string[] args, ProgramControl pc) =>
           Host.CreateDefaultBuilder(args)
               .ConfigureServices((hostContext, services) =>
               {
                   DI.AddServices(services,"BELRORIA.Fit.Unity.Mod", true);
                   services.AddSingleton<BELRORIA.Fit.Core.Interfaces.IProgramControl>(pc);
                   services.AddHostedService<Worker>();
                   
               });

        public class ProgramControl : BELRORIA.Fit.Core.Interfaces.IProgramControl
        {
            private bool _exiting = false;

            public Action ExitAction { get; set; }

            public bool IsDying => _exiting;

            public void RestartApplication()
            {
                // Only a restart sets _exiting, so IsDying stays false after ExitApplication.
                _exiting = true;
                HostCreation.restartOnExit = true;
                ExitAction?.Invoke();
            }

            public void ExitApplication()
            {
                HostCreation.restartOnExit = false;
                ExitAction?.Invoke();
            }
        }
    }
}
