/*
 * Keeps one persistent GameObject that owns a world-space canvas and every calorie display, and
 * drives those displays through Unity callbacks. OnLoad, and through it Instance, creates the
 * object on first use; Awake then runs Init, which builds the static Displays dictionary and
 * applies saved placement and visibility. FixedUpdate refreshes each display's text once setup is
 * complete. ForceUpdateDisplays re-applies per-display visibility and moves the overlay between
 * the scene root and the flying HUD. Displays is static, so every caller shares the same set of
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BELRORIA.UI;
using BELRORIA.UI.BSML;

namespace BELRORIA
{
    public class OverlayDisplays : MonoBehaviour
    {
        public Vector3 menuPosition = new Vector3(0.0f, 0.45f, 1.5f);
        public Quaternion slantBottom = Quaternion.Euler(35, 0, 0);

        public Canvas canvas;
        private bool _setupComplete = false;

        /// <summary>
        /// Keys join the group and type with an underscore, e.g. "Daily_Calories". Init fills it,
        /// OnDisable rebuilds it, and every method that walks the displays reads it.
        /// </summary>
        public static Dictionary<string, DisplayItem> Displays;

        private static OverlayDisplays _instance;

        void FixedUpdate()
        {
            this.UpdateDisplays();
        }

        /// <summary>
        /// Every read goes through OnLoad, so reading Instance creates the overlay GameObject if
        /// none exists.
        /// </summary>
        internal static OverlayDisplays Instance => OnLoad();
        public static OverlayDisplays OnLoad()
        {
            // Unity's object truth test is false for both null and destroyed objects, so a
            // destroyed instance is replaced by a new one.
            if (_instance)
            {
                return _instance;
            }
            GameObject gameObject = new GameObject("[BELRORIA] Calories");
            // AddComponent on an active GameObject runs Awake immediately, so Init has built the
            // displays before OnLoad returns.
            _instance = gameObject.AddComponent<OverlayDisplays>();
            return _instance;
        }


        void Awake()
        {
            // The overlay and its displays survive scene loads instead of being torn down with the
            // scene.
            DontDestroyOnLoad(this.gameObject);
            this.Init();
        }

        void OnDestroy()
        {
            // Removes each item's text components before the canvas, then clears the shared
            // dictionary; the null instance lets OnLoad build a fresh overlay later.
            foreach (var keyVal in Displays)
            {
                keyVal.Value.Destroy();
            }
            Destroy(canvas);
            Destroy(_instance);
            _instance = null;
            Displays.Clear();

        }

        private void OnDisable()
        {
            // Only when the overlay sits under another transform (see ForceUpdateDisplays) are the
            // items destroyed, rebuilt on the same canvas and given their saved placement again. A
            // root-level overlay keeps its items.
            if (this.gameObject.transform.parent != null)
            {
                foreach (var keyVal in Displays)
                {
                    keyVal.Value.Destroy();
                }
                Displays = DisplayGroup.CreateDisplays(canvas, this.transform).ToOneDimensionDictionary();
                LoadPositionsAndRotations();
            }
        }

        public static void DisableDisplays()
        {
            // Deactivating runs OnDisable and stops FixedUpdate, so displays stop refreshing until
            // EnableDisplays is called.
            OverlayDisplays.Instance.gameObject.SetActive(false);
        }
        public static void EnableDisplays()
        {
            OverlayDisplays.Instance.gameObject.SetActive(true);
        }

        public void UpdateDisplays()
        {
            // Guards against calls made before Init has built Displays.
            if (!this._setupComplete)
            {
                return;
            }
            foreach (var keyVal in Displays)
            {
                // Each item pulls its text from the callback it was given in
                // DisplayGroup.CreateDisplays.
                keyVal.Value.UpdateDisplay();
            }
        }

        void Init()
        {
            // Init does its work once per component; the same flag gates UpdateDisplays and
            // ForceUpdateDisplays.
            if (this._setupComplete)
            {
                return;
            }
            Plugin.Log("MenuDisplay started");
            Plugin.Log("Creating Canvas started");
            // World-space render mode lets the texts be placed in 3D at the coordinates stored in
            // the config.
            this.canvas = this.gameObject.AddComponent<Canvas>(); this.canvas.renderMode = RenderMode.WorldSpace;
            Logger.log.Debug("Creating BELRORIA displays");
            var displayGroups = DisplayGroup.CreateDisplays(canvas, this.transform);
            Logger.log.Debug("Converting to one dimesnion dictionary");
            Displays = displayGroups.ToOneDimensionDictionary();
            // Applies saved position, rotation, font sizes and visibility to the freshly built
            // items.
            LoadPositionsAndRotations();
            this._setupComplete = true;
        }

        public void ForceUpdateDisplays()
        {
            if (!this._setupComplete)
            {
                return;
            }
            try
            {
                // Takes the last HUD controller object named FlyingGameHUD, if any.
                // FindObjectsOfTypeAll also returns inactive objects.
                var flyingHud = Resources.FindObjectsOfTypeAll<CoreGameHUDController>().LastOrDefault(f => f.gameObject.name == "FlyingGameHUD");

                foreach (var keyVal in Displays)
                {
                    // Config keys use a lower-case first letter, e.g. "Song_Calories" is looked up
                    // as "song_Calories".
                    var key = DisplayItem.ToCamelString(keyVal.Key);
                    if (!Plugin.config.displayTypes.TryGetValue(key, out var visibilityOpt))
                    {
                        // A display with no configured visibility is treated as Hidden and
                        // deactivated.
                        visibilityOpt = BelroriaMainMenuViewController.eVisibility.Hidden;
                    }
                    if (Plugin.atMainMenu == true)
                    {
                        keyVal.Value.Parent.SetActive(visibilityOpt == BelroriaMainMenuViewController.eVisibility.Always || visibilityOpt == BelroriaMainMenuViewController.eVisibility.InMenu);
                        // Parent's parent is the overlay's own transform, so this detaches the
                        // whole overlay to the scene root and keeps its local values. It runs once
                        // per item on that same transform.
                        keyVal.Value.Parent.transform.parent.SetParent(null, false);
                    }
                    else if(Plugin.atMainMenu == false)
                    {
                        keyVal.Value.Parent.SetActive(visibilityOpt == BelroriaMainMenuViewController.eVisibility.Always || visibilityOpt == BelroriaMainMenuViewController.eVisibility.InGame);

                        // On 360 levels the overlay is moved under the flying HUD and keeps its
                        // world position, so it follows the HUD.
                        if (Plugin.is360Level && flyingHud)
                            keyVal.Value.Parent.transform.parent.transform.SetParent(flyingHud.transform, true);
                    }
                    else
                    {
                        Db.Warning("Could not retrieve bool for Determining visibility " + key);
                    }

                }
                Db.Log("Finished updating displays");
            }
            catch (Exception e)
            {
                // An exception stops the loop partway, and items after the failing one keep their
                // previous state.
                Logger.log.Warn("Something went wrong while updating display states. Most likely caused by in Active element. " + e.ToString());
            }
        }

        public void LoadPositionsAndRotations()
        {
            Plugin.config.Load();
            if (Plugin.config == null)
            {
                Plugin.Save();
            }
            // If the configuration is still null after saving, placement cannot be read, so this
            // throws.
            if (Plugin.config == null)
            {
                throw new System.NullReferenceException("Configuration was null!");
            }

            foreach (var displaySet in OverlayDisplays.Displays)
            {
                var key = DisplayItem.ToCamelString(displaySet.Key);
                // Position arrays hold world x, y and z, as written by
                // DisplayItem.SaveConfiguration.
                if (Plugin.config.displayPositions.TryGetValue(key, out var positionValues))
                {
                    displaySet.Value.SetPosition(new Vector3(positionValues[0], positionValues[1], positionValues[2]));
                }
                else
                {
                    Db.Warning("Could not retrieve Position Data for " + key);
                }

                if (Plugin.config.displayRotations.TryGetValue(key, out var rotationValues))
                {
                    // Rotation arrays hold quaternion x, y, z and w in that order, matching
                    // SaveConfiguration.
                    displaySet.Value.SetRotation(new Quaternion(rotationValues[0], rotationValues[1], rotationValues[2], rotationValues[3]));
                }
                else
                {
                    Db.Warning("Could not retrieve Rotation Data for " + key);
                }
                if (Plugin.config.displayFontSizes.TryGetValue(key, out var fontValues))
                {
                    // Font arrays hold the label size at index 0 and the value size at index 1.
                    displaySet.Value.TMP_Label.fontSize = fontValues[0];
                    displaySet.Value.TMP_Value.fontSize = fontValues[1];
                }
                else
                {
                    Db.Warning("Could not retrieve Font Data for " + key);
                }

                // Visibility follows the same rules as ForceUpdateDisplays, without any
                // reparenting.
                if (!Plugin.config.displayTypes.TryGetValue(key, out var visibilityOpt))
                {
                    visibilityOpt = BelroriaMainMenuViewController.eVisibility.Hidden;
                }
                if (Plugin.atMainMenu == true)
                {
                    displaySet.Value.Parent.SetActive(visibilityOpt == BelroriaMainMenuViewController.eVisibility.Always || visibilityOpt == BelroriaMainMenuViewController.eVisibility.InMenu);
                }
                else if (Plugin.atMainMenu == false)
                {
                    displaySet.Value.Parent.SetActive(visibilityOpt == BelroriaMainMenuViewController.eVisibility.Always || visibilityOpt == BelroriaMainMenuViewController.eVisibility.InGame);
                }
                else
                {
                    Db.Warning("Could not retrieve bool for Determining visibility " + displaySet.Key);
                }
            }
        }
    }
}
