/*
 * Acts as the entry point of an IPA plugin: it starts the core services at launch, then follows
 * Beat Saber's scene changes to tell those services what the player is doing and to show or hide
 * the activity overlay. Init runs first to set up logging and config, and OnApplicationStart then
 * starts the services and subscribes to scene events. The static flags here are written by those
 * event handlers for other code to read. If the services shut down with an unsupported client
 * version, servicesDisabled stops later metadata updates and an error view appears once the menu
 * is reached.
 */
using HMUI;
using IPA;
using IPA.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;
using BELRORIA.Configuration;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Unity;
using BELRORIA.ViewControllers;

namespace BELRORIA
{
    /// <summary>
    /// SingleStartInit makes IPA start the plugin once at game launch rather than letting it be
    /// toggled at runtime.
    /// </summary>
    [Plugin(RuntimeOptions.SingleStartInit)]
    public class Plugin
    {
        /// <summary>
        /// Set in Init so static code can reach the running plugin object.
        /// </summary>
        public static Plugin Instance { get; private set; }

        public static string alias = "BELRORIA";

        /// <summary>
        /// Starts true because the game opens in the menu; menuSceneActive sets it true,
        /// gameSceneActive sets it false, and DisplayErrorMessage waits on it.
        /// </summary>
        public static bool atMainMenu = true;

        public static bool atTutorial = false;

        /// <summary>
        /// If true, the current level rotates the camera at one or more points during gameplay.<br/>
        /// Potential indicator that the level is likely a 360/90 level.
        /// </summary>
        /// <remarks>
        /// This flag may suffer inaccuracies if levels come with unsafe rotation events or weird ring spin events despite being supported levels.
        /// </remarks>
        public static bool is360Level = false;

        /// <summary>
        /// True while the BeatmapEditor scene is active, as tracked by OnActiveSceneChanged.
        /// </summary>
        public static bool isLevelEditorActive = false;

        /// <summary>
        /// Set only by OnServiceShutdown and never cleared here, so once true every scene handler
        /// skips its service and overlay updates.
        /// </summary>
        public static bool servicesDisabled = false;

        /// <summary>
        /// Set on the first fresh menu load; until then the menu UI that the error view needs has
        /// not been loaded.
        /// </summary>
        private bool _hasHitMenu;

        internal static string Name => "BELRORIA.fit-BeatSaber-Mod";
        /// <summary>
        /// Read from the file version of the plugin's own assembly on every access.
        /// </summary>
        public string Version => FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;

        internal static PluginConfig config;

        /// <summary>
        /// The logger is assigned before anything else because the following steps log through it.
        /// </summary>
        [Init]
        public void Init(IPA.Logging.Logger logger)
        {
            Instance = this;
            Logger.log = logger;
            Logger.log.Info("Logger initialized!");
            config = new PluginConfig();
            Logger.log.Info("Config initialized");
        }

