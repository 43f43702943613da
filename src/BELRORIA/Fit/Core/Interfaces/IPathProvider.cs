/*
 * Folder locations for cache, offline workouts, browser cache, database, root data, settings,
 * logs, plugins, output and temp files.
 */
namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IPathProvider
    {
        string GetCachePath();
        string GetOfflineWorkoutPath();
        string GetBrowserCachePath();
        string GetDatabasePath();
        string GetRootDataPath();
        string GetSettingsPath();
        string GetLogsPath();
        string GetPluginsPath();
        string GetOutputDataPath();
        string GetTempPath();
    }
}
