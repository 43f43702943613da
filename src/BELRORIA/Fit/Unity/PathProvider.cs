/*
 * Resolves the folders where the program keeps its data. Every folder except plugins sits under a
 * .yurfit folder in the user's local application data. Each getter creates its folder, and the
 * root, when missing before returning the path. Because each subfolder getter calls
 * GetRootDataPath, every call checks and may create two directories.
 */
using System;
using BELRORIA.Fit.Core.Interfaces;

namespace BELRORIA.Fit.Unity
{
    public class PathProvider : IPathProvider
    {
        /// <summary>
        /// Folder name under local application data; changing it moves cache, offline workouts,
        /// settings, logs and the database to a new, empty place.
        /// </summary>
        private const string ROOT_DIR = ".yurfit";
        public string GetCachePath()
        {
            // CreateDirectory also makes any missing parent folders and does not fail if the
            // folder already exists.
            string path = System.IO.Path.Combine(GetRootDataPath(), "cache");
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }

        public string GetOfflineWorkoutPath()
        {
            string path = System.IO.Path.Combine(GetRootDataPath(), "offline");
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }
        public string GetBrowserCachePath()
        {
            string path = System.IO.Path.Combine(GetRootDataPath(), "browsercache");
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }

        public string GetDatabasePath()
        {
            string path = System.IO.Path.Combine(GetRootDataPath(), "db");
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }

        public string GetRootDataPath()
        {
            // On Windows, LocalApplicationData is the user's AppData\Local folder, so the root is
            // AppData\Local\.yurfit.
            string path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), ROOT_DIR);
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }

        public string GetSettingsPath()
        {
            string path = System.IO.Path.Combine(GetRootDataPath(), "settings");
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }

        public string GetLogsPath()
        {
            string path = System.IO.Path.Combine(GetRootDataPath(), "logs");
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }

        public string GetPluginsPath()
        {
            // Resolved next to the entry assembly, or this assembly without one, not under the
            // data root, and never created here.
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName((System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).Location), "plugins");
        }
    }
}
