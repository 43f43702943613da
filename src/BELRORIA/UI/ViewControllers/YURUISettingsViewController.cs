/*
 * Lets the user pick one overlay display from a list and then move it, rotate it or toggle its
 * visibility. The list holds every combination of display group and display type. Clicking a row
 * stores that pair in SelectedDisplayGroup and SelectedDisplayType. Each action then fetches the
 * matching DisplayItem from OverlayDisplays.Displays, changes it and calls SaveConfiguration.
 * Visibility lives in two config dictionaries, keyed by the display's camel-case key. Until a row
 * is chosen, both selections hold -1, and the move, rotate and visibility actions return without
 * doing anything.
 */
using BS_Utils.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using BeatSaberMarkupLanguage;
using BeatSaberMarkupLanguage.Components;
using BeatSaberMarkupLanguage.Components.Settings;
using BeatSaberMarkupLanguage.Attributes;
using BeatSaberMarkupLanguage.ViewControllers;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using IPA.Config;
using UnityEngine.Events;

namespace BELRORIA.UI.ViewControllers
{
    public class BelroriaUISettingsViewController : BSMLResourceViewController
    {
        public override string ResourceName => "BELRORIA.UI.XML.settingsList.bsml";

        private UnityEngine.UI.Button BackButton;
        [UIComponent("list2")] public CustomListTableData list;

        /// <summary>
        /// -1 is the "nothing selected" marker. The actions cast the selection to int and check for
        /// a negative value.
        /// </summary>
        public DisplayItem.DisplayTypes SelectedDisplayType = (DisplayItem.DisplayTypes)(-1);
        public DisplayItem.DisplayGroups SelectedDisplayGroup = (DisplayItem.DisplayGroups)(-1);

        /// <summary>
        /// Built once per instance. Its order must match the table rows, because SettingsClick
        /// indexes this list directly with the clicked row.
        /// </summary>
        public List<DisplayItemInfo> DisplayItems = DisplayItemInfo.CreateList();

        /// <summary>
        /// Makes Reset All a two-click action: the first click only asks for confirmation, and the
        /// second performs the reset.
        /// </summary>
        private bool _resetConfirmPending = false;

        public event Action DidFinishEvent;

        [UIComponent("reset")] private UnityEngine.UI.Button BTN_Reset;
        [UIComponent("slidermv")] private SliderSetting mvslider;

        [UIAction("disptype-click")]
        private void SettingsClick(HMUI.TableView tableView, int index)
        {
            Db.Info("Settings Click");
            // The index is the table row. list.data was built from DisplayItems in the same order,
            // so the row maps to the same entry.
            SelectedDisplayType = DisplayItems[index].displayType;
            SelectedDisplayGroup = DisplayItems[index].displayGroup;
            UpdateVisibleButton();
        }

        [UIComponent("enabledInMenu")] private UnityEngine.UI.Button BTN_enabledInMenu;
        [UIComponent("enabledInGame")] private UnityEngine.UI.Button BTN_enabledInGame;

        [UIAction("resetall")]
        private void ResetAll()
        {
            if (!_resetConfirmPending)
            {
                BTN_Reset.SetButtonText("Are you sure?");
                _resetConfirmPending = true;
            }
            else
            {
                // The config is reset and saved first, and only then do the overlays reload their
                // positions and rotations.
                Plugin.config.ResetDisplays();
                Plugin.Save();
                OverlayDisplays.Instance.LoadPositionsAndRotations();
                _resetConfirmPending = false;
                BTN_Reset.SetButtonText("RESET ALL");
            }
        }

        /// <summary>
        /// One slider sets both step sizes. Moves use a tenth of its value and rotations use the
        /// value itself, so a slider at 5 moves by 0.5 and rotates by 5.
        /// </summary>
        private float MoveBy => mvslider.slider.value / 10f;

        private float RotateBy => mvslider.slider.value;

        [UIAction("mvup")]
        private void MoveUp()
        {
            Position(new Vector3(0, MoveBy, 0));
        }

        [UIAction("mvdown")]
        private void MoveDown()
        {
            Position(new Vector3(0, -MoveBy, 0));
        }

        [UIAction("mvleft")]
        private void MoveLeft()
        {
            Position(new Vector3(-MoveBy, 0, 0));
        }

