// Stand-in for BSIPA (IPA.Loader): the plug-in attributes ([Plugin], [Init], [OnStart], [OnExit], ...), the
// IPA.Logging.Logger a runner creates (lines to a TextWriter), IPA.Utilities.ReflectionUtil field access,
// IPA.Utilities.UnityGame paths, and BSIPA 3's JSON config provider (IPA.Config) persisted under UserData/.
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace IPA
{
    public enum RuntimeOptions { SingleStartInit, DynamicInit }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PluginAttribute : Attribute
    {
        public RuntimeOptions RuntimeOptions { get; }
        public PluginAttribute(RuntimeOptions runtimeOptions) { RuntimeOptions = runtimeOptions; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)] public sealed class InitAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class OnStartAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class OnExitAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class OnEnableAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class OnDisableAttribute : Attribute { }
}

namespace IPA.Logging
{
    public abstract class Logger
    {
        public enum Level { None, Trace, Debug, Info, Notice, Warning, Error, Critical }

        public abstract void Log(Level level, string message);
        public virtual void Log(Level level, Exception e) => Log(level, e?.ToString());

        public void Trace(string message) => Log(Level.Trace, message);
        public void Trace(Exception e) => Log(Level.Trace, e);
        public void Debug(string message) => Log(Level.Debug, message);
        public void Debug(Exception e) => Log(Level.Debug, e);
        public void Info(string message) => Log(Level.Info, message);
        public void Info(Exception e) => Log(Level.Info, e);
        public void Notice(string message) => Log(Level.Notice, message);
        public void Notice(Exception e) => Log(Level.Notice, e);
        public void Warn(string message) => Log(Level.Warning, message);
        public void Warn(Exception e) => Log(Level.Warning, e);
        public void Error(string message) => Log(Level.Error, message);
        public void Error(Exception e) => Log(Level.Error, e);
        public void Critical(string message) => Log(Level.Critical, message);
        public void Critical(Exception e) => Log(Level.Critical, e);
    }

    /// <summary>Writes "[LEVEL @ HH:mm:ss | name] message" lines to a TextWriter (stdout when none is given).</summary>
    public class StandardLogger : Logger
    {
        private static readonly object s_lock = new object();
        private readonly string _name;
        private readonly TextWriter _writer;

        public StandardLogger(string name, TextWriter writer = null) { _name = name; _writer = writer; }
        public Level MinimumLevel { get; set; } = Level.Trace;
        public string Name => _name;

        public override void Log(Level level, string message)
        {
            if (level < MinimumLevel || level == Level.None) return;
            // Error and Critical messages are also handed to StandIn.Host.RecordError. BSIPA's
            // logger only writes them out.
            if (level >= Level.Error) StandIn.Host.RecordError($"{_name}: {message}");
            var w = _writer ?? StandIn.Engine.LogWriter ?? Console.Out;
            var tag = level == Level.Warning ? "WARN" : level.ToString().ToUpperInvariant();
            lock (s_lock)
            {
                foreach (var line in (message ?? "").Split('\n'))
                    w.WriteLine($"[{tag} @ {DateTime.Now:HH:mm:ss} | {_name}] {line.TrimEnd('\r')}");
                w.Flush();
            }
        }

        public StandardLogger GetChild(string name) => new StandardLogger(_name + "/" + name, _writer) { MinimumLevel = MinimumLevel };
    }

    public static class LoggerExtensions
    {
        public static Logger GetChildLogger(this Logger logger, string name) =>
            logger is StandardLogger s ? s.GetChild(name) : logger;
    }
}

namespace IPA.Utilities
{
    /// <summary>Reads and writes (private) fields by name; an unknown field throws MissingFieldException.</summary>
    public static class ReflectionUtil
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static FieldInfo Field(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, Flags | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            throw new MissingFieldException(type.FullName, name);
        }

