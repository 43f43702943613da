/*
 * Keeps the plugin's settings in one JSON file under UserData in the working directory, and shares
 * the first constructed object through Instance. The constructor loads the file over the defaults,
 * moves known in-game overlay positions to the current defaults, and writes the merged result
 * back. A FileSystemWatcher reloads the file when it changes. The _saving flag and _saveLock keep
 * a save and a load from overlapping, and stop a save from reloading the file it is writing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BELRORIA.UI.BSML;

namespace BELRORIA.Configuration
{
    public class PluginConfig
    {

        /// <summary>
        /// Only the first constructor call sets this; later instances skip all file setup.
        /// </summary>
        public static PluginConfig Instance { get; set; }

        private FileSystemWatcher _watcher;

        private string _saveDirectory;
        private string _configPath;
        /// <summary>
        /// True while Save is writing, so a change event seen during the write does not reload the
        /// file.
        /// </summary>
        private bool _saving = false;

        // CUSTOM
        public int AnnouncementVersion { get; set; }
        public bool ShowOverlay { get; set; } = true;
        public CurrentActivityOverlayConfig CurrentActivityOverlay { get; } = new CurrentActivityOverlayConfig();
        public DailyActivityOverlayConfig DailyActivityOverlay { get; } = new DailyActivityOverlayConfig();
        public LevelOverlayConfig LevelOverlay { get; } = new LevelOverlayConfig();

        /// <summary>
        /// The older overlay's layout (OverlayDisplays and its settings screens), keyed "group_Type"
        /// (e.g. "session_Calories"): visibility, position x,y,z, rotation x,y,z,w, font sizes label,
        /// value, and the in-menu / in-game flags. Positions and rotations start at the overlay's own
        /// menuPosition (0, 0.45, 1.5) and slantBottom (35 degrees about X).
        /// </summary>
        public Dictionary<string, BelroriaMainMenuViewController.eVisibility> displayTypes { get; set; } = new Dictionary<string, BelroriaMainMenuViewController.eVisibility>();
        public Dictionary<string, float[]> displayPositions { get; set; } = ForEachDisplay(0f, 0.45f, 1.5f);
        public Dictionary<string, float[]> displayRotations { get; set; } = ForEachDisplay(0.30070580f, 0f, 0f, 0.95371695f);
        public Dictionary<string, float[]> displayFontSizes { get; set; } = new Dictionary<string, float[]>();
        public Dictionary<string, bool> displayAtMainMenu { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, bool> displayInGame { get; set; } = new Dictionary<string, bool>();

        /// <summary>
        /// Each of the four keys gets its own clone of the values, so moving one display does not
        /// also move the others.
        /// </summary>
        private static Dictionary<string, float[]> ForEachDisplay(params float[] value) =>
            new[] { "session_Calories", "daily_Calories", "last_Calories", "song_Calories" }.ToDictionary(k => k, k => (float[])value.Clone());

        /// <summary>Puts the older overlay's layout back to the values above.</summary>
        public void ResetDisplays()
        {
            // Field initializers run before the constructor body, so this object holds fresh
            // defaults even though its constructor returns early once Instance is set.
            var defaults = new PluginConfig();
            displayTypes = defaults.displayTypes; displayPositions = defaults.displayPositions; displayRotations = defaults.displayRotations;
            displayFontSizes = defaults.displayFontSizes; displayAtMainMenu = defaults.displayAtMainMenu; displayInGame = defaults.displayInGame;
        }

        public PluginConfig()
        {
            if (Instance != null)
                return;
            Instance = this;
            string filename = "BELRORIA Fit Calorie Tracker.json";
            _saveDirectory = Path.Combine(Environment.CurrentDirectory, "UserData");
            _configPath = Path.Combine(_saveDirectory, filename);

            // The FileSystemWatcher constructor throws if UserData does not exist yet, so the
            // folder is made first.
            Directory.CreateDirectory(_saveDirectory);
            _watcher = new FileSystemWatcher(_saveDirectory)
            {
                NotifyFilter = NotifyFilters.LastWrite,
                Filter = filename,
                EnableRaisingEvents = true
            };
            _watcher.Changed += _watcher_Changed;

            // Order matters. Load lays the file over the defaults, and a missing file is only
            // logged. The position fix then runs on what was loaded. Save writes back a file that
            // holds every current setting.
            Load();
            ResetCacheForDefaultValues();
            Save();
        }

        ~PluginConfig()
        {
            // Unhooks the change handler when this object is collected.
            if (_watcher != null)
                _watcher.Changed -= _watcher_Changed;
        }

        /// <summary>
        /// A change to the file is read back in.
        /// </summary>
        private void _watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Skipped while this object is writing its own changes.
            if(!_saving)
                Load();
        }

        public void Save()
        {
            lock (_saveLock)
            {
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
                // Cleared after both a successful write and a logged failure, so later saves and
                // reloads still run.
                _saving = false;
            }
        }

        public void Load()
        {
            lock (_saveLock)
            {
                try
                {
                    // PopulateObject sets only the members present in the JSON, so settings
                    // missing from the file keep their current values.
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
        /// For each overlay, an in-game position exactly at that overlay's default X, with Y 5.4
        /// and Z 11.6, gets Z 8.6. For example, the level overlay's (-3, 5.4, 11.6) becomes (-3,
        /// 5.4, 8.6). Every other position is left alone.
        /// </summary>
        public void ResetCacheForDefaultValues()
        {
            float x = CurrentActivityOverlay.InGamePosition.X;
            float y = CurrentActivityOverlay.InGamePosition.Y;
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