        [UIAction("mvright")]
        private void MoveRight()
        {
            Position(new Vector3(MoveBy, 0, 0));
        }

        [UIAction("mvforward")]
        private void MoveForward()
        {
            Position(new Vector3(0, 0, MoveBy));
        }

        [UIAction("mvbackward")]
        private void MoveBackward()
        {
            Position(new Vector3(0, 0, -MoveBy));
        }

        /// <summary>
        /// Up and down rotate about the X axis, and left and right rotate about Y. The sign of each
        /// component sets the direction.
        /// </summary>
        [UIAction("rtup")]
        private void RotateUp()
        {
            Rotate(new Vector3(RotateBy, 0, 0));
        }

        [UIAction("rtleft")]
        private void RotateLeft()
        {
            Rotate(new Vector3(0, -RotateBy, 0));
        }

        [UIAction("rtright")]
        private void RotateRight()
        {
            Rotate(new Vector3(0, RotateBy, 0));
        }

        [UIAction("rtdown")]
        private void RotateDown()
        {
            Rotate(new Vector3(-RotateBy, 0, 0));
        }

        [UIAction("visibleInMenu")]
        private void ToggleVisibleInMenu()
        {
            if ((int)SelectedDisplayType < 0 || (int)SelectedDisplayGroup < 0)
            {
                return;
            }
            Db.Info($"Toggle Visiblity for {SelectedDisplayGroup} {SelectedDisplayType}");
            var disp = OverlayDisplays.Displays.GetDisplayItem(SelectedDisplayGroup, SelectedDisplayType);
            var key = disp.GetKeyFromEnumCamel();
            // A key missing from the dictionary counts as hidden, so the first toggle stores true.
            if (!Plugin.config.displayAtMainMenu.TryGetValue(key, out var visible))
            {
                visible = false;
            }
            Plugin.config.displayAtMainMenu[key] = visible = !visible;
            // Only the menu toggle shows or hides the display at once. The in-game toggle just
            // records the setting.
            disp.Parent.SetActive(visible);
            disp.SaveConfiguration();
            UpdateVisibleButton(disp);
        }

        [UIAction("visibleInGame")]
        private void ToggleVisibleInGame()
        {
            if ((int)SelectedDisplayType < 0 || (int)SelectedDisplayGroup < 0)
            {
                return;
            }
            Db.Info($"Toggle Visiblity for {SelectedDisplayGroup} {SelectedDisplayType}");
            var disp = OverlayDisplays.Displays.GetDisplayItem(SelectedDisplayGroup, SelectedDisplayType);
            var key = disp.GetKeyFromEnumCamel();
            if (!Plugin.config.displayInGame.TryGetValue(key, out var visible))
            {
                visible = false;
            }
            Plugin.config.displayInGame[key] = visible = !visible;
            disp.SaveConfiguration();
            UpdateVisibleButton(disp);
        }

        private void UpdateVisibleButton()
        {
            UpdateVisibleButton(OverlayDisplays.Displays.GetDisplayItem(SelectedDisplayGroup, SelectedDisplayType));
        }

        /// <summary>
        /// Reads both visibility flags for the display, treating missing keys as false. It shows
        /// them as TRUE/FALSE text with a green or red glow.
        /// </summary>
        private void UpdateVisibleButton(DisplayItem disp)
        {
            var key = disp.GetKeyFromEnumCamel();
            if (!Plugin.config.displayInGame.TryGetValue(key, out var visibleInGame))
            {
                visibleInGame = false;
            }
            if (!Plugin.config.displayAtMainMenu.TryGetValue(key, out var visibleInMenu))
            {
                visibleInMenu = false;
            }

            BTN_enabledInMenu.SetButtonText(visibleInMenu ? "TRUE" : "FALSE");
            BTN_enabledInGame.SetButtonText(visibleInGame ? "TRUE" : "FALSE");

            BTN_enabledInMenu.gameObject.GetComponentsInChildren<Image>().FirstOrDefault(x => x.gameObject.name == "Glow").color = visibleInMenu ? Color.green : Color.red;
            BTN_enabledInGame.gameObject.GetComponentsInChildren<Image>().FirstOrDefault(x => x.gameObject.name == "Glow").color = visibleInGame ? Color.green : Color.red;
        }