        public static void SetField<T, U>(this T obj, string fieldName, U value) where T : class =>
            Field(obj?.GetType() ?? typeof(T), fieldName).SetValue(obj, value);

        public static U GetField<U, T>(this T obj, string fieldName) where T : class =>
            (U)Field(obj?.GetType() ?? typeof(T), fieldName).GetValue(obj);

        public static void SetProperty<T, U>(this T obj, string propertyName, U value) where T : class =>
            (obj.GetType().GetProperty(propertyName, Flags) ?? throw new MissingMemberException(typeof(T).FullName, propertyName)).SetValue(obj, value);

        public static U GetProperty<U, T>(this T obj, string propertyName) where T : class =>
            (U)(obj.GetType().GetProperty(propertyName, Flags) ?? throw new MissingMemberException(typeof(T).FullName, propertyName)).GetValue(obj);
    }

    /// <summary>The game's folders, relative to the current directory (where the runner stands for the game).</summary>
    public static class UnityGame
    {
        public static string InstallPath => Environment.CurrentDirectory;
        public static string UserDataPath => Path.Combine(InstallPath, "UserData");
        public static string PluginsPath => Path.Combine(InstallPath, "Plugins");
        public static string LibraryPath => Path.Combine(InstallPath, "Libs");
        public static Version GameVersion => Version.TryParse(UnityEngine.Application.version, out var v) ? v : new Version(0, 0);
    }

    /// <summary>A box for a value shared by reference (BSIPA 3's Ref&lt;T&gt;).</summary>
    public class Ref<T>
    {
        public T Value { get; set; }
        public Ref(T value) { Value = value; }
        public static implicit operator T(Ref<T> r) => r.Value;
        public static implicit operator Ref<T>(T v) => new Ref<T>(v);
    }
}

namespace IPA.Config
{
    public interface IConfigProvider
    {
        string Filename { get; set; }
        bool HasChanged { get; }
        bool InMemoryChanged { get; set; }
        DateTime LastModified { get; }
        T Parse<T>();
        void Store<T>(T obj);
        void Load();
        void Save();
    }

    /// <summary>BSIPA 3 config access: a JSON file UserData/&lt;name&gt;.json under the current directory.</summary>
    public static class Config
    {
        /// <summary>
        /// The extensions argument is ignored here, and a JSON provider is always returned. BSIPA
        /// instead chooses among its registered providers by the preferred extensions.
        /// </summary>
        public static IConfigProvider GetProviderFor(string name, params string[] extensions) =>
            new JsonConfigProvider { Filename = Path.Combine(IPA.Utilities.UnityGame.UserDataPath, name) };
    }

    internal sealed class JsonConfigProvider : IConfigProvider
    {
        private string _json;
        private DateTime _loadedStamp;

        public string Filename { get; set; }
        private string Path => Filename + ".json";
        public DateTime LastModified => File.Exists(Path) ? File.GetLastWriteTimeUtc(Path) : DateTime.MinValue;
        public bool HasChanged => LastModified > _loadedStamp;
        public bool InMemoryChanged { get; set; }

        /// <summary>The stored value, or a new T (its defaults) when nothing is stored or it does not read.</summary>
        public T Parse<T>()
        {
            if (string.IsNullOrWhiteSpace(_json)) Load();
            try { return string.IsNullOrWhiteSpace(_json) ? Activator.CreateInstance<T>() : JsonConvert.DeserializeObject<T>(_json); }
            catch (JsonException) { return Activator.CreateInstance<T>(); }
        }

        public void Store<T>(T obj) { _json = JsonConvert.SerializeObject(obj, Formatting.Indented); InMemoryChanged = true; }

        public void Load()
        {
            _json = File.Exists(Path) ? File.ReadAllText(Path) : null;
            _loadedStamp = LastModified;
            InMemoryChanged = false;
        }

        public void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            File.WriteAllText(Path, _json ?? "{}");
            _loadedStamp = LastModified;
            InMemoryChanged = false;
        }
    }
}
