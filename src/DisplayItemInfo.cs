/*
 * Produces the entries for a settings list, one per display group and type, each titled like
 * "Session Calories" and holding the enum pair. ToCustomCellInfo hands the list over as its base
 * cell type.
 */
using BeatSaberMarkupLanguage.Components.CustomListTableData;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BELRORIA.UI;

public static class CellExtension
{
    public static List<CustomCellInfo> ToCustomCellInfo(this List<DisplayItemInfo> _displayItems)
    {
        // Each entry is already a CustomCellInfo, so Cast only changes the list's element type.
        return _displayItems.Cast<CustomCellInfo>().ToList();
    }
}
    public class DisplayItemInfo : CustomCellInfo
    {
        public DisplayItem.DisplayTypes displayType;
        public DisplayItem.DisplayGroups displayGroup;

        /// <summary>
        /// Private, so entries come only from CreateList; the title is the group followed by the
        /// type.
        /// </summary>
        private DisplayItemInfo(BELRORIA.UI.DisplayItem.DisplayGroups group, DisplayItem.DisplayTypes display) : base($"{group} {display}", null, null)
        {
            this.displayType = display;
            this.displayGroup = group;
        }
        public static List<DisplayItemInfo> CreateList()
        {
            var returnList = new List<DisplayItemInfo>();
            var enumVals = (DisplayItem.DisplayTypes[])Enum.GetValues(typeof(DisplayItem.DisplayTypes));
            // Groups form the outer loop, so entries are ordered by group first and then by type.
            foreach (DisplayItem.DisplayGroups group in (DisplayItem.DisplayGroups[])Enum.GetValues(typeof(DisplayItem.DisplayGroups)))
            {
                foreach (DisplayItem.DisplayTypes displayType in enumVals)
                {
                    returnList.Add(new DisplayItemInfo(group, displayType));
                }
            }
            return returnList;
        }
    }
