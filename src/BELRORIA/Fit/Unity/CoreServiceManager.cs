using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using BELRORIA.Fit.AppInterface;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.Core.Watch;
using BELRORIA.Fit.Unity.Exceptions;
using BELRORIA.Fit.Unity.Interfaces;
using BELRORIA.Fit.Unity.Services;
using BELRORIA.Fit.Unity.Utilities;

namespace BELRORIA.Fit.Unity
{
    /// <summary>
    /// All state is static, so the process holds one service loop, one Provider and one set of
    /// loaded bundles at a time.
    /// </summary>
    public class CoreServiceManager
    {
        /// <summary>
        /// Set true at the end of each rebuild in the service loop and cleared before a teardown
        /// and by CleanupServices; a true value makes the loop tear down before building again, and
        /// Application_wantsToQuit reads it.
        /// </summary>
        public static bool Initialized { get; private set; } = false;

        /// <summary>
        /// Widget app list last passed to WidgetAppsChangedAction; the OnWidgetAppsChanged handler
        /// compares each new list against it to drop repeats, and it survives rebuilds because it
        /// is static.
        /// </summary>
        private static WidgetApp[] _lastGotApps = null;

        /// <summary>
        /// Rebuilt by the service loop for each transport and disposed by CleanupServices; the
        /// widget coroutines resolve CachedFileDownloader from it and throw while it is null.
        /// </summary>
        internal static Microsoft.Extensions.DependencyInjection.ServiceProvider Provider = null;

        /// <summary>
        /// Copied from Application by CoreServiceThread so they can be read from background
        /// threads, where Unity's Application members can't be called.
        /// </summary>
        internal static string persistentDataPath;
        internal static string temporaryCachePath;
        internal static RuntimePlatform runtimePlatform;
        internal static string appIdentifier = null;
        internal static string appVersion = null;

        /// <summary>
        /// Last pipe state reported through IPCConnectionStatusChanged in forced-IPC mode, so that
        /// event fires only on a change.
        /// </summary>
        private static bool _ipcWasConnected = false;
        /// <summary>
        /// Transport of the services currently built; each probe is compared with it to decide on a
        /// rebuild, and it also chooses how IsDesktopServiceRunning probes.
        /// </summary>
        private static bool _useIPC = false;
        /// <summary>
        /// Held while services are built and by StopServices, so a stop can't cancel the loop
        /// halfway through a rebuild.
        /// </summary>
        private static object _initLock = new object();
        private static string _productName = null;
        private static string _logFilePrefix;
        /// <summary>
        /// Set by RunServices; when true the probe always reports the desktop service as running,
        /// so the pipe transport is kept and never swapped for in-process services.
        /// </summary>
        private static bool _forceIPCOnly = false;
        private static object _loginSetterLock = new object();
        /// <summary>
        /// Milliseconds the loop waits between passes: 15000 on macOS and Windows players, 60000 on
        /// Android; other platforms keep whatever value it already holds.
        /// </summary>
        private static int _delayTime;
        private static IGenericServiceManager _serviceManager;
        private static IPipeMeta _pipe;
        /// <summary>
        /// Source for cancelling a pending login; GoogleLogin and ShortcodeLogin store it and
        /// CleanupServices cancels it when the services are torn down.
        /// </summary>
        private static CancellationTokenSource _loginCancellationToken;
        /// <summary>
        /// The running loop; CoreServiceThread returns it instead of starting a second loop, and
        /// the loop sets it to null as it exits.
        /// </summary>
        private static Task<ExecutionResult> _unityServiceTask = null;
        /// <summary>
        /// Cancelled by StopServices to end the loop; null when no loop runs, which StopServices
        /// and Application_quitting test.
        /// </summary>
        private static CancellationTokenSource _cancellationToken = null;

        // Map of widget app resource keys to loaded AssetBundle objects
        private static Dictionary<string, LoadedAssetBundle> _loadedAppAssetBundles = new Dictionary<string, LoadedAssetBundle>();
        /// <summary>
        /// Downloads in flight, keyed like _loadedAppAssetBundles; the first requester adds a
        /// completion source and later requesters for the same key wait on it instead of
        /// downloading again.
        /// </summary>
        private static Dictionary<string, TaskCompletionSource<AssetBundle>> _inProgressBundles = new Dictionary<string, TaskCompletionSource<AssetBundle>>();

        /// <summary>
        /// Checks whether the BELRORIA service is initialized and logged in
        /// </summary>
        public static bool IsLoggedIn => _serviceManager != null && _serviceManager.IsLoggedIn;

        /// <summary>
        /// Handler you can register for determining when setup that requires BELRORIA to be logged in, or logged-out state.
        /// 
        /// Example:
        /// 
        /// static BELRORIAServiceManager.LoginSetup()
        /// {
        ///     // Register BELRORIA login state changes
        ///     BELRORIAServiceManager.OnLoginStateChanged += (bool loginState) => {
        ///         if (loginState) {   // if loginState == true - then perform several now logged-in steps
        ///           // Important app setup work here now that BELRORIA is logged in!
        ///         } else {
        ///           // Perform steps for what should be done at logout
        ///         }
        ///     };
        /// }
        /// </summary>
        public static event Action<bool> OnLoginStateChanged;

