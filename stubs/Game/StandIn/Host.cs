// Stand-in for the game itself as seen by a runner or a test: StandIn.Host starts the plug-in, runs frames, moves
// the headset and controllers, changes scenes, quits, and plays the player's part in the UI (see HostUI.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BS_Utils.Utilities;
using HMUI;
using IPA;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace StandIn
{
    /// <summary>
    /// The runner's façade over the stand-in game. All members are static.
    ///
    /// Threads: the thread that calls <see cref="Frame"/> (or Run/RunFrames/RunUntil, or any operation below) is the
    /// main thread; Unity APIs called from another thread throw UnityException. <see cref="Post"/> queues work for the
    /// main thread (run at the start of the next frame); during frames the main thread also has a
    /// SynchronizationContext that posts there, so awaits in the plug-in come back to it (a runner can keep it on its
    /// main thread with InstallSynchronizationContext).
    ///
    /// Frames: Frame() runs one frame (posted work, Start, FixedUpdate, Update, coroutines, LateUpdate, deferred
    /// Destroy). RunFrames(n) / Run(duration) / RunUntil(condition, timeout) run frames at about 60 per second of
    /// real time, so background tasks progress between them. Game time (Time.time) follows the wall clock.
    ///
    /// Start and quit: StartPlugin(type, logger) does what BSIPA does ([Init] with the logger, then [OnStart]);
    /// Quit(timeout) calls Application.Quit (wantsToQuit may defer it) and runs frames until the quit goes through:
    /// OnApplicationQuit messages, the plug-ins' [OnExit], Application.quitting, then every object is destroyed.
    ///
    /// Application: PersistentDataPath, TemporaryCachePath, Platform (default WindowsPlayer), GameVersion,
    /// ProductName, CompanyName; SetBrowser(handler) receives each Application.OpenURL (on a pool thread);
    /// OpenedUrls lists them.
    ///
    /// Tracking: SetPose(node, position, rotation[, velocity, angularVelocity]) and SetTracked(node, bool) for
    /// XRNode.Head/LeftHand/RightHand, read back through InputTracking.GetNodeStates.
    ///
    /// Scenes: LoadMenu(fresh), PlaySong(name, difficulty, is360, noTextsAndHuds), PlayTutorial(),
    /// OpenLevelEditor(), or LoadScene("menu"|"tutorial"|"editor"|song name). Each raises SceneManager's
    /// sceneLoaded/activeSceneChanged/sceneUnloaded and BS_Utils' BSEvents as the game does and sets
    /// BS_Utils.Plugin.LevelData. Hud is the song's CoreGameHUDController transform (move it to move the HUD).
    ///
    /// UI (HostUI.cs): Click(actionOrId), SetValue(uiValue, value), GetValue(uiValue), GetText(id), IsVisible(id),
    /// TypeText(text, pressEnter), SelectCell(listIdOrAction, index), ListItems(listId), ClickOffModal(),
    /// PressBackButton(), ClickMenuButton(text), OpenModSettings(name), PresentedFlow(), VisibleTexts(),
    /// FloatingScreens(), FindFloatingScreen(text), DragFloatingScreen(screen, position, rotation), Describe().
    ///
    /// Records: History (presentations, titles, modals, events, scene changes), Errors (every Debug.LogError and
    /// logged exception, including those thrown by plug-in callbacks), Log (where all lines go; stdout by default).
    /// </summary>
    public static partial class Host
    {
        // ------------------------------------------------------------------ logging and records
        private static readonly ConcurrentQueue<string> s_history = new ConcurrentQueue<string>();
        private static readonly ConcurrentQueue<string> s_errors = new ConcurrentQueue<string>();

        /// <summary>Where Debug.Log lines, IPA loggers without their own writer, and stand-in notes go.</summary>
        public static TextWriter Log { get => Engine.LogWriter; set => Engine.LogWriter = value ?? TextWriter.Null; }

        public static IPA.Logging.Logger CreateLogger(string name, TextWriter writer = null) => new IPA.Logging.StandardLogger(name, writer);

        public static IReadOnlyList<string> History => s_history.ToArray();
        public static IReadOnlyList<string> Errors => s_errors.ToArray();
        public static void ClearErrors() { while (s_errors.TryDequeue(out _)) { } }

        internal static void Record(string entry)
        {
            s_history.Enqueue(entry);
            while (s_history.Count > 5000) s_history.TryDequeue(out _);
        }

        internal static void RecordError(string line) => s_errors.Enqueue(line);

        // ------------------------------------------------------------------ frames and threads
        public static bool IsMainThread => Engine.IsMainThread;
        public static int FrameCount => Time.frameCount;

        public static void Frame()
        {
            if (HasQuit) return;
            Engine.Frame();
        }

        public static void RunFrames(int count)
        {
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < count && !HasQuit; i++) { Frame(); Pace(sw, i + 1); }
        }

        public static void Run(TimeSpan duration)
        {
            var sw = Stopwatch.StartNew();
            for (int i = 1; sw.Elapsed < duration && !HasQuit; i++) { Frame(); Pace(sw, i); }
        }

        /// <summary>Runs frames until the condition (checked after each frame) holds; false on timeout.</summary>
        public static bool RunUntil(Func<bool> condition, TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            for (int i = 1; !HasQuit; i++)
            {
                Frame();
                if (condition()) return true;
                if (sw.Elapsed >= timeout) return false;
                Pace(sw, i);
            }
            return condition();
        }

        private static void Pace(Stopwatch sw, int frames)
        {
            var wait = frames * 1000.0 / 60.0 - sw.Elapsed.TotalMilliseconds;
            if (wait > 0) Thread.Sleep((int)Math.Ceiling(wait));
        }

        public static void Post(Action action) => Engine.Post(action);

        /// <summary>Makes the calling thread the main thread and gives it, for good, the SynchronizationContext Unity's
        /// main thread has (awaits resume in a later frame). For a runner's own main thread; not for test threads whose
        /// framework has its own context (frames and Host operations already set it while they run).</summary>
        public static void InstallSynchronizationContext()
        {
            Engine.MainThreadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(Engine.Context);
        }

        // ------------------------------------------------------------------ plug-ins (BSIPA's part)
        private static readonly List<object> s_plugins = new List<object>();

        /// <summary>As BSIPA: makes sure UserData/ exists under the current directory, creates the [Plugin] class, calls its [Init] constructor/methods (a Logger parameter gets the
        /// logger; an IPA.Config.IConfigProvider one a provider for UserData/&lt;name&gt;.json), then [OnStart]/[OnEnable].</summary>
        public static object StartPlugin(Type pluginType, IPA.Logging.Logger logger = null)
        {
            return Engine.OnMain(() =>
            {
                var name = pluginType.Assembly.GetName().Name;
                logger ??= CreateLogger(name);
                Directory.CreateDirectory(IPA.Utilities.UnityGame.UserDataPath);
                object[] Args(ParameterInfo[] ps) => ps.Select(p =>
                    typeof(IPA.Logging.Logger).IsAssignableFrom(p.ParameterType) ? logger
                    : typeof(IPA.Config.IConfigProvider).IsAssignableFrom(p.ParameterType) ? IPA.Config.Config.GetProviderFor(name)
                    : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
                const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                try
                {
                    var ctor = pluginType.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(c => c.IsDefined(typeof(InitAttribute)));
                    var plugin = ctor != null ? ctor.Invoke(Args(ctor.GetParameters())) : Activator.CreateInstance(pluginType, true);
                    var methods = pluginType.GetMethods(all);
                    foreach (var m in methods.Where(m => m.IsDefined(typeof(InitAttribute)))) m.Invoke(m.IsStatic ? null : plugin, Args(m.GetParameters()));
                    lock (s_plugins) s_plugins.Add(plugin);
                    Record($"plugin {pluginType.FullName} initialized");
                    foreach (var m in methods.Where(m => m.IsDefined(typeof(OnStartAttribute)) || m.IsDefined(typeof(OnEnableAttribute)))) m.Invoke(m.IsStatic ? null : plugin, Args(m.GetParameters()));
                    Record($"plugin {pluginType.FullName} started");
                    return plugin;
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            });
        }

        internal static void RunPluginExits()
        {
            object[] plugins;
            lock (s_plugins) plugins = s_plugins.ToArray();
            foreach (var plugin in plugins)
                foreach (var m in plugin.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                             .Where(m => m.IsDefined(typeof(OnExitAttribute)) || m.IsDefined(typeof(OnDisableAttribute))))
                {
                    try { m.Invoke(m.IsStatic ? null : plugin, new object[m.GetParameters().Length]); Record($"plugin {plugin.GetType().FullName} exited"); }
                    catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
                }
        }

        // ------------------------------------------------------------------ application
        public static string PersistentDataPath { get => Application.persistentDataPath; set => Application.persistentDataPath = value; }
        public static string TemporaryCachePath { get => Application.temporaryCachePath; set => Application.temporaryCachePath = value; }
        public static RuntimePlatform Platform { get => Application.platform; set => Application.platform = value; }
        public static string GameVersion { get => Application.version; set => Application.version = value; }
        public static string ProductName { get => Application.productName; set => Application.productName = value; }
        public static string CompanyName { get => Application.companyName; set => Application.companyName = value; }

        /// <summary>Installs the handler Application.OpenURL hands each URL to (on a pool thread); true = handled.</summary>
        public static void SetBrowser(Func<string, bool> browser) => Application.s_browser = browser;
        public static IReadOnlyList<string> OpenedUrls { get { lock (Application.s_openedUrls) return Application.s_openedUrls.ToArray(); } }

        public static bool HasQuit { get; private set; }
        public static int ExitCode { get; private set; }

        internal static void MarkQuit(int exitCode)
        {
            ExitCode = exitCode;
            HasQuit = true;
            Record("quit");
        }

        /// <summary>Asks the game to quit and runs frames until it has (a wantsToQuit handler may defer it).</summary>
        public static bool Quit(TimeSpan? timeout = null)
        {
            if (HasQuit) return true;
            Engine.OnMain(() => Application.Quit());
            if (!HasQuit) RunUntil(() => HasQuit, timeout ?? TimeSpan.FromSeconds(30));
            return HasQuit;
        }

        // ------------------------------------------------------------------ tracking
        public static void SetPose(XRNode node, Vector3 position, Quaternion rotation) => InputTracking.SetPose(node, position, rotation, null, null);
        public static void SetPose(XRNode node, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity) =>
            InputTracking.SetPose(node, position, rotation, velocity, angularVelocity);
        public static void SetTracked(XRNode node, bool tracked) => InputTracking.SetTracked(node, tracked);
        public static (Vector3 position, Quaternion rotation, bool tracked) GetPose(XRNode node) => InputTracking.GetPose(node);

        // ------------------------------------------------------------------ scenes
        private static Engine.SceneRecord s_menu, s_game, s_editor;
        private static readonly List<GameObject> s_hiddenMenuRoots = new List<GameObject>();

        public static string ActiveScene => Engine.ActiveSceneRecord?.Name;

        /// <summary>"menu"/"MainMenu", "tutorial"/"Tutorial", "editor"/"BeatmapEditor"; any other name plays that song.</summary>
        public static void LoadScene(string name)
        {
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "menu": case "mainmenu": case "menucore": case "menuviewcontrollers": LoadMenu(); break;
                case "tutorial": PlayTutorial(); break;
                case "editor": case "leveleditor": case "level editor": case "beatmapeditor": OpenLevelEditor(); break;
                default: PlaySong(name); break;
            }
        }

        /// <summary>
        /// The main menu. The first time (or with fresh) it is a full load: every object not marked
        /// DontDestroyOnLoad goes, the menu is built (MainFlowCoordinator, the game's UI templates), then sceneLoaded,
        /// menuSceneLoaded, activeSceneChanged, menuSceneActive and the menuSceneLoadedFresh events are raised.
        /// Coming back from a song, the tutorial or the editor: that scene is unloaded, the menu shown again, and
        /// activeSceneChanged and menuSceneActive are raised.
        /// </summary>
        public static void LoadMenu(bool fresh = false) => Engine.OnMain(() =>
        {
            var prev = Engine.ActiveSceneRecord;
            fresh |= s_menu == null || !s_menu.Loaded;
            if (s_game != null) { Unload(s_game); s_game = null; }
            if (s_editor != null) { Unload(s_editor); s_editor = null; }
            BS_Utils.Plugin.LevelData.Clear();
            if (fresh)
            {
                foreach (var scene in Engine.LoadedScenes.ToList()) Unload(scene);
                s_hiddenMenuRoots.Clear();
                s_menu = new Engine.SceneRecord("MainMenu") { BuildIndex = 1 };
                Engine.LoadedScenes.Add(s_menu);
                Engine.ActiveSceneRecord = s_menu;
                BuildMenu();
                Record("scene MainMenu (fresh)");
                SceneManager.RaiseLoaded(new Scene(s_menu), LoadSceneMode.Single);
                BSEvents.RaiseMenuSceneLoaded();
                SceneManager.RaiseActiveChanged(new Scene(prev), new Scene(s_menu));
                BSEvents.RaiseMenuSceneActive();
                BSEvents.RaiseMenuSceneLoadedFresh(ScriptableObject.CreateInstance<MenuScenesTransitionSetupDataSO>());
            }
            else
            {
                foreach (var g in s_hiddenMenuRoots) if (g != null) g.SetActive(true);
                s_hiddenMenuRoots.Clear();
                Engine.ActiveSceneRecord = s_menu;
                Record("scene MainMenu");
                SceneManager.RaiseActiveChanged(new Scene(prev), new Scene(s_menu));
                BSEvents.RaiseMenuSceneActive();
            }
        });

        /// <summary>Plays a song: LevelData is set (name, difficulty, rotation events when is360), the menu is hidden,
        /// "GameCore" loads with its HUD ("FlyingGameHUD" on 360 levels), then gameSceneLoaded and gameSceneActive.</summary>
        public static void PlaySong(string songName, BeatmapDifficulty difficulty = BeatmapDifficulty.Expert, bool is360 = false, bool noTextsAndHuds = false) => Engine.OnMain(() =>
        {
            var level = new SongLevel(songName ?? "Unknown Song", difficulty, is360);
            var env = ScriptableObject.CreateInstance<EnvironmentInfoSO>();
            EnterGameplay("GameCore", new GameplayCoreSceneSetupData(level, env, new PlayerSpecificSettings(noTextsAndHuds)), is360 ? "FlyingGameHUD" : "BasicGameHUD", !noTextsAndHuds);
            Record($"scene GameCore: {songName} ({difficulty.Name()}{(is360 ? ", 360" : "")}{(noTextsAndHuds ? ", no HUD" : "")})");
        });

        /// <summary>The tutorial: like a song, but BS_Utils has no level data for it.</summary>
        public static void PlayTutorial() => Engine.OnMain(() =>
        {
            EnterGameplay("Tutorial", null, "BasicGameHUD", true);
            Record("scene Tutorial");
        });

        /// <summary>The level editor: activeSceneChanged to "BeatmapEditor" only (BS_Utils raises nothing).</summary>
        public static void OpenLevelEditor() => Engine.OnMain(() =>
        {
            EnsureMenu();
            var prev = Engine.ActiveSceneRecord;
            HideMenu();
            s_editor = new Engine.SceneRecord("BeatmapEditor") { BuildIndex = 4 };
            Engine.LoadedScenes.Add(s_editor);
            Engine.ActiveSceneRecord = s_editor;
            Record("scene BeatmapEditor");
            SceneManager.RaiseLoaded(new Scene(s_editor), LoadSceneMode.Additive);
            SceneManager.RaiseActiveChanged(new Scene(prev), new Scene(s_editor));
        });

        /// <summary>The HUD of the song being played (null outside songs or when the HUD is off).</summary>
        public static Transform Hud => Resources.FindObjectsOfTypeAll<CoreGameHUDController>().FirstOrDefault(h => h.isActiveAndEnabled)?.transform;

        private static void EnterGameplay(string sceneName, GameplayCoreSceneSetupData data, string hudName, bool hudActive)
        {
            EnsureMenu();
            var prev = Engine.ActiveSceneRecord;
            var level = BS_Utils.Plugin.LevelData;
            level.Clear();
            if (data != null) { level.IsSet = true; level.Mode = BS_Utils.Gameplay.Mode.Standard; level.GameplayCoreSceneSetupData = data; }
            HideMenu();
            s_game = new Engine.SceneRecord(sceneName) { BuildIndex = 2 };
            Engine.LoadedScenes.Add(s_game);
            Engine.ActiveSceneRecord = s_game;
            var hud = new GameObject(hudName);
            hud.AddComponent<CoreGameHUDController>();
            hud.SetActive(hudActive);
            SceneManager.RaiseLoaded(new Scene(s_game), LoadSceneMode.Additive);
            BSEvents.RaiseGameSceneLoaded();
            SceneManager.RaiseActiveChanged(new Scene(prev), new Scene(s_game));
            BSEvents.RaiseGameSceneActive();
        }

        /// <summary>Songs, the tutorial and the editor start from the menu; from anywhere else the menu comes first.</summary>
        private static void EnsureMenu()
        {
            if (s_menu == null || !s_menu.Loaded || Engine.ActiveSceneRecord != s_menu) LoadMenu();
        }

        private static void HideMenu()
        {
            foreach (var g in Engine.RootObjects(s_menu).Where(g => g.activeSelf))
            {
                s_hiddenMenuRoots.Add(g);
                g.SetActive(false);
            }
        }

        private static void Unload(Engine.SceneRecord scene)
        {
            if (scene == null || !scene.Loaded) return;
            foreach (var g in Engine.RootObjects(scene)) Engine.DestroyNow(g);
            scene.Loaded = false;
            Engine.LoadedScenes.Remove(scene);
            SceneManager.RaiseUnloaded(new Scene(scene));
        }

        /// <summary>The menu's own objects the game has and plug-ins look for.</summary>
        private static void BuildMenu()
        {
            var templates = new GameObject("MenuTemplates");
            templates.SetActive(false);
            GameObject Under(string name) { var g = new GameObject(name); g.transform.SetParent(templates.transform, false); return g; }
            Under("DropdownTableView").AddComponent<Canvas>();
            foreach (var n in new[] { "PlayButton", "QuitButton", "BeatmapEditorButton" })
            {
                var b = Under(n).AddComponent<UnityEngine.UI.Button>();
                var t = new GameObject("Text");
                t.transform.SetParent(b.transform, false);
                t.AddComponent<CurvedTextMeshPro>().text = n.Replace("Button", "");
            }
            Under("TextPageScrollView").AddComponent<TextPageScrollView>();
            var main = new GameObject("MainFlowCoordinator").AddComponent<MainFlowCoordinator>();
            main.__Activate(true);
        }
    }
}
