/*
 * Stores settings as one JSON object in settings.json inside ".yurfit/settings". The constructor
 * computes that root the same way UnityPathProvider does and creates the directories, but does not
 * read the file. The first access through _settings loads and caches the file. Every later read,
 * save and delete works on that cached JObject under _mutex. Each successful change rewrites the
 * whole file and then raises SettingChanged outside the lock. ReadOnly turns saves and deletes
 * into no-ops.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using BELRORIA.Fit.Core.Interfaces;
using UnityEngine;

namespace BELRORIA.Fit.Unity;


public class UnitySettingsProvider : ISettingsProvider
{
    private readonly ILogger _logger;
    private readonly string _settingsFile;

    private readonly object _mutex = new();
    /// <summary>
    /// Null means not loaded yet; after the first load it holds the file's contents or an empty
    /// object and is never re-read from disk.
    /// </summary>
    private JObject _settingsCache = null;
    private bool _readOnly = false;

    public event EventHandler<string> SettingChanged;

    private JObject _settings
    {
        get
        {
            if (_settingsCache == null)
            {
                // With no file, settings start empty; the first save creates the file.
                if (!File.Exists(_settingsFile))
                {
                    _settingsCache = new JObject();
                    return _settingsCache;
                }

                try
                {
                    var fileContents = File.ReadAllText(_settingsFile);
                    _settingsCache = JObject.Parse(fileContents);
                }
                catch (Exception e)
                {
                    // After a failed parse, the cache is empty, so the next save overwrites the
                    // file with only the settings written since.
                    _logger.LogError(e,
                        "Exception trying to read or parse settings file.  Settings are most likely lost.");
                    _settingsCache = new JObject();
                }

            }
            
            return _settingsCache;
        }
    }

    public bool ReadOnly
    {
        get
        {
            return _readOnly;
        }
        set
        {
            lock (_mutex)
            {
                _readOnly = value;
            }
        }
    }

    /// <summary>
    /// Callers hold _mutex, and the whole cache is serialized on each write; if writing fails, the
    /// value stays in memory and reads still return it.
    /// </summary>
    private void SaveCachedSettings()
    {
        if (ReadOnly)
        {
            return;
        }
        if (_settingsCache == null) return;
        try
        {
            File.WriteAllText(_settingsFile, _settingsCache.ToString());
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Exception trying to write settings data to disk, settings will most likely be lost!");
        }
    }
    
    public UnitySettingsProvider(ILogger<UnitySettingsProvider> logger)
    {
        _logger = logger;
        
        var rootPath = Path.Combine(CoreServiceManager.persistentDataPath, ".yurfit");
        if (CoreServiceManager.runtimePlatform == RuntimePlatform.WindowsEditor || CoreServiceManager.runtimePlatform == RuntimePlatform.WindowsPlayer)
        {
            rootPath = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), ".yurfit");
        }
        if (!Directory.Exists(rootPath))
        {
            Directory.CreateDirectory(rootPath);
        }
        var settingsDir = Path.Combine(rootPath, "settings");
        if (!Directory.Exists(settingsDir))
        {
            Directory.CreateDirectory(settingsDir);
        }

        _settingsFile = Path.Combine(settingsDir, "settings.json");
    }

    public T GetSetting<T>(string key, T defaultValue)
    {
        lock (_mutex)
        {
            try
            {
                // A missing key returns defaultValue, and so does a stored value that cannot
                // convert: a stored "abc" requested as int throws in ToObject and falls to the
                // catch.
                if (!_settings.TryGetValue(key, out var JtokenValue))
                {
                    return defaultValue;
                }

                return JtokenValue.ToObject<T>();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Exception trying to parse setting {key}!  Default value will be returned.");
                return defaultValue;
            }
        }
    }

    public void SaveSetting<T>(string key, T value)
    {
        // ReadOnly is checked before taking the lock, so a save racing with a ReadOnly change may
        // still be written.
        if (ReadOnly)
        {
            return;
        }
        lock (_mutex)
        {
            _settings[key] = JToken.FromObject(value);
            SaveCachedSettings();
        }
        // The event fires after the lock is released and the file is written.
        SettingChanged?.Invoke(this, key);
    }

    public void DeleteSetting(string key)
    {
        if (ReadOnly)
        {
            return;
        }
        lock (_mutex)
        {
            // The file is rewritten only when the key was present.
            if (_settings.Remove(key))
            {
                SaveCachedSettings();
            }

        }
        // The event fires even when the key was absent and nothing was removed.
        SettingChanged?.Invoke(this, key);
    }

    public bool SettingExists(string key)
    {
        lock (_mutex)
        {
            try
            {
                // Scans the properties for an exact, case-sensitive name match.
                return _settings.Properties().Any(x => x.Name == key);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Exception trying to locate setting {key}!");
                return false;
            }
        }
    }
}
