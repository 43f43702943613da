/*
 * Resolves the app's data directories and creates each one on demand. Every folder except plugins
 * and temp sits under a root named ".yurfit". On Windows editor and player builds, the root lives
 * in LocalApplicationData. On other platforms, it lives in CoreServiceManager.persistentDataPath.
 * Each subfolder getter calls GetRootDataPath first, which creates the root if needed, and then
 * checks and creates its own folder, so repeated calls return the same path without side effects.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BELRORIA.Fit.Core.Interfaces;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace BELRORIA.Fit.Unity;

public class UnityPathProvider : IPathProvider
{
    
    private const string ROOT_DIR = ".yurfit";
    /// <summary>
    /// Example on Windows: "&lt;LocalApplicationData&gt;/.yurfit/cache", created along with the
    /// root on first call.
    /// </summary>
    public string GetCachePath()
    {
        var path = Path.Combine(GetRootDataPath(), "cache");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public string GetOfflineWorkoutPath()
    {
        var path = Path.Combine(GetRootDataPath(), "offline");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }
    
    public string GetBrowserCachePath() 
    {
        var path = Path.Combine(GetRootDataPath(), "browsercache");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
        return path;
    }

    public string GetDatabasePath()
    {
        var path = Path.Combine(GetRootDataPath(), "db");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public string GetRootDataPath()
    {
        // The persistentDataPath default is overridden only for the two Windows runtime platforms
        // checked below.
        var path = Path.Combine(CoreServiceManager.persistentDataPath, ROOT_DIR);
        if (CoreServiceManager.runtimePlatform == RuntimePlatform.WindowsEditor || CoreServiceManager.runtimePlatform == RuntimePlatform.WindowsPlayer)
        {
            path = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), ROOT_DIR);
        }
        if (!Directory.Exists(path))
        {
            // The log line appears only when the root is actually created, not on each call.
            UnityEngine.Debug.Log("Creating root path! " + path);
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public string GetSettingsPath()
    {
        var path = Path.Combine(GetRootDataPath(),"settings");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public string GetLogsPath()
    {
        var path = Path.Combine(GetRootDataPath(), "logs");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
        return path;
    }

    /// <summary>
    /// Resolved next to the entry assembly, or this assembly when there is no entry assembly,
    /// and never created here, so it may not exist.
    /// </summary>
    public string GetPluginsPath()
    {
        return Path.Combine(Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location), "plugins");
    }

    /// <summary>
    /// Output data shares the root folder with no subfolder of its own.
    /// </summary>
    public string GetOutputDataPath()
    {
        return GetRootDataPath();
    }

    public string GetTempPath()
    {
        // The temp path comes directly from CoreServiceManager.temporaryCachePath and is not under
        // the ".yurfit" root.
        if (!Directory.Exists(CoreServiceManager.temporaryCachePath))
        {
            Directory.CreateDirectory(CoreServiceManager.temporaryCachePath);
        }

        return CoreServiceManager.temporaryCachePath;
    }
}