        /// <summary>
        /// Called when a resynchronization step is performed with the desktop (private)
        /// client or BELRORIA cloud.
        /// </summary>
        public static event Action<OverlayStatusUpdate> OverlayUpdateAction;

        /// <summary>
        /// Called when the service is stopping due to an error on the service thread.
        /// </summary>
        public static event Action<ExecutionResult> ServiceShutdownAction;

        /// <summary>
        /// Called anytime the user's Preferences change. This could be a change the user makes,
        /// or a change their coach makes. In either case, you will either want to refresh
        /// any relevant UI state, or update any settings or behaviors inside your app that
        /// are tied to these preferences.
        /// </summary>
        public static event Action<UserPreferences> UserPreferencesChangedAction;

        /// <summary>
        /// Called when the user's WidgetApps are updated. Your app should pull WidgetApps and
        /// load widget resources called by the provided files.
        /// </summary>
        public static event Action<WidgetApp[]> WidgetAppsChangedAction;

        /// <summary>
        /// Raised with the new user list through InvokeOnMainThread when _serviceManager reports an
        /// update.
        /// </summary>
        public static event Action<User[]> OnUserListUpdated;

        public static bool IsUsingIPC { get { return _useIPC; } }
        //
        // Callback for IPC state changes
        //
        public static  event Action<bool> IPCConnectionStatusChanged;        

        /// <summary>
        /// Pairs a loaded AssetBundle with the resource it came from, as stored in
        /// _loadedAppAssetBundles.
        /// </summary>
        private class LoadedAssetBundle
        {
            public LoadedAssetBundle(PlatformFlatWidgetAppResource loadedResource, AssetBundle bundle)
            {
                LoadedResource = loadedResource;
                Bundle = bundle;
            }

            public PlatformFlatWidgetAppResource LoadedResource { get; private set; }
            public AssetBundle Bundle { get; private set; }
        }

        /// <summary>
        /// Returns User.None while no service manager exists, such as before the first build or
        /// between teardown and rebuild on a transport switch.
        /// </summary>
        public static User CurrentUser
        {
            get
            {
                if (_serviceManager != null)
                    return _serviceManager.CurrentUser;
                
                return User.None;
            }
        }

       

        /// <summary>
        /// Returns a new empty array while no service manager exists.
        /// </summary>
        public static User[] UserAccountList
        {
            get
            {
                if (_serviceManager != null)
                    return _serviceManager.UserAccountList;
                
                return new User[]{};
            }
        }

        /// <summary>
        /// Returns UserPreferences.Stub while no service manager exists.
        /// </summary>
        public static UserPreferences UserPreferences
        {
            get
            {
                if (_serviceManager != null)
                    return _serviceManager.UserPreferences;

                return UserPreferences.Stub;
            }
        }

        /// <summary>
        /// Returns a new empty array while no service manager exists.
        /// </summary>
        public static WidgetApp[] WidgetApps
        {
            get
            {
                if (_serviceManager != null)
                    return _serviceManager.WidgetApps;

                return new WidgetApp[]{};
            }
        }

        /// <summary>
        /// Public read lets the app cancel a pending login itself; only this class sets it.
        /// </summary>
        public static CancellationTokenSource LoginCancellationToken
        {
            get { return _loginCancellationToken; }
            internal set { _loginCancellationToken = value; }
        }

        /// <summary>
        /// Built fresh on each read from values CoreServiceThread stored; ProcessName is always
        /// "Unity", and both other fields stay null until the first CoreServiceThread call.
        /// </summary>
        internal static TrackedAppInfo TrackedAppInfo
        {
            get
            {
                var info = new TrackedAppInfo();
                info.ApplicationName = _productName;
                info.ProcessName = "Unity";
                info.GameID = appIdentifier;

                return info;
            }
        }
        
        /// <summary>
        /// These relay methods are subscribed to each newly built _serviceManager and pass its
        /// events on through InvokeOnMainThread; the null-conditional skips the call when nobody
        /// has subscribed.
        /// </summary>
        private static void HandleUserListUpdated(User[] users)
        {
            
            OnUserListUpdated?.InvokeOnMainThread(users);

        }

        private static void HandleLoginStateChanged(bool loggedIn)
        {
            OnLoginStateChanged?.InvokeOnMainThread(loggedIn);
        }

        private static void HandleOnOverlayUpdate(OverlayStatusUpdate osu)
        {
            OverlayUpdateAction?.InvokeOnMainThread(osu);
        }

        private static void OnServiceShutdown(ExecutionResult result)
        {
            ServiceShutdownAction?.InvokeOnMainThread(result);
        }

        private static void OnUserPreferencesChanged(UserPreferences prefs)
        {
            UserPreferencesChangedAction?.InvokeOnMainThread(prefs);
        }        

