/*
 * Builds and indexes the calorie display items. DisplayGroup.CreateDisplays makes one DisplayItem
 * for each group and type, each with a label and a value text on the given canvas. Each item also
 * gets a callback that fetches its value by reflection from the matching entry in
 * Core.displayInfos. ToOneDimensionDictionary flattens the groups into keys such as
 * "Session_Calories", the same form GetKeyFromEnum produces, so items can be found again by their
 * enum pair. DisplayItem owns a Parent GameObject that holds both texts, moves them together, and
 * saves font sizes, position and rotation into the plugin configuration under a camel-cased key.
 */
using System;
using System.Collections.Generic;
using BELRORIA.Fit.Unity;
using BS_Utils.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BELRORIA.UI
{
    public static class Extensions
    {
        /// <summary>
        /// Returns null when the group and type pair has no entry, since TryGetValue leaves item at
        /// its default.
        /// </summary>
        public static DisplayItem GetDisplayItem(this Dictionary<string, DisplayItem> displays, DisplayItem.DisplayGroups dgroup, DisplayItem.DisplayTypes dtype)
        {
            displays.TryGetValue(DisplayItem.GetKeyFromEnum(dgroup, dtype), out var item);
            return item;
        }

        /// <summary>
        /// Keys use the group's enum name, e.g. Daily and "Calories" give "Daily_Calories". Add
        /// throws if two groups produce the same key.
        /// </summary>
        public static Dictionary<string, DisplayItem> ToOneDimensionDictionary(this List<DisplayGroup> displayGroups)
        {
            Dictionary<string, DisplayItem> newDictionary = new Dictionary<string, DisplayItem>();
            foreach (var group in displayGroups)
            {
                foreach (var keyVal in group)
                {
                    newDictionary.Add(group.Grouping + "_" + keyVal.Key, keyVal.Value);
                }
            }
            return newDictionary;

        }

        public static DisplayItem GetDisplayItem(this List<DisplayGroup> displayGroups, DisplayItem.DisplayGroups displayGroup, DisplayItem.DisplayTypes displayTypes)
        {
            foreach (var group in displayGroups)
            {
                // Returns the first group whose enum matches and that holds the type's name as a
                // key, or null if there is none.
                if (group.Grouping.Equals(displayGroup) && group.TryGetValue(displayTypes.ToString(), out var value))
                {
                    return value;
                }
            }
            return null;
        }

    }

    /// <summary>
    /// Maps a display type name, such as "Calories", to its item within one group.
    /// </summary>
    public class DisplayGroup : Dictionary<string, DisplayItem>
    {
        public DisplayItem.DisplayGroups Grouping { get; private set; }

        public DisplayGroup(DisplayItem.DisplayGroups displayGroup)
        {
            Grouping = displayGroup;
        }


        public static List<DisplayGroup> CreateDisplays(Canvas canvas, Transform transform)
        {

            // For each group, finds the first display info whose GetDisplayGroup matches. The
            // returned closure calls that info's method named "Get" plus the type, e.g.
            // GetCalories, on every refresh. If nothing matches, the display shows the literal
            // text "null".
            Func<DisplayItem.DisplayGroups, DisplayItem.DisplayTypes, Func<string>> getCallback = (DisplayItem.DisplayGroups group, DisplayItem.DisplayTypes dtype) =>
            {
                foreach (var displayInfo in Core.displayInfos)
                {
                    if (displayInfo.GetDisplayGroup() == group)
                    {
                        return () =>
                        {
                            return ReflectionUtil.InvokeMethod<string>(displayInfo, "Get" + dtype.ToString());
                        };
                    }
                }
                return () => "null";
            };
            // Each text is first placed under the canvas with its local values kept, then moved to
            // the given transform's world position. The DisplayItem constructor later reparents it
            // under the item's Parent.
            Func<string, TMP_Text> createTMP_Text = (string txt) => { var t = new GameObject("Text").AddComponent<TextMeshProUGUI>(); t.text = txt; t.transform.SetParent(canvas.transform, false); t.transform.position = transform.position; return t; };

            Func<string, TMP_Text> createText = (string txt) =>
            {
                TMP_Text textTMP = createTMP_Text(txt);
                // Value text is size 3, cyan and centered; labels below are smaller (1.45) and
                // white.
                textTMP.fontSize = 3.0f;
                textTMP.color = Color.cyan;
                textTMP.alignment = TextAlignmentOptions.Center;
                return textTMP;
            };

            Func<string, TMP_Text> createLabel = (string txt) =>
            {
                TMP_Text textTMP = createTMP_Text(txt);
                textTMP.fontSize = 1.45f;
                textTMP.color = Color.white;
                textTMP.alignment = TextAlignmentOptions.Center;
                return textTMP;
            };

            Func<string, string, DisplayItem.DisplayGroups, DisplayItem.DisplayTypes, Func<string>, DisplayItem> displayCreator = (string label, string value, DisplayItem.DisplayGroups dgroup, DisplayItem.DisplayTypes dtype, Func<string> updateCall) =>
            {
                // Label and value start at the same point, then the value text is shifted 0.25
                // units down in world space.
                var di = new DisplayItem(createLabel(label), createText(value), transform, dtype, dgroup, updateCall);
                di.ValueOffset_Y(-0.25f);

                return di;
            };

            List<DisplayGroup> returnDisplayGroups = new List<DisplayGroup>();
            // Makes one group per DisplayGroups value: four groups, each holding one item for the
            // single DisplayTypes value.
            foreach (var group in (DisplayItem.DisplayGroups[])Enum.GetValues(typeof(DisplayItem.DisplayGroups)))
            {
                returnDisplayGroups.Add(new DisplayGroup(group));
            }

            foreach (var displayGroup in returnDisplayGroups)
            {

                var enumValues = (DisplayItem.DisplayTypes[])typeof(DisplayItem.DisplayTypes).GetEnumValues();
                foreach (DisplayItem.DisplayTypes enumVal in enumValues)
                {
                    // The label reads group then type, e.g. "Last Calories"; the value shows "0"
                    // until the first refresh.
                    var displayMade = displayCreator(displayGroup.Grouping + " " + enumVal.ToString(), "0", displayGroup.Grouping, enumVal, getCallback(displayGroup.Grouping, enumVal));
                    displayGroup.Add(enumVal.ToString(), displayMade);
                }

            }

            return returnDisplayGroups;
        }
    }

    /// <summary>
    /// Pairs a label text and a value text under a shared Parent GameObject and is identified by
    /// its group and type.
    /// </summary>
    public class DisplayItem
    {
        public enum DisplayGroups
        {
            Session,
            Daily,
            Last,
            Song
        }

        public enum DisplayTypes
        {
            Calories
        }
        public static string ToCamelString(DisplayGroups group)
        {
            return ToCamelString(group.ToString());
        }

        /// <summary>
        /// Lower-cases only the first character, e.g. "Session_Calories" becomes
        /// "session_Calories". The input must be non-empty, or Substring(1) throws.
        /// </summary>
        public static string ToCamelString(string toCamel)
        {
            string returnCamel = toCamel;
            returnCamel = returnCamel.Substring(1);
            returnCamel = char.ToLower(toCamel[0]).ToString() + returnCamel;
            return returnCamel;
        }
        /// <summary>
        /// Upper-cases only the first character, e.g. "daily_Calories" becomes "Daily_Calories"; it
        /// has the same non-empty requirement.
        /// </summary>
        public static string FromCamelString(string FromCamel)
        {
            string returnCamel = FromCamel;
            returnCamel = returnCamel.Substring(1);
            returnCamel = char.ToUpper(FromCamel[0]).ToString() + returnCamel;
            return returnCamel;
        }


        TMP_Text _value;
        TMP_Text _label;
        /// <summary>
        /// Holds the callback from CreateDisplays. UpdateDisplay writes its result into the value
        /// text, or null when no callback is set.
        /// </summary>
        private event Func<string> UpdateDisplayEvent;
        public void UpdateDisplay()
        {
            TMP_Value.text = UpdateDisplayEvent?.Invoke();
        }
        private DisplayTypes _displayType
        {
            get; set;
        }

        private DisplayGroups _displayGroup
        {
            get; set;
        }

        /// <summary>
        /// Parent must exist before TMP_Label and TMP_Value are assigned, because their setters
        /// reparent the texts under it.
        /// </summary>
        public DisplayItem(TMP_Text Label, TMP_Text Value, Transform ParentTransform, DisplayTypes displayType, DisplayGroups displayGroup, Func<string> updateDisplayCall)
        {
            _displayType = displayType;
            _displayGroup = displayGroup;
            UpdateDisplayEvent = updateDisplayCall;
            Parent = new GameObject();
            // SetParent keeps Parent's world position, so a new Parent created at the origin stays
            // at the origin.
            Parent.transform.SetParent(ParentTransform);
            TMP_Label = Label;
            TMP_Value = Value;

        }

        public GameObject Parent { get; private set; }
        public void Translate(Vector3 translate)
        {
            // Moves in world space; both texts follow because they are children of Parent.
            Parent.transform.position += translate;
        }

        public void Rotate(Vector3 euler)
        {
            Parent.transform.Rotate(euler);
        }



        /// <summary>
        /// Writes the same array layouts that LoadPositionsAndRotations reads, under the camel key,
        /// then persists the whole configuration.
        /// </summary>
        public void SaveConfiguration()
        {
            var configKey = GetKeyFromEnumCamel();

            Configuration.PluginConfig config = Plugin.config;
            config.displayFontSizes[configKey] = new float[] { this.TMP_Label.fontSize, this.TMP_Value.fontSize };

            // Stores Parent's world position and rotation, not those of the individual texts, so
            // the value text's offset stays relative to Parent.
            Vector3 p = this.Parent.transform.position;
            config.displayPositions[configKey] = new float[] { p.x, p.y, p.z };



            Quaternion r = this.Parent.transform.rotation;
            config.displayRotations[configKey] = new float[] { r.x, r.y, r.z, r.w };

            Plugin.Save();
            Db.Info("Finished saving DisplayItem");
        }


        public void SetPosition(Vector3 Position)
        {
            // Only the position changes; the current rotation is passed back unchanged.
            // SetRotation mirrors this.
            Parent.transform.SetPositionAndRotation(Position, Parent.transform.rotation);
        }

        public void SetRotation(Quaternion Rotation)
        {
            Parent.transform.SetPositionAndRotation(Parent.transform.position, Rotation);
        }

        public void Destroy()
        {
            UnityEngine.Object.Destroy(_value);
            UnityEngine.Object.Destroy(_label);
        }


        public GameObject GO_Label
        {
            get
            {
                return this._label.gameObject;
            }
        }

        public GameObject GO_Value
        {
            get
            {
                return this._value.gameObject;
            }
        }

        /// <summary>
        /// Assigning a text reparents it under Parent, so Parent must already exist.
        /// </summary>
        public TMP_Text TMP_Label
        {
            get
            {
                return this._label;
            }
            set
            {
                this._label = value;
                this._label.transform.SetParent(Parent.transform);

            }
        }

        public TMP_Text TMP_Value
        {
            get
            {
                return this._value;
            }
            set
            {
                this._value = value;
                this._value.transform.SetParent(Parent.transform);
            }
        }
        public void TMP_Set_Value(string NewValue) { SetValue(NewValue); }
        public void SetValue(string NewValue)
        {
            // Does nothing when no value text is set; Append_Value and Set_Label behave the same
            // way for their own text.
            if (this.TMP_Value == null)
            {
                return;
            }
            this._value.text = NewValue;
        }
        public void TMP_Append_Value(string appendValue) { Append_Value(appendValue); }
        public void Append_Value(string appendValue)
        {
            if (this._value == null)
            {
                return;
            }
            this._value.text += appendValue;
        }
        public void TMP_Set_Label(string NewLabel) { Set_Label(NewLabel); }
        public void Set_Label(string NewLabel)
        {
            if (this._label == null)
            {
                return;
            }
            this._label.text = NewLabel;
        }

        Vector3 valuePosition
        {
            get
            {
                return _value.rectTransform.position;
            }
        }

        Quaternion valueRotation
        {
            get
            {
                return _value.rectTransform.rotation;
            }
        }

        public void SetValuePosition(Vector3 position)
        {
            _value.rectTransform.SetPositionAndRotation(position, valueRotation);
        }
        /// <summary>
        /// Shifts only the value text's world position along one axis and keeps its rotation, e.g.
        /// a y of 0.45 with an offset of -0.25 ends at 0.2.
        /// </summary>
        public void ValueOffset_X(float Offset)
        {
            Vector3 updatePosition = valuePosition;
            updatePosition.x += Offset;
            SetValuePosition(updatePosition);
        }
        public void ValueOffset_Y(float Offset)
        {
            Vector3 updatePosition = valuePosition;
            updatePosition.y += Offset;
            SetValuePosition(updatePosition);
        }
        public void ValueOffset_Z(float Offset)
        {
            Vector3 updatePosition = valuePosition;
            updatePosition.z += Offset;
            SetValuePosition(updatePosition);
        }

        /// <summary>
        /// This is the configuration key, e.g. "song_Calories".
        /// </summary>
        public string GetKeyFromEnumCamel()
        {
            return ToCamelString(GetKeyFromEnum());
        }

        public string GetKeyFromEnum()
        {
            return GetKeyFromEnum(this._displayGroup, this._displayType);
        }
        /// <summary>
        /// Uses the same format as ToOneDimensionDictionary's keys, so a group and type pair maps
        /// straight to a Displays entry.
        /// </summary>
        public static string GetKeyFromEnum(DisplayGroups dgroup, DisplayTypes dtype)
        {
            return dgroup.ToString() + "_" + dtype.ToString();
        }
    }
}
