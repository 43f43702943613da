// Stand-in for UnityEngine (CoreModule, AssetBundleModule, UIModule, ImageConversionModule) runtime services:
// Time, Debug, yield instructions, AsyncOperation, Application (paths, platform, quit, OpenURL), AssetBundle,
// Texture2D/Sprite/Canvas, plus UnityEngine.Scripting.Preserve and UnityEngine.SceneManagement.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's time, logging, yield, async-load, application, asset bundle, texture,
    /// sprite, canvas and scene types on top of StandIn's Engine and Host. Time.Advance steps game
    /// time off a stopwatch. Debug writes through Engine and records errors with Host.
    /// AsyncOperation and asset bundle requests are finished on pool threads.
    /// </summary>
    public class UnityException : Exception { public UnityException(string message) : base(message) { } }
    public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static float s_last;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// unscaledTime and unscaledDeltaTime return the scaled values here, and timeSinceLevelLoad
        /// returns total game time that never restarts on a scene load. Unity ignores timeScale for
        /// the unscaled values and measures timeSinceLevelLoad from the last load.
        /// </summary>
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float timeSinceLevelLoad => time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static float timeScale { get; set; } = 1f;

        /// <summary>Game time follows the wall clock (so coroutine waits match the background tasks), capped per frame.</summary>
        internal static void Advance()
        {
            var now = realtimeSinceStartup;
            var dt = Math.Min(now - s_last, maximumDeltaTime);
            s_last = now;
            deltaTime = dt * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Write("[Unity] " + message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Engine.Write("[Unity WARNING] " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) { Engine.Write("[Unity ERROR] " + message); Host.RecordError(message?.ToString()); }
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) { Engine.Write("[Unity EXCEPTION] " + exception); Host.RecordError(exception?.ToString()); }
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition, string message = null) { if (!condition) LogError("Assertion failed: " + message); }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Engine.Routine m_Routine;
        internal Coroutine(Engine.Routine routine) { m_Routine = routine; }
    }

    /// <summary>Finishes on another thread; isDone flips then, and `completed` is raised on the main thread.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool _isDone;
        private Action<AsyncOperation> _completed;
        private bool _raised;
        private readonly object _lock = new object();

        public bool isDone => _isDone;
        /// <summary>
        /// progress is only ever 0 or 1, unlike Unity, which reports fractional progress while
        /// loading. allowSceneActivation is stored but never holds an operation back, while in
        /// Unity false keeps it short of completion.
        /// </summary>
        public float progress => _isDone ? 1f : 0f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                bool now;
                lock (_lock) { now = _raised; if (!now) _completed += value; }
                if (now) value?.Invoke(this);
            }
            remove { lock (_lock) _completed -= value; }
        }

        internal AsyncOperation() { Engine.Track(this); }
        internal void MarkDone() => _isDone = true;

        internal void RaiseCompleted()
        {
            Action<AsyncOperation> handlers;
            lock (_lock) { if (_raised) return; _raised = true; handlers = _completed; _completed = null; }
            try { handlers?.Invoke(this); } catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public static class Application
    {
        /// <summary>
        /// Both paths sit under the working directory and are created on every read, unlike Unity,
        /// which uses a per-user location chosen by platform.
        /// </summary>
        private static string s_persistent = Path.Combine(Environment.CurrentDirectory, "StandInData", "persistent");
        private static string s_temp = Path.Combine(Environment.CurrentDirectory, "StandInData", "temp");
        internal static volatile bool s_quitting;
        internal static Func<string, bool> s_browser;
        internal static readonly List<string> s_openedUrls = new List<string>();

        public static string persistentDataPath { get { Directory.CreateDirectory(s_persistent); return s_persistent; } internal set => s_persistent = value; }
        public static string temporaryCachePath { get { Directory.CreateDirectory(s_temp); return s_temp; } internal set => s_temp = value; }
        public static string dataPath { get; internal set; } = Path.Combine(Environment.CurrentDirectory, "Beat Saber_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static RuntimePlatform platform { get; internal set; } = RuntimePlatform.WindowsPlayer;
        public static string version { get; internal set; } = "1.29.1";
        public static string unityVersion => "2021.3.16f1";
        public static string productName { get; internal set; } = "Beat Saber";
        public static string companyName { get; internal set; } = "Beat Games";
        public static string identifier => $"com.{companyName.Replace(" ", "").ToLowerInvariant()}.{productName.Replace(" ", "").ToLowerInvariant()}";
        public static bool isPlaying => true;
        public static bool isEditor => platform == RuntimePlatform.WindowsEditor || platform == RuntimePlatform.OSXEditor || platform == RuntimePlatform.LinuxEditor;
        /// <summary>
        /// Always true, and focusChanged is never raised in this stub, unlike Unity, which tracks
        /// the window's focus and raises the event when it changes.
        /// </summary>
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Raised by Quit(); any handler returning false cancels the quit.</summary>
        public static event Func<bool> wantsToQuit;
        /// <summary>Raised once the quit goes ahead, after OnApplicationQuit.</summary>
        public static event Action quitting;
        public static event Action<bool> focusChanged;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            Engine.CheckMainThread("Application.Quit");
            if (s_quitting) return;
            var handlers = wantsToQuit;
            if (handlers != null)
                foreach (Func<bool> h in handlers.GetInvocationList())
                {
                    bool ok;
                    try { ok = h(); } catch (Exception ex) { Debug.LogException(ex); ok = true; }
                    if (!ok) { Debug.Log("Application.Quit was cancelled by a wantsToQuit handler."); return; }
                }
            s_quitting = true;
            Engine.SendApplicationQuit();
            Host.RunPluginExits();
            try { quitting?.Invoke(); } catch (Exception ex) { Debug.LogException(ex); }
            Engine.DestroyAll();
            Host.MarkQuit(exitCode);
        }

        /// <summary>Records the URL and hands it to the runner's browser (on a pool thread, as a separate program would).</summary>
        public static void OpenURL(string url)
        {
            lock (s_openedUrls) s_openedUrls.Add(url);
            Engine.Write("[Unity] OpenURL " + url);
            var browser = s_browser;
            if (browser == null) return;
            Task.Run(() =>
            {
                try { if (!browser(url)) Engine.Write("[StandIn] The browser did not handle " + url); }
                catch (Exception ex) { Engine.Write("[StandIn] The browser failed on " + url + ": " + ex.Message); }
            });
        }
    }

    public sealed class AssetBundle : Object
    {
        internal string m_Path;
        internal byte[] m_Bytes;

        public static AssetBundle LoadFromFile(string path) => Load(path);

        /// <summary>Reads the file on a pool thread; a file without the "UnityFS" header gives a null bundle.</summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var req = new AssetBundleCreateRequest();
            Task.Run(() =>
            {
                try { req.m_Bytes = File.ReadAllBytes(path); }
                catch (Exception ex) { Debug.LogError($"Unable to open archive file: {path} ({ex.Message})"); }
                req.m_Path = path;
                req.MarkDone();
            });
            return req;
        }

        internal static AssetBundle Load(string path, byte[] bytes = null)
        {
            try { bytes ??= File.ReadAllBytes(path); } catch (Exception) { bytes = null; }
            if (bytes == null || bytes.Length < 7 || System.Text.Encoding.ASCII.GetString(bytes, 0, 7) != "UnityFS")
            {
                Debug.LogError($"Unable to read header from archive file: {path}");
                return null;
            }
            return new AssetBundle { m_Path = path, m_Bytes = bytes, name = Path.GetFileName(path) };
        }

        /// <summary>
        /// The flag is ignored and no loaded assets are unloaded, unlike Unity, which destroys them
        /// when it is true. GetAllAssetNames always gives an empty array, where Unity lists the
        /// bundle's assets.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { m_Bytes = null; Destroy(this); }
        public string[] GetAllAssetNames() => Array.Empty<string>();
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        internal string m_Path;
        internal byte[] m_Bytes;
        private AssetBundle _bundle;
        private bool _loaded;
        public AssetBundle assetBundle
        {
            get
            {
                if (!isDone) return null;
                if (!_loaded) { _loaded = true; _bundle = m_Bytes == null ? null : AssetBundle.Load(m_Path, m_Bytes); }
                return _bundle;
            }
        }
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public virtual int width { get; internal set; }
        public virtual int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_black, s_white;
        internal byte[] m_Encoded;

        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// format and mipChain are ignored, unlike Unity, which keeps the format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        public static Texture2D blackTexture => s_black ??= new Texture2D(4, 4) { name = "Black" };
        public static Texture2D whiteTexture => s_white ??= new Texture2D(4, 4) { name = "White" };

        /// <summary>Takes PNG or JPEG data; the size is read from the image header. Other data gives false.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            // Only the header is read and the bytes are kept as given; no pixels are decoded,
            // unlike Unity, which decodes the image into the texture.
            if (!ImageConversion.TryReadSize(data, out var w, out var h)) return false;
            width = w; height = h; m_Encoded = data;
            return true;
        }

        /// <summary>
        /// Returns the bytes last given to LoadImage unchanged, so JPEG data comes back as JPEG and
        /// a texture never loaded gives null. Unity encodes the current pixels as PNG. Apply does
        /// nothing, where Unity uploads pixel changes.
        /// </summary>
        public byte[] EncodeToPNG() => m_Encoded;
        public void Apply() { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false) => tex.LoadImage(data, markNonReadable);

        internal static bool TryReadSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d == null || d.Length < 24) return false;
            if (d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47)
            {
                w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return w > 0 && h > 0;
            }
            if (d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    int marker = d[i + 1];
                    if (marker == 0xD8 || (marker >= 0xD0 && marker <= 0xD7) || marker == 0x01 || marker == 0xFF) { i += 2; continue; }
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = (d[i + 5] << 8) | d[i + 6];
                        w = (d[i + 7] << 8) | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
        /// <summary>
        /// extrude, meshType and border are dropped, so a nine-slice border is lost, unlike Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            Create(texture, rect, pivot, pixelsPerUnit);
    }

    public enum SpriteMeshType { FullRect, Tight }
    public struct Vector4 { public float x, y, z, w; public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; } public static Vector4 zero => default; }

    public class Material : Object { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.WorldSpace;
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool overrideSorting { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class PreserveAttribute : Attribute { }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly Engine.SceneRecord m_Record;
        internal Scene(Engine.SceneRecord record) { m_Record = record; }
        public string name => m_Record?.Name;
        public int handle => m_Record?.Handle ?? 0;
        public int buildIndex => m_Record?.BuildIndex ?? -1;
        public bool isLoaded => m_Record != null && m_Record.Loaded;
        public bool IsValid() => m_Record != null;
        public GameObject[] GetRootGameObjects() => m_Record == null ? Array.Empty<GameObject>() : Engine.RootObjects(m_Record).ToArray();
        public static bool operator ==(Scene a, Scene b) => a.m_Record == b.m_Record;
        public static bool operator !=(Scene a, Scene b) => a.m_Record != b.m_Record;
        public bool Equals(Scene o) => m_Record == o.m_Record;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public override string ToString() => name;
    }

    /// <summary>The events are raised by StandIn.Host's scene changes (menu, song, tutorial, level editor).</summary>
    public static class SceneManager
    {
        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event Events.UnityAction<Scene> sceneUnloaded;

        public static int sceneCount => Engine.LoadedScenes.Count;
        public static Scene GetActiveScene() => new Scene(Engine.ActiveSceneRecord);
        public static Scene GetSceneAt(int index) => new Scene(Engine.LoadedScenes[index]);
        public static Scene GetSceneByName(string name) => new Scene(Engine.LoadedScenes.Find(s => s.Name == name));

        internal static void RaiseLoaded(Scene s, LoadSceneMode mode) { try { sceneLoaded?.Invoke(s, mode); } catch (Exception ex) { Debug.LogException(ex); } }
        internal static void RaiseUnloaded(Scene s) { try { sceneUnloaded?.Invoke(s); } catch (Exception ex) { Debug.LogException(ex); } }
        internal static void RaiseActiveChanged(Scene from, Scene to) { try { activeSceneChanged?.Invoke(from, to); } catch (Exception ex) { Debug.LogException(ex); } }
    }
}