        private void Rotate(Vector3 eulerDelta)
        {
            if ((int)SelectedDisplayType < 0 || (int)SelectedDisplayGroup < 0)
            {
                return;
            }
            Db.Info($"Rotating {SelectedDisplayGroup} {SelectedDisplayType}");
            var disp = OverlayDisplays.Displays.GetDisplayItem(SelectedDisplayGroup, SelectedDisplayType);
            // Each click passes only a delta. The display item applies it, and SaveConfiguration
            // persists the result.
            disp.Rotate(eulerDelta);
            disp.SaveConfiguration();
        }

        private void Position(Vector3 Translate)
        {
            if ((int)SelectedDisplayType < 0 || (int)SelectedDisplayGroup < 0)
            {
                return;
            }
            Db.Info($"Positioning {SelectedDisplayGroup} {SelectedDisplayType}");
            var disp = OverlayDisplays.Displays.GetDisplayItem(SelectedDisplayGroup, SelectedDisplayType);
            disp.Translate(Translate);
            disp.SaveConfiguration();
        }

        protected override void DidActivate(bool firstActivation, VRUI.VRUIViewController.ActivationType type)
        {
            base.DidActivate(firstActivation, type);
            if (firstActivation)
            {
                // The table takes its rows from DisplayItems, which keeps row indices aligned with
                // SettingsClick.
                list.data = DisplayItems.ToCustomCellInfo();
                list.tableView.ReloadData();

                // Besides dismissing, leaving the view cancels a pending reset confirmation and
                // restores the reset label.
                DidFinishEvent += () =>
                {
                    ReflectionUtil.InvokeMethod(Resources.FindObjectsOfTypeAll<VRUI.FlowCoordinator>().First(x => x.GetType().Name == "ModSettingsFlowCoordinator"),
                        "DismissViewController",
                        new object[] { this, null, false });
                    _resetConfirmPending = false;
                    BTN_Reset.SetButtonText("Reset All");
                };

                // Shrinks the reset label and turns off word wrapping, so both of its texts stay
                // on one line.
                BTN_Reset.GetComponentInChildren<TextMeshProUGUI>().fontSize = 3f;
                BTN_Reset.GetComponentInChildren<TextMeshProUGUI>().enableWordWrapping = false;

                // As in the login view, this must come after the subscription above, because the
                // method group is bound to the event's current delegate at this point.
                BackButton = CustomUI.BeatSaber.BeatSaberUI.CreateBackButton(rectTransform, DidFinishEvent.Invoke);
            }
        }
    }

    public static class CellExtension
    {
        /// <summary>
        /// Builds a new list typed as the base cell class. The entries are the same DisplayItemInfo
        /// objects.
        /// </summary>
        public static List<CustomListTableData.CustomCellInfo> ToCustomCellInfo(this List<DisplayItemInfo> displayItems)
        {
            return displayItems.ToList<CustomListTableData.CustomCellInfo>();
        }
    }
    public class DisplayItemInfo : CustomListTableData.CustomCellInfo
    {
        public DisplayItem.DisplayTypes displayType;
        public DisplayItem.DisplayGroups displayGroup;

        /// <summary>
        /// The cell text is the group name, then a space, then the type name.
        /// </summary>
        private DisplayItemInfo(DisplayItem.DisplayGroups group, DisplayItem.DisplayTypes display) : base($"{group.ToString()} {display.ToString()}", null, null)
        {
            displayType = display;
            displayGroup = group;
        }

        /// <summary>
        /// Groups form the outer loop and types the inner loop, each in the order Enum.GetValues
        /// returns. With 2 groups and 3 types, there are 6 rows, and zero-based row 4 is the second
        /// group with its second type.
        /// </summary>
        public static List<DisplayItemInfo> CreateList()
        {
            var list = new List<DisplayItemInfo>();
            var types = (DisplayItem.DisplayTypes[])Enum.GetValues(typeof(DisplayItem.DisplayTypes));
            foreach (DisplayItem.DisplayGroups group in (DisplayItem.DisplayGroups[])Enum.GetValues(typeof(DisplayItem.DisplayGroups)))
            {
                foreach (var display in types)
                {
                    list.Add(new DisplayItemInfo(group, display));
                }
            }
            return list;
        }
    }
}
