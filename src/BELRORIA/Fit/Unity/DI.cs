/*
 * Registers the app's services into a dependency injection container in one of two modes chosen by
 * the ipc flag. The IPC mode adds only a logger, an IPCServiceManager and a TcpMeta pipe. The
 * in-process mode adds the full Unity-backed service graph. A shared block then runs for both
 * modes and adds web, config, settings, path, serializer and version services that either branch
 * may resolve. The UnityConfig and UnityPathProvider instances are built first so that they can be
 * registered as ready-made instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using BELRORIA.Fit.AppInterface;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.Core.Utils;
using BELRORIA.Fit.ML;
using BELRORIA.Fit.Services;
using BELRORIA.Fit.Unity.Interfaces;
using BELRORIA.Fit.Unity.Services;
using BELRORIA.Fit.Unity.Stubs;
using BELRORIA.Fit.WebSockets;
using BELRORIA.ML.Core;
using WebSocketMessages = BELRORIA.Fit.Core.Models.WebSocketMessages;

namespace BELRORIA.Fit.Unity;

class DI
{
    /// <summary>
    /// The log file name is built from logFilePrefix: with prefix "app" the logger gets "&lt;logs
    /// dir&gt;/app-{Date}.txt", where "{Date}" is passed through unchanged to the file logger.
    /// </summary>
    public static void AddServices(IServiceCollection serviceCollection, string logFilePrefix, bool ipc)
    {
        // One UnityConfig instance backs both ITrackingConfig (non-IPC branch) and
        // IBelroriaApiConfig (shared block below).
        UnityConfig unityConfig = new UnityConfig();
        // The same instance is registered as IPathProvider in the shared block, so the log
        // location and every injected path lookup come from one object.
        UnityPathProvider pathProvider = new UnityPathProvider();
        
        // GetLogsPath creates the root and logs directories if they are missing, so the folder
        // exists before the file logger is built.
        ILoggerFactory loggerFactory = CreateLoggerFactory(System.IO.Path.Combine(pathProvider.GetLogsPath(),
            logFilePrefix + "-{Date}.txt"));
        
        if (ipc) {

            // The TcpMeta factory resolves IJsonSerializer, which is registered only in the shared
            // block below; that block runs after either branch, so the serializer is available.
            serviceCollection.AddSingleton<ILoggerFactory>(loggerFactory).AddLogging().AddSingletonIfNotExists<IGenericServiceManager, IPCServiceManager>().AddSingletonIfNotExists<PipeActionDictionary>().AddSingletonIfNotExists<BasicAppUIInterface>().AddSingletonIfNotExists<IPipeMeta>(x => {
                return new TcpMeta(x.GetService<ILogger<TcpMeta>>(), x.GetService<IJsonSerializer>(), x.GetService<PipeActionDictionary>(), false);
            }); 
        } else {
            // Several singletons below are concrete types that are also exposed through interface
            // or list factories, so all consumers share one instance.
            serviceCollection
        .AddSingleton<ILoggerFactory>(loggerFactory).AddLogging().AddSingletonIfNotExists<IGenericServiceManager, UnityServiceManager>()
        .AddSingletonIfNotExists<IProgramControl, ProgramControl>().AddSingletonIfNotExists<IBelroriaApiService, BelroriaApiService>()
        .AddSingletonIfNotExists<ITrackingManager, TrackingManager>()
        .AddSingletonIfNotExists<UnityVRManager>().AddSingletonIfNotExists<IList<IVRRuntime>>(s => {
            // The list wraps the resolved UnityVRManager singleton rather than a new one, so
            // IList<IVRRuntime> and direct resolution see the same object.
            return new List<IVRRuntime>() {s.GetService<UnityVRManager>()};
        })
        .AddSingletonIfNotExists<IRuntimeManager, RuntimeManager>()
        .AddSingletonIfNotExists<UnityTrackingProvider>().AddSingletonIfNotExists<IList<ITrackingProvider>>(s => {
        // One UnityTrackingProvider instance fills this list and the button-state and
        // state-provider lists below.
        return new List<ITrackingProvider>() {s.GetService<UnityTrackingProvider>()};
        })
        .AddSingletonIfNotExists<IList<IButtonStateProvider>>(s => {
            return new List<IButtonStateProvider>() {s.GetService<UnityTrackingProvider>()};
        })
        .AddSingletonIfNotExists<IDashboardProvider, DashboardProviderStub>()
        .AddSingletonIfNotExists<UnityVRManager>()
        .AddSingletonIfNotExists<IUnityVRManager>(s => s.GetService<UnityVRManager>())
        .AddSingletonIfNotExists<UnityAppTracker>()
        .AddSingletonIfNotExists<IAppTracker>(s => s.GetService<UnityAppTracker>())
        .AddSingletonIfNotExists<IUnityAppTracker>(s => s.GetService<UnityAppTracker>())
        .AddSingletonIfNotExists<ITrackingConfig>(unityConfig)
        .AddSingletonIfNotExists<IList<IStateProvider>>(s => {
            return new List<IStateProvider>() {s.GetService<UnityTrackingProvider>()};
        })
        .AddSingletonIfNotExists<ICoreService, UnityCoreService>().AddSingletonIfNotExists<IDataProvider, DataCacheProvider>().AddSingletonIfNotExists<IStateManager, StateManager>()
        .AddSingletonIfNotExists<IOverlayManager, UnityOverlayManager>().AddSingletonIfNotExists<IUserManager, UserManager>()
        .AddSingletonIfNotExists<ILogUploader, LogUploaderStub>()
        .AddSingletonIfNotExists<IWorkoutService, WorkoutService>()
        .AddTransientIfNotExists<MLCalculationService>()
        .AddTransientIfNotExists<ICalculationService>(s => {
            // Both this factory and MLCalculationService are transient, so each
            // ICalculationService request gets a new filter wrapping a new calculation service.
            return new CalculationInactivityFilter(s.GetService<ILogger<CalculationInactivityFilter>>(), s.GetService<MLCalculationService>());
        })
        .AddSingletonIfNotExists<IPredictorProvider, ManagedPredictorProvider>()
        .AddSingletonIfNotExists<IPluginManager, PluginManagerStub>()
        .AddSingletonIfNotExists<IBtLeHrmProvider, BTLEHrmProviderStub>()
        .AddSingletonIfNotExists<IAppUIInterface, BasicAppUIInterface>()
        .AddSingletonIfNotExists<UserWebSocketMessageReceiver>()
        .AddSingletonIfNotExists<IUserManager, UserManager>()
        .AddSingletonIfNotExists<IWebSocketReceiver>(s => s.GetService<UserWebSocketMessageReceiver>())
        .AddSingletonIfNotExists<IWebSocketMessageReceiver<WebSocketMessages.UserProfileChanged>>(s => s.GetService<UserWebSocketMessageReceiver>())
        .AddSingletonIfNotExists<IWebSocketMessageReceiver<WebSocketMessages.UserWorkoutChanged>>(s => s.GetService<UserWebSocketMessageReceiver>())
        .AddSingletonIfNotExists<IWebSocketMessageReceiver<WebSocketMessages.UserSettingsChanged>>(s => s.GetService<UserWebSocketMessageReceiver>())
        .AddSingletonIfNotExists<IWebSocketMessageReceiver<WebSocketMessages.GlobalWidgetAppDataChangeMessage>>(s => s.GetService<UserWebSocketMessageReceiver>())
        .AddSingletonIfNotExists<IWebSocketMessageReceiver<WebSocketMessages.UserWidgetAppDataChangeMessage>>(s => s.GetService<UserWebSocketMessageReceiver>())
        .AddSingletonIfNotExists<IWebSocketMessageReceiver<WebSocketMessages.NotificationUserMessage>>(s => s.GetService<UserWebSocketMessageReceiver>())
        .AddSingletonIfNotExists<IWebSocketMessageReceiver<WebSocketMessages.AppListChange>>(s => s.GetService<UserWebSocketMessageReceiver>())
        .AddSingletonIfNotExists<IList<ILocalNotifier>>(s => {
            // The `as` cast puts null into the list if the registered IOverlayManager does not
            // implement ILocalNotifier.
            return new List<ILocalNotifier>() {s.GetService<IOverlayManager>() as ILocalNotifier};
        })
        .AddSingletonIfNotExists<ILocalNotifierManager, LocalNotifierManager>()
        .AddSingletonIfNotExists<INSDReceiver, NDSReceiverStub>()
        .AddSingletonIfNotExists<IExternalDeviceProvider, ExternalDeviceProvider>();
        }
        // Runs in both modes; unityConfig is reused here as IBelroriaApiConfig and pathProvider as
        // IPathProvider.
        serviceCollection
            .AddSingletonIfNotExists<IWebRequestor, UnityWebRequestor>().AddSingletonIfNotExists<IBelroriaApiConfig>(unityConfig)
            .AddSingletonIfNotExists<ISettingsProvider, UnitySettingsProvider>().AddSingletonIfNotExists<IPathProvider>(pathProvider).AddSingletonIfNotExists<IJsonSerializer, NewtonsoftSerializer>()
            .AddSingletonIfNotExists<IPlatformVersionProvider, UnityVersionProvider>().AddSingletonIfNotExists<ILogUploader, LogUploaderStub>()
            .AddSingletonIfNotExists<IConnectionChecker, ConnectionCheckerStub>().AddSingletonIfNotExists<CachedFileDownloader>();
    }

    /// <summary>
    /// Builds a factory whose only provider is the file sink at the given path template.
    /// </summary>
    private static ILoggerFactory CreateLoggerFactory(string path)
    {
        return LoggerFactory.Create(builder =>
        {
            builder.AddFile(path);
        });
    }

    /// <summary>
    /// Neither method restarts or exits by itself: both set the dying flag and call ExitAction,
    /// which the host must assign; restart and exit behave identically here.
    /// </summary>
    public class ProgramControl : IProgramControl
    {
        private bool _exiting = false;

        /// <summary>
        /// The flag is never reset, so IsDying stays true after the first exit or restart request.
        /// </summary>
        public bool IsDying => _exiting;

        public Action ExitAction { get; set; }

        public void RestartApplication()
        {
            _exiting = true;
            // When ExitAction is unassigned, only the flag changes.
            ExitAction?.Invoke();

        }

        public void ExitApplication()
        {
            _exiting = true;
            ExitAction?.Invoke();
        }
    }
}