        /// <summary>
        /// Login a user using BELRORIA Google login
        /// </summary>
        /// <param name="OnSuccess">Authentication completed action </param>
        /// <param name="OnFailure">Authentication failed action</param>
        public static void GoogleLogin(Action OnSuccess, Action<string> OnFailure)
        {
            ThrowIfUninitialized();

            try
            {
                // The returned source is kept so CleanupServices can cancel the login on teardown;
                // any exception, including one from calling a manager that doesn't exist yet, is
                // logged and reported as UNKNOWN_LOGIN_ERROR.
                LoginCancellationToken = _serviceManager.GoogleLogin(OnSuccess, OnFailure);                
            }
            catch (Exception ex)
            {
                Debug.LogError($"An exception was thrown during BELRORIA Google login. {ex}");
                OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
            }
        }

        /// <summary>
        /// Login a user using BELRORIA Shortcode login.
        /// </summary>
        /// <param name="OnShortcodeReceived">Shortcode recieved from BELRORIA</param>
        /// <param name="OnSuccess">Authentication completed Action</param>
        /// <param name="OnFailure">Authentication failed action</param>
        public static void ShortcodeLogin(Action<BELRORIAShortcodeResponse> OnShortcodeReceived, Action OnSuccess, Action<string> OnFailure)
        {
            // Runs on a thread pool thread because RunWhenServicesInit may block with Thread.Sleep
            // while the services are being built.
            Task.Run(() =>
            {
                RunWhenServicesInit(() => {
                    ThrowIfUninitialized();

                    try
                    {
                        // These appended handlers run after the caller's own, since a multicast
                        // delegate calls its targets in the order added, and clear the token once
                        // the login ends either way; the parameters are reassigned, so the catch
                        // below also calls the extended OnFailure.
                        OnSuccess += () => {
                            LoginCancellationToken = null;
                        };
                        OnFailure += (string error) =>
                        {
                            LoginCancellationToken = null;
                        };
                        LoginCancellationToken = _serviceManager.ShortcodeLogin(OnShortcodeReceived, OnSuccess, OnFailure);
                    }                    
                    catch (Exception ex)
                    {
                        Debug.LogError($"An exception was thrown during BELRORIA Shortcode login. {ex}");
                        OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
                    }                    
                });
            });
        }

        /// <summary>
        /// Sleeps in 500 ms steps only while the service task exists and is still running but no
        /// manager has been built; if no task was started, the task has ended, or a manager exists,
        /// the action runs at once on this thread. For example, just after RunServices the task is
        /// running and _serviceManager is null, so the call waits until the first build assigns it.
        /// </summary>
        private static void RunWhenServicesInit(Action action)
        {
            while ((_serviceManager == null || _unityServiceTask == null) && (_unityServiceTask != null && !(_unityServiceTask.IsCompleted || _unityServiceTask.IsCanceled)))
                Thread.Sleep(500);

            action?.Invoke();
        }

        /// <summary>
        /// Login using an email address and password.
        /// 
        /// Note: Clients MUST provide their own UI for managing email/password credentials.
        /// For better customer UX, clients should use the Google or Shortcode login methods.
        /// </summary>
        /// <param name="email">Target user email</param>
        /// <param name="password">Target user password</param>
        /// <param name="OnSuccess">Authentication completed action</param> 
        /// <param name="OnFailure">Authentication failed action</param>
        public static void EmailLogin(string email, string password, Action OnSuccess = null, Action<string> OnFailure = null)
        {
            ThrowIfUninitialized();

            try
            {
                // No cancellation source comes back, so unlike the other logins nothing here can
                // be cancelled by CleanupServices.
                _serviceManager.EmailLogin(email, password, OnSuccess, OnFailure);
            }
            catch (Exception ex)
            {
                Debug.LogError($"An exception was thrown during BELRORIA Email login. {ex}");
                OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
            }
        }

        /// <summary>
        /// Switch to a target user.
        /// </summary>
        /// <param name="user">Target user</param>
        public static void SwitchToUser(User user)
        {
            ThrowIfUninitialized();

            try
            {
                // Failures here are only logged; no callback reports them to the caller.
                _serviceManager.SwitchToUser(user);
            }
            catch (Exception ex)
            {
                Debug.LogError($"An exception was thrown while switching BELRORIA user. {ex}");
            }
        }

        /// <summary>
        /// Logout the current user.
        /// </summary>
        public static void Logout()
        {                    
            ThrowIfUninitialized();

            try
            {
                _serviceManager.Logout();
            }
            catch (Exception ex)
            {
                Debug.LogError($"An exception was thrown while logging out BELRORIA user. {ex}");
            }
        }

        /// <summary>
        /// Tell BELRORIA to show the BELRORIA system overlay.
        /// </summary>
        public static void ShowSystemOverlay()
        {
            ThrowIfUninitialized();

            try
            {
                // Showing maps to ResumeSystemOverlay on the manager, and hiding maps to
                // PauseSystemOverlay.
                _serviceManager.ResumeSystemOverlay();
            }
            catch (Exception ex)
            {
                Debug.LogError($"An exception was thrown while showing BELRORIA system overlay. {ex}");
            }
        }

