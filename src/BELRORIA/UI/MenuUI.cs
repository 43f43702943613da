using BeatSaberMarkupLanguage.Settings;
using BELRORIA.UI.BSML;

namespace BELRORIA.UI
{
    public class MenuUI
    {
        /// <summary>
        /// Adds the settings panel to the in-game settings menu
        /// </summary>
        public static void CreateUI()
        {
            // Nothing is added when the plugin is disabled. The resource path must match the
            // embedded BSML file name.
            if (Plugin.servicesDisabled)
            {
                return;
            }

            BSMLSettings.instance.AddSettingsMenu("BELRORIA", "BELRORIA.UI.XML.MainMenu.bsml", PersistentSingleton<BelroriaMainMenuViewController>.instance);
        }
    }
}
