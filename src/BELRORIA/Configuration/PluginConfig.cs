using Newtonsoft.Json;
using System;
using System.IO;

namespace BELRORIA.Configuration
{
    /// <summary>
    /// Plugin settings kept as JSON in UserData under the current directory. Only the first
    /// instance becomes Instance and touches the file; later instances return early with default
    /// values.
    /// </summary>
    public class PluginConfig
    {

        public static PluginConfig Instance { get; set; }

        private FileSystemWatcher _watcher;

        private string _saveDirectory;
        private string _configPath;
        private bool _saving = false;

        // CUSTOM
        public int AnnouncementVersion { get; set; }
        public bool ShowOverlay { get; set; } = true;
        /// <summary>
        /// Get-only, so PopulateObject fills the existing overlay objects instead of replacing
        /// them.
        /// </summary>
        public CurrentActivityOverlayConfig CurrentActivityOverlay { get; } = new CurrentActivityOverlayConfig();
        public DailyActivityOverlayConfig DailyActivityOverlay { get; } = new DailyActivityOverlayConfig();
        public LevelOverlayConfig LevelOverlay { get; } = new LevelOverlayConfig();

        public PluginConfig()
        {
            if (Instance != null)
                return;
            Instance = this;
            string filename = "BELRORIA Fit Calorie Tracker.json";
            _saveDirectory = Path.Combine(Environment.CurrentDirectory, "UserData");
            _configPath = Path.Combine(_saveDirectory, filename);

            // The FileSystemWatcher constructor throws if UserData does not exist yet.
            _watcher = new FileSystemWatcher(_saveDirectory)
            {
                NotifyFilter = NotifyFilters.LastWrite,
                Filter = filename,
                EnableRaisingEvents = true
            };
            _watcher.Changed += _watcher_Changed;

            // The order matters: load the user's values, migrate old default positions, then write
            // back. A missing file is created this way with the defaults.
            Load();
            ResetCacheForDefaultValues();
            Save();
        }

        ~PluginConfig()
        {
            if (_watcher != null)
                _watcher.Changed -= _watcher_Changed;
        }

        private void _watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if(!_saving)
                Save();
        }

        public void Save()
        {
            lock (_saveLock)
            {
                // Stays true during the write so the watcher handler skips calling Save.
                if (_saving)
                    return;
                _saving = true;
                try
                {
                    File.WriteAllText(_configPath, JsonConvert.SerializeObject(this));
                }
                catch (Exception e)
                {
                    Plugin.Log($"An error occurred while trying to save BELRORIA config: {e}");
                }
                _saving = false;
            }
        }

        public void Load()
        {
            lock (_saveLock)
            {
                try
                {
                    // A missing or malformed file is only logged and the current values are kept.
                    JsonConvert.PopulateObject(File.ReadAllText(_configPath), this);
                }
                catch (Exception e)
                {
                    Plugin.Log($"An error occurred while trying to read BELRORIA config: {e}");
                }
            }
        }

        private object _saveLock = new object();

        /// <summary>
        /// Changes the old in-game Z of 11.6 to 8.6, but only where X and Y still equal that
        /// overlay's old default (X 0, 3 or -3, with Y 5.4). Positions the user moved are left
        /// alone.
        /// </summary>
        public void ResetCacheForDefaultValues()
        {
            float x = 0;
            float y = 0;
            x = CurrentActivityOverlay.InGamePosition.X;
            y = CurrentActivityOverlay.InGamePosition.Y;
            if (CurrentActivityOverlay.InGamePosition.Z == 11.6f && y == 5.4f && x == 0)
                CurrentActivityOverlay.InGamePosition = new Fit.Core.Models.Vector3() { X = x, Y = y, Z = 8.6f };

            x = DailyActivityOverlay.InGamePosition.X;
            y = DailyActivityOverlay.InGamePosition.Y;
            if (DailyActivityOverlay.InGamePosition.Z == 11.6f && y == 5.4f && x == 3)
                DailyActivityOverlay.InGamePosition = new Fit.Core.Models.Vector3() { X = x, Y = y, Z = 8.6f };

            x = LevelOverlay.InGamePosition.X;
            y = LevelOverlay.InGamePosition.Y;
            if (LevelOverlay.InGamePosition.Z == 11.6f && y == 5.4f && x == -3)
                LevelOverlay.InGamePosition = new Fit.Core.Models.Vector3() { X = x, Y = y, Z = 8.6f };
        }
    }
}