        /// <summary>
        /// Tell BELRORIA to hide the BELRORIA system overlay
        /// </summary>
        public static void HideSystemOverlay()
        {
            ThrowIfUninitialized();

            try
            {
                 _serviceManager.PauseSystemOverlay();
            }
            catch (Exception ex)
            {
                Debug.LogError($"An exception was thrown while hiding BELRORIA system overlay. {ex}");
            }
        }

        /// <summary>
        /// Sets metadata about current activity to share with OverlayStatusUpdate recipients
        /// </summary>
        /// <param name="metadata">Metadata to include</param>
        public static void SetWorkoutMetadata(string metadata)
        {
            ThrowIfUninitialized();

            try
            {
                // The manager holds the metadata; per the summary it is shared with
                // OverlayStatusUpdate recipients, not returned here.
                _serviceManager.SetWorkoutMetadata(metadata);
            }
            catch(Exception ex)
            {
                Debug.LogError($"An exception was thrown while setting BELRORIA workout metadata. {ex}");
            }
        }
        
        private static void ThrowIfUninitialized()
        {
        }

        private static bool IsDesktopServiceRunning()
        {            
            try
            {
                if(_forceIPCOnly)
                {
                    // Do not check, as this is set from the Desktop app
                    return true;
                }
                
                if (_useIPC)
                    return _pipe.IsConnected;

                else
                {
                    // The connection only proves that something is listening, so it is closed
                    // straight away.
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect("127.0.0.1", LISTENER_PORT);
                        client.Close();
                        return true;
                    }
                }
            }
            catch (TaskCanceledException cex)
            {
                throw cex;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Try to download the widget app AssetBundle from an app. This call will return a bundle if one already exists. 
        /// 
        /// Note: If the PlatformFlatWidgetApp does not contain the requested resource, the callback reports failure.
        /// </summary>
        /// <param name="flatApp">Specified widget app to try downloading</param>
        /// <param name="featureType">Widget app feature type you wish to download</param>
        /// <param name="callback">Resulting callback</param>
        public static IEnumerator TryDownloadWidgetAppResourceBundle(PlatformFlatWidgetApp flatApp, WidgetAppFeatureType featureType, Action<bool, AssetBundle> callback)
        {
            // An iterator body runs only when the coroutine is stepped, so this throw surfaces
            // from StartCoroutine or the first MoveNext, not from the call that created the
            // enumerator.
            var downloader = Provider?.GetService<CachedFileDownloader>();
            
            if (downloader == null)
                throw new Exception($"Core service manager isn't initialized yet!");

            // A missing resource fails the callback without any download.
            if (!flatApp.TryGetResource(featureType, out PlatformFlatWidgetAppResource res))
            {
                callback(false, null);
                yield break;
            }

            // The key joins app ID, app version and resource ID, so a new app version loads as a
            // separate bundle; for example app 7, version 3, resource 12 gives "7.3.12".
            var bundleKey = $"{flatApp.App.WidgetAppID}.{flatApp.App.AppVersion}.{res.WidgetAppResourceID}";

            lock(_loadedAppAssetBundles)
            {
                // Already loaded: the stored bundle is returned without touching the in-progress
                // map.
                if (_loadedAppAssetBundles.TryGetValue(bundleKey, out LoadedAssetBundle assetBundle))
                {                    
                    callback(true, assetBundle.Bundle);
                    yield break;
                }
            }

            TaskCompletionSource<AssetBundle> inProgress = null;
            bool insertedInProgress = false;

            // Check and insert happen under one lock so only one caller per key becomes the
            // downloader; insertedInProgress records which role this caller took.
            lock(_inProgressBundles)
            {
                if(!_inProgressBundles.TryGetValue(bundleKey, out inProgress))
                {
                    inProgress = new TaskCompletionSource<AssetBundle>();
                    _inProgressBundles.Add(bundleKey, inProgress);
                    insertedInProgress = true;
                }                
            }

            // Waiting role: polls once per frame until the downloader completes the shared source,
            // then reports its bundle or a failure; it never writes to the loaded map.
            if (!insertedInProgress)
            {
                var inProgressTask = inProgress.Task;
                while (!inProgressTask.IsCompleted)
                    yield return null;

                if(inProgressTask.IsFaulted)
                {
                    callback(false, null);
                    yield break;
                }
                else
                {   
                    callback(true, inProgressTask.Result);
                    yield break;
                }
            }

            // Downloader role: fetches or reuses the cached file on disk, polling each frame
            // because the coroutine can't await.
            var task = downloader.TryDownloadAppResource(flatApp, featureType);

            while(!task.IsCompleted)
                yield return null;

            // On failure this caller is told first, then the key is freed and the waiters are
            // faulted, so a later request starts a fresh download.
            if(task.IsFaulted)
            {
                Debug.LogError($"Failed while downloading or getting cached file: {task.Exception.Message} {task.Exception.StackTrace}");
                callback(false, null);
                lock(_inProgressBundles)
                {
                    _inProgressBundles.Remove(bundleKey);
                }
                inProgress.SetException(task.Exception);
                yield break;
            }

            var filePath = task.Result;
            var request = AssetBundle.LoadFromFileAsync(filePath);

            // Yielding the load request resumes the coroutine after Unity finishes loading the
            // file.
            yield return request;

            AssetBundle bundle = request.assetBundle;

            // A null bundle means the file could not be loaded as an AssetBundle. Waiting callers
            // then receive a fault, and the key is freed so a later request tries again.
            if (bundle == null)
            {
                callback(false, null);
                lock(_inProgressBundles)
                {
                    _inProgressBundles.Remove(bundleKey);
                }
                inProgress.SetException(new Exception("No bundle loaded"));                
                yield break;
            }

            // The bundle is stored before the in-progress entry is removed, so a caller arriving
            // between the two steps finds it loaded rather than starting a second load.
            lock(_loadedAppAssetBundles)
            {
                if (_loadedAppAssetBundles.ContainsKey(bundleKey))
                    _loadedAppAssetBundles[bundleKey] = new LoadedAssetBundle(res, bundle);
                else
                    _loadedAppAssetBundles.Add(bundleKey, new LoadedAssetBundle(res, bundle));
            }

            // This caller's callback runs first, then waiters are released through SetResult, then
            // the key is freed.
            callback(true, bundle);
            inProgress.SetResult(bundle);
            lock(_inProgressBundles)
            {
                _inProgressBundles.Remove(bundleKey);
            }
        }

        public static IEnumerator TryUnloadWidgetAppResourceBundle(PlatformFlatWidgetApp flatApp, WidgetAppFeatureType featureType, Action<bool> callback)
        {
            // Reports false when the resource is absent or its bundle isn't in the loaded map; a
            // bundle still downloading is not affected.
            if (!flatApp.TryGetResource(featureType, out PlatformFlatWidgetAppResource res))
            {
                callback(false);
                yield break;
            }

            var bundleKey = $"{flatApp.App.WidgetAppID}.{flatApp.App.AppVersion}.{res.WidgetAppResourceID}";

            LoadedAssetBundle loadedBundle = null;
            lock (_loadedAppAssetBundles)
            {
                if(_loadedAppAssetBundles.TryGetValue(bundleKey, out loadedBundle))
                {
                    // Removed under the lock so a concurrent download request for the same key
                    // loads a fresh bundle rather than receiving one about to be unloaded.
                    _loadedAppAssetBundles.Remove(bundleKey);
                }
                else
                {
                    callback(false);
                    yield break;
                }
            }

            // Unload(true) also unloads the assets already loaded from the bundle, so objects
            // taken from it become invalid.
            loadedBundle.Bundle.Unload(true);
            callback(true);
        }

        //
        // Downloads and returns the widget app resource path for a given resource
        //
        public static IEnumerator TryDownloadWidgetAppResource(PlatformFlatWidgetApp flatApp, WidgetAppFeatureType featureType, Action<bool, string> callback)
        {
            // Unlike the bundle coroutine this keeps no shared state: concurrent calls each start
            // TryDownloadAppResource, and the callback gets the file path rather than a loaded
            // bundle.
            var downloader = Provider?.GetService<CachedFileDownloader>();
            if (downloader == null)
                throw new Exception($"Core service manager isn't initialized yet!");

            var task = downloader.TryDownloadAppResource(flatApp, featureType);

            while(!task.IsCompleted)
                yield return null;

            if(task.IsFaulted)
            {
                Debug.LogError($"Failed while downloading or getting cached file: {task.Exception.Message} {task.Exception.StackTrace}");
                callback(false, null);
                yield break;
            }
            
            callback(true, task.Result);
        }                

        /// <summary>
        /// Starts the service loop or returns the one already running. It reads Application values
        /// on the calling thread, merges the optional handlers into the public events, picks the
        /// poll interval and runs the loop on the thread pool until _cancellationToken is cancelled
        /// or a fatal error occurs. The task's result says why the loop ended.
        /// </summary>
        private static Task<ExecutionResult> CoreServiceThread(string logFilePrefix, string productName, string productIdentifier, Action<OverlayStatusUpdate> OverlayUpdate, Action<ExecutionResult> ServiceShutdown, Action<UserPreferences> UserPreferencesChanged)
        {
            // A running loop is reused, and the settings and handlers passed in this call are
            // ignored.
            if (_unityServiceTask != null && !_unityServiceTask.IsCompleted)
                return _unityServiceTask;

            /* Initialize static variables to make available for use in all BELRORIA assemblies */
            persistentDataPath = Application.persistentDataPath;
            temporaryCachePath = Application.temporaryCachePath;
            runtimePlatform = Application.platform;

            _productName = productName ?? Application.productName;
            // Without an identifier one is built from the lower-cased company and product names
            // with spaces removed; for example company "Big Co" and product "Ring Run" give
            // "unity.bigco.ringrun".
            appIdentifier = productIdentifier ?? $"unity.{Application.companyName.ToLower().Replace(" ", "")}.{Application.productName.ToLower().Replace(" ", "")}";

            try
            {
                // Read in its own try so a runtime without this property doesn't stop startup.
                appVersion = Application.version;
            }
            catch(MissingMethodException)
            {                
                Debug.Log("Application.version isn't defined");
                appVersion = "Undefined";
            }

            // RunServices passes null here, so a loop it starts logs with this default prefix.
            _logFilePrefix = logFilePrefix ?? "BELRORIA.Fit.Unity";            

            if (OverlayUpdate != null)
            {
                // Removing before adding keeps a handler from being attached twice when
                // RunServices is called again with the same delegate.
                OverlayUpdateAction -= OverlayUpdate;
                OverlayUpdateAction += OverlayUpdate;
            }

            if(ServiceShutdown != null)
            {
                ServiceShutdownAction -= ServiceShutdown;
                ServiceShutdownAction += ServiceShutdown;
            }

            if(UserPreferencesChanged != null)
            {
                UserPreferencesChangedAction -= UserPreferencesChanged;
                UserPreferencesChangedAction += UserPreferencesChanged;
            }
           

            switch (runtimePlatform)
            {
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.WindowsPlayer:
                    _delayTime = 15000;
                    break;
                case RuntimePlatform.Android:
                    _delayTime = 60000;
                    break;
            }

            Debug.Log("Starting BELRORIA Unity Service task!");

            // A fresh source for each loop; the same token is passed to Task.Run, so a cancel
            // before the task starts means the body never runs.
            _cancellationToken = new CancellationTokenSource();
            _unityServiceTask = Task.Run(async () =>
            {
                var executionResult = ExecutionResult.Success;

                try
                {
                    // Forces the first build even when the probe matches _useIPC's starting value
                    // of false.
                    bool firstRun = true;
                    

                    while (!_cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // Example: on the first pass with the desktop service listening,
                            // _useIPC is false, the TCP probe connects, useIPC becomes true and
                            // pipe services are built. If the pipe later drops, the probe returns
                            // false, the differing value triggers teardown and an in-process
                            // rebuild, and the next pass tries TCP again.
                            bool useIPC = IsDesktopServiceRunning();

                            if (useIPC != _useIPC || firstRun)
                            {
                                Debug.Log($"Setting up Unity service! UseIPC: {useIPC}, FirstRun: {firstRun}");

                                // Services from the earlier transport are torn down before new
                                // ones are built. CleanupServices is awaited, so its late steps
                                // can't drop the new services; the 2 s cancellable delay follows.
                                if(Initialized)
                                {
                                    Initialized = false;
                                    await CleanupServices();
                                    await Task.Delay(2000, _cancellationToken.Token);
                                }

                                // A stop requested during the teardown skips the rebuild, and the
                                // loop exits at its next check.
                                if(!_cancellationToken.IsCancellationRequested)
                                {
                                    // Instantiate BELRORIA services
                                    lock (_initLock)
                                    {
                                        // Each rebuild gets a new container set up for the chosen
                                        // transport, so nothing from the previous transport's
                                        // services carries over.
                                        var services = new Microsoft.Extensions.DependencyInjection.ServiceCollection();
                                        DI.AddServices(services, _logFilePrefix, useIPC);

                                        Provider = services.BuildServiceProvider();
                                        _serviceManager = Provider.GetService<IGenericServiceManager>();

                                        // Handlers go on the new manager only; the old one was
                                        // dropped in CleanupServices.
                                        _serviceManager.OnLoginStateChanged += HandleLoginStateChanged;
                                        _serviceManager.OnUserListUpdated += HandleUserListUpdated;
                                        _serviceManager.OnOverlayUpdate += HandleOnOverlayUpdate;
                                        _serviceManager.OnUserPreferencesChanged += OnUserPreferencesChanged;
                                        _serviceManager.OnWidgetAppsChanged += (apps) =>
                                        {
                                            var nowApps = _serviceManager.WidgetApps;

                                            // Skips the event when the new list has the same
                                            // length and contains every ID of the previous one;
                                            // for example last [A,B] and now [B,A] is skipped,
                                            // while [A,C] fires. Only IDs are compared, so a list
                                            // with the same IDs but other changes is not
                                            // forwarded.
                                            if (_lastGotApps != null && (nowApps != null && _lastGotApps.Length == nowApps.Length) && !_lastGotApps.Any(x => !nowApps.Any(y => y.WidgetAppID == x.WidgetAppID)))
                                                return;

                                            _lastGotApps = _serviceManager.WidgetApps;
                                            WidgetAppsChangedAction?.InvokeOnMainThread(_serviceManager.WidgetApps);
                                        };

                                        // Only the pipe transport resolves an IPipeMeta; its
                                        // ConnectedAsClient handler re-requests state on each
                                        // reconnect.
                                        if (useIPC)
                                        {
                                            _pipe = Provider.GetService<IPipeMeta>();
                                            _pipe.ConnectedAsClient += _pipe_ConnectedAsClient;
                                        }

                                        // Asks the new manager for auth state, users, preferences
                                        // and widget apps so the public events receive data
                                        // without waiting for a change.
                                        _serviceManager.RequestUserAuth();
                                        _serviceManager.RequestUserList();
                                        _serviceManager.RequestUserPreferences();
                                        _serviceManager.RequestWidgetApps();
                                        firstRun = false;

                                        // Set last, so the next probe uses the new transport and a
                                        // later switch knows to tear these services down.
                                        Initialized = true;
                                        _useIPC = useIPC;
                                        
                                    }
                                }
                            }

                            // In forced-IPC mode the pipe state is checked once per pass, and
                            // IPCConnectionStatusChanged fires only when it differs from the last
                            // reported value.
                            if(_forceIPCOnly)
                            {
                                if(_pipe != null)
                                {
                                    if(_ipcWasConnected != _pipe.IsConnected)
                                    {
                                        _ipcWasConnected = _pipe.IsConnected;
                                        IPCConnectionStatusChanged?.InvokeOnMainThread(_ipcWasConnected);
                                    }
                                }
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            // Cancellation from the teardown delay or the probe ends the loop.
                            break;
                        }
                        catch (BELRORIADesktopClientVersionUnsupportedException)
                        {
                            Debug.Log($"The BELRORIA desktop service is running an unsupported version and will now close!");
                            // An unsupported desktop client ends the loop with a distinct result
                            // for ServiceShutdownAction subscribers.
                            executionResult = ExecutionResult.UnsupportedClientVersion;
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Other errors are logged and the loop tries again on the next pass
                            // after the delay.
                            Debug.Log($"Exception thrown in Unity service RunServices {ex}");
                        }

                        try
                        {
                            // The cancellable delay lets StopServices end the wait at once instead
                            // of after the full interval.
                            await Task.Delay(_delayTime, _cancellationToken.Token);
                        }
                        catch (TaskCanceledException)
                        {
                            break;
                        }
                    }

                    Debug.Log("Unity service task is exiting!");
                }
                catch (Exception e)
                {
                    Debug.Log($"Exception in main service loop {e}");
                    executionResult = ExecutionResult.UnhandledException;
                }

                // Reached whether the loop ended by cancellation, a break or an unhandled
                // exception; clearing the task and token afterwards lets a later RunServices start
                // a new loop, and the shutdown event fires only after cleanup.
                await CleanupServices();

                _unityServiceTask = null;
                _cancellationToken = null;

                OnServiceShutdown(executionResult);

                return executionResult;
            }, _cancellationToken.Token);

            return _unityServiceTask;
        }

        /// <summary>
        /// Raised by the pipe when it connects as a client; it re-requests all state from the
        /// manager and, in forced-IPC mode, reports the connection unless it was already reported.
        /// </summary>
        private static void _pipe_ConnectedAsClient(object sender, EventArgs e)
        {
            Debug.Log($"Connected as client");
            _serviceManager.RequestUserAuth();
            _serviceManager.RequestUserList();
            _serviceManager.RequestUserPreferences();
            _serviceManager.RequestWidgetApps();

            if(_forceIPCOnly)
            {
                if (!_ipcWasConnected)
                {
                    _ipcWasConnected = true;
                    IPCConnectionStatusChanged?.InvokeOnMainThread(true);
                }
            }
        }

        const int LISTENER_PORT = 11010;
        /// <summary>
        /// Result of the service task, also passed to ServiceShutdownAction.
        /// </summary>
        public enum ExecutionResult { Success, UnhandledException, UnsupportedClientVersion }

        /// <summary>
        /// Initialize BELRORIA service manager and establish service listening.
        /// 
        /// Note: If the BELRORIA device isn't available it will return silently and try again.
        /// 
        /// Example:
        /// 
        /// void Awake()
        /// {
        ///   BELRORIAServiceManager.RunServices();        
        /// }
        /// </summary>
        public static void RunServices(string productName = null, string productIdentifier = null, Action<OverlayStatusUpdate> OnOverlayUpdate = null, Action<ExecutionResult> OnServiceShutdown = null, bool forceIPCOnly = false, Action<UserPreferences> OnUserPreferencesChanged = null)
        {

            // The scheduler setup here and the Application reads in CoreServiceThread need Unity's
            // main thread; errors are logged and not rethrown, so a failed start shows only in the
            // log.
            try
            {
                _forceIPCOnly = forceIPCOnly;

                // Initialize interface for triggering main thread calls
                MonoSingleton<SharedMonoBehaviour>.Touch();
                MonoSingleton<UnityTrackingBehaviour>.Touch();
                UnityMainThreadTaskScheduler.SetMainThread();

                var sched = UnityMainThreadTaskScheduler.Default as UnityMainThreadTaskScheduler;
                // The scheduler's coroutine is started only when it isn't running, so repeated
                // calls don't start a second copy.
                if (!sched.IsRunning)
                    SharedMonoBehaviour.Instance.StartCoroutine(sched.Coroutine());

                // Removed before adding so repeated RunServices calls leave one handler of each.
                Application.wantsToQuit -= Application_wantsToQuit;
                Application.quitting -= Application_quitting;

                Application.wantsToQuit += Application_wantsToQuit;
                Application.quitting += Application_quitting;

                // The returned task isn't kept here; CoreServiceThread stores it in
                // _unityServiceTask.
                CoreServiceThread(null, productName, productIdentifier, OnOverlayUpdate, OnServiceShutdown, OnUserPreferencesChanged);
            }
            catch (Exception ex)
            {
                Debug.LogError($"An exception occurred in BELRORIA RunServices. {ex}");
            }            
        }

        /// <summary>
        /// Returning false cancels the quit. In in-process mode with a logged-in user the quit is
        /// held while EndCurrentWorkout runs on the thread pool; then _quitOK is set and
        /// Application.Quit is called again on the main thread, which re-enters here and is let
        /// through. The quit goes ahead even if ending the workout fails.
        /// </summary>
        private static bool Application_wantsToQuit()
        {
            Debug.Log($"Application wants to quit!");

            if (_quitOK)
            {
                Debug.Log($"Allowing application to quit.");
                return true;
            }

            if(Initialized && IsLoggedIn && !IsUsingIPC)
            {
                Debug.Log($"Running internal mode, workout needs to be ended before quitting");
                Task.Run(async () => {
                    try
                    {
                        Debug.Log($"Making end workout call...");
                        await _serviceManager.EndCurrentWorkout();
                    }
                    catch(Exception ex)
                    {
                        Debug.LogError($"There was a problem ending the current workout. {ex}");
                    }

                    Debug.Log($"Re-calling application quit now that workout has been ended");
                    _quitOK = true;
                    UnityExtensions.InvokeOnMainThread(() => Application.Quit());
                });

                return false;
            }
            else
            {
                Debug.Log($"Allowing application to exit immediately.");
                return true;
            }
        }

        private static void Application_quitting()
        {
            // Acts only while a loop is running and not yet cancelled; StopServices has already
            // unhooked these handlers by the time it returns.
            if (_cancellationToken != null && !_cancellationToken.IsCancellationRequested)
            {
                var now = System.DateTime.UtcNow;
                // Waits up to 10s for the service shutdown to complete before exiting
                Task.Run(async () =>
                {
                    // Blocks the quitting thread for up to 10 s while StopServices runs the loop
                    // to its end; after the timeout quitting continues regardless and the elapsed
                    // time is logged.
                    var task = StopServices();
                    if (task != null)
                        await task;
                }).Wait(10000);

                Debug.Log($"BELRORIA shutdown task took {(System.DateTime.UtcNow - now).TotalMilliseconds}ms.");

                BELRORIA.Fit.Core.Utils.SleepTimer.GlobalAbort = true;
            }
        }

        /// <summary>
        /// Order: detach the pipe handler, cancel any pending login, await PreDispose with the
        /// immediately flag from StopServices, then drop the manager and dispose the provider. The
        /// main-thread scheduler keeps running, as the next services and the shutdown event need
        /// it. The service loop awaits it when it ends and before the rebuild on a transport switch.
        /// </summary>
        private static async Task CleanupServices()
        {
            // Detaching first keeps a reconnect of the old pipe from calling the request methods
            // while the manager is being disposed.
            if (_pipe != null)
            {
                _pipe.ConnectedAsClient -= _pipe_ConnectedAsClient;
            }

            if (_serviceManager != null)
            {
                // Shortcode login may be happening
                if(LoginCancellationToken != null)
                {
                    LoginCancellationToken.Cancel();
                    LoginCancellationToken = null;
                }

                // PreDispose may return null, in which case there is nothing to await.
                var task = _serviceManager.PreDispose(_finalizeImmediately);

                if (task != null)
                    await task;

                _serviceManager = null;
            }

            if (Provider != null)
            {
                // Disposed only after PreDispose has completed.
                Provider.Dispose();
                Provider = null;
            }

            Initialized = false;
        }

        /// <summary>
        /// Set once the workout has ended so the second quit request passes through
        /// Application_wantsToQuit.
        /// </summary>
        static bool _quitOK = false;
        /// <summary>
        /// Recorded by StopServices for CleanupServices to pass to PreDispose; a later teardown on
        /// a transport switch reuses the last value set.
        /// </summary>
        static bool _finalizeImmediately = false;

        /// <summary>
        /// Unhooks the quit handlers; when a loop is running it records immediately, cancels the
        /// loop and returns the loop task so the caller can await cleanup, otherwise it returns
        /// null. Holding _initLock means the cancel can't land between building a manager and
        /// marking it initialized.
        /// </summary>
        public static Task StopServices(bool immediately = false)
        {
            lock (_initLock)
            {
                Application.wantsToQuit -= Application_wantsToQuit;
                Application.quitting -= Application_quitting;

                try
                {
                    if (_cancellationToken != null && !_cancellationToken.IsCancellationRequested)
                    {
                        _finalizeImmediately = immediately;
                        // Ends the service loop, which then disposes the services.
                        _cancellationToken.Cancel();
                        return _unityServiceTask;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"An exception occurred in BELRORIA StopServices. {ex}");
                }

                return null;
            }
        }
    }
}