        [OnStart]
        public void OnApplicationStart()
        {
            // OnServiceShutdown is handed in so the services can report how they ended.
            CoreServiceManager.RunServices("Beat Saber", "beatsaber", ActivityViewController.OverlayUpdateAction, OnServiceShutdown, false);
            
            BS_Utils.Utilities.BSEvents.menuSceneActive += BSEvents_menuSceneActive;
            BS_Utils.Utilities.BSEvents.gameSceneActive += BSEvents_gameSceneActive;
            BS_Utils.Utilities.BSEvents.lateMenuSceneLoadedFresh += BSEvents_lateMenuSceneLoadedFresh;
            // Unity's own scene change event is what detects entering and leaving the
            // BeatmapEditor scene.
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        /// <summary>
        /// When StopServices returns null nothing is awaited, and the wait gives up after 10000 ms
        /// even if the task has not finished.
        /// </summary>
        [OnExit]
        public void OnApplicationQuit()
        {
            // Waits, as the quitting handler StopServices removes would, up to 10 s for the
            // services to save and stop.
            CoreServiceManager.StopServices()?.Wait(10000);
        }

        /// <summary>
        /// Only UnsupportedClientVersion has an effect; every other result is ignored.
        /// </summary>
        private void OnServiceShutdown(CoreServiceManager.ExecutionResult result)
        {
            if (result == CoreServiceManager.ExecutionResult.UnsupportedClientVersion)
            {
                Plugin.servicesDisabled = true;
                
                // Plugin is not a MonoBehaviour, so the coroutine runs on SharedCoroutineStarter.
                SharedCoroutineStarter.instance.StartCoroutine(DisplayErrorMessage());
            }
        }

        IEnumerator DisplayErrorMessage()
        {
            // Both conditions are needed: a shutdown during a song keeps the error pending until
            // the player is back in a loaded menu.
            yield return new WaitUntil(() => _hasHitMenu && atMainMenu);

            // The overlay is forced to Never before the error view is shown.
            ActivityViewController.SetVisibility(BELRORIASettingsViewController.OverlayVisibilityStates.Never);
            UnsupportedErrorViewController.Present();
        }

        private void BSEvents_gameSceneActive()
        {
            // The flag is updated before the servicesDisabled check so it stays accurate either
            // way.
            atMainMenu = false;
            
            if (servicesDisabled)
            {
                return;
            }

            var levelData = BS_Utils.Plugin.LevelData;
            var gameplayCoreSceneSetupData = levelData?.GameplayCoreSceneSetupData;

            // A missing LevelData or setup data is treated as the tutorial, which gets fixed
            // metadata and no overlay.
            if (gameplayCoreSceneSetupData is null)
            {
                CoreServiceManager.SetWorkoutMetadata("Tutorial");
                ActivityViewController.SetVisibility(BELRORIASettingsViewController.OverlayVisibilityStates.Never);

                Plugin.atTutorial = true;
                return;
            }

            Plugin.atTutorial = false;

            // Determine if the level is a 360/90 level
            var beatmapData = AsyncHelper.RunSync(() => gameplayCoreSceneSetupData.difficultyBeatmap.GetBeatmapDataAsync(gameplayCoreSceneSetupData.environmentInfo, gameplayCoreSceneSetupData.playerSpecificSettings));
            // Blocks on the async beatmap load; a single spawn rotation event is enough to mark
            // the level as 360/90.
            Plugin.is360Level = beatmapData.spawnRotationEventsCount > 0;

            // The defaults survive a failed lookup, so a missing name still yields e.g. "Unknown
            // Song - Expert".
            string songName = "Unknown Song";
            try
            {
                songName = gameplayCoreSceneSetupData.difficultyBeatmap.level.songName;
            }
            catch (Exception ex)
            {
                Logger.log.Error("An exception occurred while trying to get song name! " + ex.ToString());
            }

            string songDifficulty = "Unknown Difficulty";
            try
            {
                songDifficulty = gameplayCoreSceneSetupData.difficultyBeatmap.difficulty.Name();
            }
            catch (Exception ex)
            {
                Logger.log.Error("An exception occurred while trying to get song difficulty! " + ex.ToString());
            }

            // For example, song "X" on Hard becomes "X - Hard".
            CoreServiceManager.SetWorkoutMetadata($"{songName} - {songDifficulty}");
        }

        private void BSEvents_menuSceneActive()
        {
            atMainMenu = true;

            if (servicesDisabled)
            {
                return;
            }
            
            CoreServiceManager.SetWorkoutMetadata("Main Menu");
        }

        private void BSEvents_lateMenuSceneLoadedFresh(ScenesTransitionSetupDataSO obj)
        {
            // The settings menu and button are registered before the servicesDisabled check, so
            // they exist even when the services are off.
            BeatSaberMarkupLanguage.Settings.BSMLSettings.instance.AddSettingsMenu("BELRORIA.fit", "BELRORIA.Resources.BSML.Settings.bsml", BELRORIASettingsViewController.instance);
            BeatSaberMarkupLanguage.MenuButtons.MenuButtons.instance.RegisterButton(new BeatSaberMarkupLanguage.MenuButtons.MenuButton("BELRORIA.fit", "Check out BELRORIA on Steam!", new System.Action(BELRORIASettingsViewController.OnMenuButtonClicked), true));

            _hasHitMenu = true;

            if (servicesDisabled)
            {
                return;
            }

            // The overlay view controllers are only built while the services are running.
            ActivityViewController.CreateViewControllers();
        }

        public void OnActiveSceneChanged(UnityEngine.SceneManagement.Scene prevScene, UnityEngine.SceneManagement.Scene nextScene)
        {
            // The editor flag is set even when the services are disabled; otherwise the metadata
            // becomes "Level Editor" and the overlay is hidden.
            if (nextScene.name == "BeatmapEditor")
            {
                Plugin.isLevelEditorActive = true;

                if (servicesDisabled)
                {
                    return;
                }
                
                CoreServiceManager.SetWorkoutMetadata("Level Editor");
                ActivityViewController.SetVisibility(BELRORIASettingsViewController.OverlayVisibilityStates.Never);

                return;
            }

            // Leaving the editor restores the "Main Menu" metadata and the Default overlay
            // visibility.
            if (prevScene.name == "BeatmapEditor")
            {
                Plugin.isLevelEditorActive = false;
                
                if (servicesDisabled)
                {
                    return;
                }
                
                CoreServiceManager.SetWorkoutMetadata("Main Menu");
                ActivityViewController.SetVisibility(BELRORIASettingsViewController.OverlayVisibilityStates.Default);
            }
        }

        /// <summary>
        /// None of these handlers is subscribed to anything in this class.
        /// </summary>
        public void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, LoadSceneMode sceneMode) { }
        public void OnLevelWasLoaded(int level) { }
        public void OnLevelWasInitialized(int level) { }

        public void OnUpdate() { }
        public void OnFixedUpdate() { }
        public void OnSceneUnloaded(UnityEngine.SceneManagement.Scene scene) { }

        /// <summary>
        /// Writes through PluginConfig.Instance, not through the config field created in Init.
        /// </summary>
        internal static void Save()
        {
            PluginConfig.Instance.Save();
        }

        /// <summary>
        /// Depends on Init having run, since Logger.log is null before that.
        /// </summary>
        public static void Log(string msg)
        {
            Logger.log.Info(msg);
        }

        /// <summary>
        /// Plain data holder for an announcement's title, body text and icon URI.
        /// </summary>
        internal class Announcement
        {
            internal string Title;
            internal string Content;
            internal string IconUri;
        }
    }
}
