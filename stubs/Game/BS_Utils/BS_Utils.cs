// Stand-in for BS_Utils: BSEvents scene events (raised by StandIn.Host's menu/song/tutorial changes),
// BS_Utils.Plugin.LevelData (the song being played) and the older ReflectionUtil invoke helpers.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BS_Utils.Utilities
{
    public static class BSEvents
    {
        public static event Action menuSceneActive;
        public static event Action menuSceneLoaded;
        public static event Action<ScenesTransitionSetupDataSO> menuSceneLoadedFresh;
        public static event Action<ScenesTransitionSetupDataSO> earlyMenuSceneLoadedFresh;
        public static event Action<ScenesTransitionSetupDataSO> lateMenuSceneLoadedFresh;
        public static event Action gameSceneActive;
        public static event Action gameSceneLoaded;

        /// <summary>Calls each handler in turn; one that throws is logged and the others still run.</summary>
        private static void Raise(Delegate d, params object[] args)
        {
            if (d == null) return;
            foreach (var h in d.GetInvocationList())
            {
                try { h.DynamicInvoke(args); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            }
        }

        internal static void RaiseMenuSceneActive() => Raise(menuSceneActive);
        internal static void RaiseMenuSceneLoaded() => Raise(menuSceneLoaded);
        internal static void RaiseMenuSceneLoadedFresh(ScenesTransitionSetupDataSO data)
        {
            Raise(earlyMenuSceneLoadedFresh, data);
            Raise(menuSceneLoadedFresh, data);
            Raise(lateMenuSceneLoadedFresh, data);
        }
        internal static void RaiseGameSceneLoaded() => Raise(gameSceneLoaded);
        internal static void RaiseGameSceneActive() => Raise(gameSceneActive);
    }

    /// <summary>The older BS_Utils invoke helpers (by name, private methods included).</summary>
    public static class ReflectionUtil
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static object InvokeMethod(this object obj, string methodName, params object[] methodParams)
        {
            EnsureArgs(ref methodParams);
            var type = obj is Type t ? t : obj.GetType();
            for (var c = type; c != null; c = c.BaseType)
            {
                var m = c.GetMethods(Flags | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == methodName && Fits(x, methodParams));
                if (m != null) return m.Invoke(obj is Type ? null : obj, methodParams);
            }
            throw new MissingMethodException(type.FullName, methodName);
        }

        public static T InvokeMethod<T>(this object obj, string methodName, params object[] methodParams) => (T)InvokeMethod(obj, methodName, methodParams);

        public static T GetPrivateField<T>(this object obj, string fieldName) =>
            (T)(FindField(obj.GetType(), fieldName)?.GetValue(obj) ?? default(T));

        public static void SetPrivateField(this object obj, string fieldName, object value) =>
            (FindField(obj.GetType(), fieldName) ?? throw new MissingFieldException(obj.GetType().FullName, fieldName)).SetValue(obj, value);

        private static FieldInfo FindField(Type type, string name)
        {
            for (var c = type; c != null; c = c.BaseType)
            {
                var f = c.GetField(name, Flags | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        private static void EnsureArgs(ref object[] p) { if (p == null) p = Array.Empty<object>(); }

        private static bool Fits(MethodInfo m, object[] args)
        {
            var ps = m.GetParameters();
            if (ps.Length != args.Length) return false;
            for (int i = 0; i < ps.Length; i++)
                if (args[i] != null ? !ps[i].ParameterType.IsInstanceOfType(args[i]) : ps[i].ParameterType.IsValueType && Nullable.GetUnderlyingType(ps[i].ParameterType) == null)
                    return false;
            return true;
        }
    }
}

namespace BS_Utils.Gameplay
{
    public enum Mode { None, Standard, Multiplayer, Mission }

    public class LevelData
    {
        public bool IsSet { get; internal set; }
        public Mode Mode { get; internal set; }
        public GameplayCoreSceneSetupData GameplayCoreSceneSetupData { get; internal set; }

        internal void Clear() { IsSet = false; Mode = Mode.None; GameplayCoreSceneSetupData = null; }
    }
}

namespace BS_Utils
{
    public class Plugin
    {
        /// <summary>Set by StandIn.Host when a song starts; its setup data is null in the tutorial.</summary>
        public static Gameplay.LevelData LevelData { get; } = new Gameplay.LevelData();
    }
}
