// Stand-in for the BELRORIA desktop client, the program that, while it runs, owns the account, the
// web calls and the overlay, and that the plug-in relays everything to over loopback TCP port 11010
// (src/BELRORIA/Fit/AppInterface/TcpMeta.cs, IPCServiceManager on the plug-in's side).
// It listens there with the project's own TcpMeta in server mode and answers through the project's
// own Core services, composed as the plug-in's in-process mode composes them (the non-IPC branch of
// src/BELRORIA/Fit/Unity/DI.cs): CoreService with BelroriaApiService, DataCacheProvider,
// WorkoutService, TrackingManager, UserManager, the websocket receiver and the overlay manager's
// per-second updates; the pipe (through the Core's AppUIInterfaceMultiplexer) is CoreService's app
// UI interface, so the plug-in's actions reach its handlers and its replies go back over the pipe.
// The web stand-in (stubs/Server) is behind it through the BELRORIA_SERVICE_URL setting. Plain: no
// VR runtime, app tracker, heart-rate device or desktop UI; the web requestor is the Core's
// HttpWebRequestor, and settings and paths are plain files under --data.
//
// Run: dotnet run --project stubs/Desktop -- --server http://127.0.0.1:5080 --data ./desktop-data
// Ends on Ctrl+C or SIGTERM. Its log is <data>/logs/Desktop-<date>.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using BELRORIA.Fit.AppInterface;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.Services;
using BELRORIA.Fit.Unity;
using BELRORIA.Fit.Unity.Services;
using BELRORIA.Fit.Unity.Stubs;
using BELRORIA.Fit.WebSockets;
using WebSocketMessages = BELRORIA.Fit.Core.Models.WebSocketMessages;

namespace Desktop
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string server = "http://127.0.0.1:5080", data = "desktop-data";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--server") server = args[i + 1];
                else if (args[i] == "--data") data = args[i + 1];
            }
            // Every web address of the Core (UnityConfig.Resolve) goes to this server.
            Environment.SetEnvironmentVariable("BELRORIA_SERVICE_URL", server);
            var paths = new FilePaths(Path.GetFullPath(data));
            var config = new UnityConfig();

            var services = new ServiceCollection();
            services.AddSingleton<ILoggerFactory>(LoggerFactory.Create(b => b.AddFile(Path.Combine(paths.GetLogsPath(), "Desktop-{Date}.txt")))).AddLogging()
                .AddSingleton<IBelroriaApiConfig>(config)
                .AddSingleton<IPathProvider>(paths)
                .AddSingleton<ISettingsProvider>(s => new FileSettings(Path.Combine(paths.GetSettingsPath(), "settings.json")))
                .AddSingleton<IJsonSerializer, NewtonsoftSerializer>()
                .AddSingleton<IPlatformVersionProvider, VersionProvider>()
                .AddSingleton<IProgramControl, ProgramControl>()
                .AddSingleton<HttpWebRequestor>(s => new HttpWebRequestor(s.GetService<ILogger<HttpWebRequestor>>(), new HttpClient(), config))
                .AddSingleton<IWebRequestor>(s => s.GetService<HttpWebRequestor>())
                .AddSingleton<IConnectionChecker>(s => s.GetService<HttpWebRequestor>())
                // The pipe: the server-mode TcpMeta, behind the Core's multiplexer, is the app UI
                // interface CoreService talks to. The multiplexer also hands what CoreService sends
                // to its own handlers, as the in-process message bus does (a user switch is
                // CoreService sending itself a LoginWithUserAuth).
                .AddSingleton<PipeActionDictionary>()
                .AddSingleton<TcpMeta>(s => new TcpMeta(s.GetService<ILogger<TcpMeta>>(), s.GetService<IJsonSerializer>(), s.GetService<PipeActionDictionary>(), true))
                .AddSingleton<IAppUIInterface>(s => new AppUIInterfaceMultiplexer(new List<IAppUIInterface>() { s.GetService<TcpMeta>() }))
                .AddSingleton<ICoreService, CoreService>()
                .AddSingleton<IBelroriaApiService, BelroriaApiService>()
                .AddSingleton<IUserManager, UserManager>()
                .AddSingleton<IDataProvider, DataCacheProvider>()
                .AddSingleton<IWorkoutService, WorkoutService>()
                .AddSingleton<ITrackingManager, TrackingManager>()
                .AddTransient<ICalculationService>(s => new CalculationInactivityFilter(s.GetService<ILogger<CalculationInactivityFilter>>(), new CalculationService(s.GetService<ILogger<CalculationService>>())))
                // No VR runtime and no app tracker here: nothing is tracked on this side.
                .AddSingleton<IList<IVRRuntime>>(new List<IVRRuntime>())
                .AddSingleton<IList<ITrackingProvider>>(new List<ITrackingProvider>())
                .AddSingleton<IList<IButtonStateProvider>>(new List<IButtonStateProvider>())
                .AddSingleton<IList<IStateProvider>>(new List<IStateProvider>())
                .AddSingleton<IList<IAppTracker>>(new List<IAppTracker>())
                .AddSingleton<IRuntimeManager, RuntimeManager>()
                .AddSingleton<IStateManager, StateManager>()
                .AddSingleton<IAppTracker, MultiAppTracker>()
                .AddSingleton<IOverlayManager, UnityOverlayManager>()
                .AddSingleton<IList<ILocalNotifier>>(s => new List<ILocalNotifier>() { s.GetService<IOverlayManager>() as ILocalNotifier })
                .AddSingleton<ILocalNotifierManager, LocalNotifierManager>()
                .AddSingleton<UserWebSocketMessageReceiver>()
                .AddSingleton<IWebSocketReceiver>(s => s.GetService<UserWebSocketMessageReceiver>())
                .AddSingleton<IWebSocketMessageReceiver<WebSocketMessages.UserProfileChanged>>(s => s.GetService<UserWebSocketMessageReceiver>())
                .AddSingleton<IWebSocketMessageReceiver<WebSocketMessages.UserWorkoutChanged>>(s => s.GetService<UserWebSocketMessageReceiver>())
                .AddSingleton<IWebSocketMessageReceiver<WebSocketMessages.UserSettingsChanged>>(s => s.GetService<UserWebSocketMessageReceiver>())
                .AddSingleton<IWebSocketMessageReceiver<WebSocketMessages.GlobalWidgetAppDataChangeMessage>>(s => s.GetService<UserWebSocketMessageReceiver>())
                .AddSingleton<IWebSocketMessageReceiver<WebSocketMessages.UserWidgetAppDataChangeMessage>>(s => s.GetService<UserWebSocketMessageReceiver>())
                .AddSingleton<IWebSocketMessageReceiver<WebSocketMessages.NotificationUserMessage>>(s => s.GetService<UserWebSocketMessageReceiver>())
                .AddSingleton<IWebSocketMessageReceiver<WebSocketMessages.AppListChange>>(s => s.GetService<UserWebSocketMessageReceiver>())
                .AddSingleton<IExternalDeviceProvider, ExternalDeviceProvider>()
                .AddSingleton<IBtLeHrmProvider, BTLEHrmProviderStub>()
                .AddSingleton<INSDReceiver, NDSReceiverStub>()
                .AddSingleton<IDashboardProvider, DashboardProviderStub>()
                .AddSingleton<IPluginManager, PluginManagerStub>()
                .AddSingleton<ILogUploader, LogUploaderStub>();

            using (var provider = services.BuildServiceProvider())
            {
                var core = provider.GetRequiredService<ICoreService>();
                core.Start();
                Console.WriteLine($"BELRORIA desktop stand-in listening on 127.0.0.1:11010, server {server}");

                var stop = new ManualResetEventSlim();
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
                {
                    stop.Wait();
                }
                Console.WriteLine("Stopping");
                core.Stop().Wait(TimeSpan.FromSeconds(10));
                provider.GetService<TcpMeta>().Dispose();
            }
            // The services' timer threads end only with the process.
            Environment.Exit(0);
            return 0;
        }

        private class ProgramControl : IProgramControl
        {
            public bool IsDying { get; private set; }
            public void RestartApplication() => IsDying = true;
            public void ExitApplication() => IsDying = true;
        }

        private class VersionProvider : IPlatformVersionProvider
        {
            public string AppIdentifier => "belroria.desktop";
            public string AppVersion => typeof(Program).Assembly.GetName().Version.ToString();
            public string SdkVersion => typeof(CoreService).Assembly.GetName().Version.ToString();
            public string Platform => "desktop";
        }

        /// <summary>Every folder is one under the --data folder.</summary>
        private class FilePaths : IPathProvider
        {
            private readonly string _root;
            public FilePaths(string root) { _root = root; }
            private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
            public string GetCachePath() => Folder("cache");
            public string GetOfflineWorkoutPath() => Folder("offline");
            public string GetBrowserCachePath() => Folder("browsercache");
            public string GetDatabasePath() => Folder("db");
            public string GetRootDataPath() => Folder(".");
            public string GetSettingsPath() => Folder("settings");
            public string GetLogsPath() => Folder("logs");
            public string GetPluginsPath() => Folder("plugins");
            public string GetOutputDataPath() => Folder(".");
            public string GetTempPath() => Folder("temp");
        }

        /// <summary>All settings in one JSON file, rewritten on every change.</summary>
        private class FileSettings : ISettingsProvider
        {
            private readonly string _file;
            private readonly JObject _settings;
            public event EventHandler<string> SettingChanged;
            public bool ReadOnly { get; set; }

            public FileSettings(string file)
            {
                _file = file;
                _settings = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            }

            public T GetSetting<T>(string key, T defaultValue = default)
            {
                lock (_settings) return _settings.TryGetValue(key, out var value) ? value.ToObject<T>() : defaultValue;
            }

            public void SaveSetting<T>(string key, T value)
            {
                if (ReadOnly) return;
                lock (_settings)
                {
                    _settings[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                    File.WriteAllText(_file, _settings.ToString());
                }
                SettingChanged?.Invoke(this, key);
            }

            public void DeleteSetting(string key)
            {
                if (ReadOnly) return;
                lock (_settings)
                {
                    if (_settings.Remove(key)) File.WriteAllText(_file, _settings.ToString());
                }
                SettingChanged?.Invoke(this, key);
            }

            public bool SettingExists(string key)
            {
                lock (_settings) return _settings.ContainsKey(key);
            }
        }
    }
}
