// Stand-in for BeatSaberMarkupLanguage.Components: lists (CustomListTableData and its cells), the modal keyboard,
// clickable image/text, and the settings components (toggle, list/dropdown, slider/increment, string) that
// write their [UIValue] and call on-change when StandIn.Host sets them.
using System;
using System.Collections.Generic;
using System.Linq;
using BeatSaberMarkupLanguage.Parser;
using HMUI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BeatSaberMarkupLanguage.Components
{
    public class CustomListTableData : MonoBehaviour, TableView.IDataSource
    {
        public enum ListStyle { List, Box, Simple }

        public class CustomCellInfo
        {
            public string text;
            public string subtext;
            public Sprite icon;
            public CustomCellInfo(string text, string subtext = null, Sprite icon = null) { this.text = text; this.subtext = subtext; this.icon = icon; }
        }

        public List<CustomCellInfo> data = new List<CustomCellInfo>();
        public TableView tableView;
        public string reuseIdentifier = "BSMLListTableCell";
        public ListStyle listStyle = ListStyle.List;
        public float cellSize = 8.5f;
        public bool expandCell;

        public float CellSize() => cellSize;
        public int NumberOfCells() => data?.Count ?? 0;

        /// <summary>Box style gives BSMLBoxTableCell (cover and selection images), the others text cells.</summary>
        public TableCell CellForIdx(TableView view, int idx)
        {
            // A new cell is built on every call; BSML's list first asks the TableView for a free
            // cell with reuseIdentifier and creates one only when none is available.
            var info = data[idx];
            var go = new GameObject(listStyle == ListStyle.Box ? "BSMLBoxTableCell" : "BSMLListTableCell");
            go.transform.SetParent(view.transform, false);
            TableCell cell;
            if (listStyle == ListStyle.Box)
            {
                var box = go.AddComponent<BSMLBoxTableCell>();
                box.SetData(info.icon);
                box.m_Info = info;
                cell = box;
            }
            else
            {
                var c = go.AddComponent<BSMLListTableCell>();
                c.Init(info, listStyle == ListStyle.Simple);
                cell = c;
            }
            cell.reuseIdentifier = reuseIdentifier;
            return cell;
        }
    }

    public class BSMLListTableCell : TableCell
    {
        internal CustomListTableData.CustomCellInfo m_Info;
        public TextMeshProUGUI songNameText;
        public TextMeshProUGUI authorText;
        public ImageView coverImage;

        internal void Init(CustomListTableData.CustomCellInfo info, bool simple)
        {
            m_Info = info;
            songNameText = Make<CurvedTextMeshPro>("SongName");
            if (!simple)
            {
                authorText = Make<CurvedTextMeshPro>("Author");
                coverImage = Make<ImageView>("CoverImage");
            }
            RefreshVisuals();
        }

        private T Make<T>(string n) where T : Component
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            return go.AddComponent<T>();
        }

        public override void RefreshVisuals()
        {
            if (songNameText != null) songNameText.text = m_Info?.text ?? "";
            if (authorText != null) authorText.text = m_Info?.subtext ?? "";
            if (coverImage != null) coverImage.sprite = m_Info?.icon;
        }
    }

    public class BSMLBoxTableCell : TableCell
    {
        private ImageView _coverImage;
        private ImageView _selectionImage;
        internal CustomListTableData.CustomCellInfo m_Info;

        private void EnsureImages()
        {
            if (_coverImage != null) return;
            _coverImage = Make("CoverImage");
            _selectionImage = Make("Selection");
            _selectionImage.gameObject.SetActive(false);
        }

        private ImageView Make(string n)
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            return go.AddComponent<ImageView>();
        }

        public void SetData(Sprite coverImage) { EnsureImages(); _coverImage.sprite = coverImage; }

        protected internal override void SelectionDidChange(bool isSelected) { EnsureImages(); _selectionImage.gameObject.SetActive(isSelected || highlighted); }
        public override void RefreshVisuals() { EnsureImages(); _selectionImage.gameObject.SetActive(selected || highlighted); }
    }

    public class ClickableImage : ImageView
    {
        /// <summary>
        /// There is no pointer handling here, so onClick fires only when invoked directly and the
        /// two colors are stored without ever changing the image. BSML's ClickableImage invokes
        /// onClick on a pointer click and shows HighlightColor while the pointer is over it.
        /// </summary>
        public UnityEvent onClick { get; } = new UnityEvent();
        public Color HighlightColor { get; set; } = Color.white;
        public Color DefaultColor { get; set; } = Color.white;
    }

    public class ClickableText : CurvedTextMeshPro
    {
        /// <summary>
        /// Likewise onClick fires only when invoked, where BSML's ClickableText fires it on a
        /// pointer click.
        /// </summary>
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    /// <summary>BSML's keyboard: its text, what Enter does.</summary>
    public class KEYBOARD
    {
        public TextMeshProUGUI KeyboardText;
        public event Action<string> EnterPressed;
        public KEYBOARD(TextMeshProUGUI text) { KeyboardText = text; }
        public void Clear() => KeyboardText.text = "";
        public void Type(string text) => KeyboardText.text += text;
        public void Enter() => EnterPressed?.Invoke(KeyboardText.text);
    }

    /// <summary>A modal with a keyboard: on opening it shows the bound value (or nothing, with clear-on-open);
    /// Enter writes the value, calls on-enter with the text, and closes the modal.</summary>
    public class ModalKeyboard : MonoBehaviour
    {
        public KEYBOARD keyboard;
        public ModalView modalView;
        public BSMLValue associatedValue;
        public BSMLAction onEnter;
        public bool clearOnOpen = true;
        internal Settings.StringSetting m_Setting;
        internal Action<string> m_OnEnter;

        internal void Init(ModalView modal, TextMeshProUGUI text)
        {
            modalView = modal;
            keyboard = new KEYBOARD(text);
            keyboard.EnterPressed += OnEnter;
            modal.m_OnShow += () => SetText(clearOnOpen ? "" : Parser.Conv.Str(associatedValue?.GetValue()));
        }

        public void SetText(string text) => keyboard.KeyboardText.text = text ?? "";

        public void OnEnter(string value)
        {
            if (m_Setting != null) m_Setting.SetFromHost(value);
            else if (m_OnEnter != null) m_OnEnter(value);
            else
            {
                associatedValue?.SetValue(value);
                onEnter?.Invoke(value);
            }
            modalView.Hide(true);
        }
    }
}

namespace BeatSaberMarkupLanguage.Components.Settings
{
    /// <summary>A setting bound to a [UIValue]: setting it writes the member, then calls on-change with the value.</summary>
    public abstract class GenericSetting : MonoBehaviour
    {
        public BSMLValue associatedValue;
        public BSMLAction onChange;
        public BSMLAction formatter;
        public bool updateOnChange;
        public TextMeshProUGUI label;
        internal BSMLParserParams parserParams;
        public bool interactable { get; set; } = true;

        public virtual object Value => associatedValue?.GetValue();
        public string text => label?.text;

        /// <summary>The value as the setting shows it (through the formatter when there is one).</summary>
        public string FormattedValue => Format(Value);
        internal string Format(object v) => formatter != null ? Parser.Conv.Str(formatter.Invoke(v)) : Parser.Conv.Str(v);

        protected virtual object Coerce(object input) => Parser.Conv.To(input, associatedValue?.Type ?? typeof(object));

        internal virtual void SetFromHost(object input)
        {
            if (!interactable) throw new InvalidOperationException($"The setting '{text}' is not interactable.");
            var v = Coerce(input);
            if (associatedValue != null && associatedValue.CanWrite) associatedValue.SetValue(v);
            onChange?.Invoke(v);
            Shown(v);
        }

        protected virtual void Shown(object value) { }
        public virtual void ApplyValue() { }
        public virtual void ReceiveValue() { }
    }

    public class ToggleSetting : GenericSetting
    {
        public Toggle toggle;
        protected override object Coerce(object input) => Parser.Conv.Bool(input);
        protected override void Shown(object value) { if (toggle != null) toggle.SetIsOnWithoutNotify((bool)value); }
    }

    public class ListSetting : GenericSetting
    {
        internal Func<List<object>> m_Options;
        public List<object> values => m_Options?.Invoke() ?? new List<object>();

        /// <summary>Takes an option, its name, or its shown (formatted) text; anything else is refused.</summary>
        protected override object Coerce(object input)
        {
            var options = values;
            if (options.Count == 0) return base.Coerce(input);
            var hit = options.FirstOrDefault(o => Equals(o, input));
            if (hit != null) return hit;
            var s = Parser.Conv.Str(input);
            hit = options.FirstOrDefault(o => string.Equals(Parser.Conv.Str(o), s, StringComparison.OrdinalIgnoreCase))
                  ?? options.FirstOrDefault(o => string.Equals(Format(o), s, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
            throw new ArgumentException($"'{input}' is not one of the options: {string.Join(", ", options.Select(Format))}.");
        }
    }

    public class DropDownListSetting : ListSetting { }

    public class SliderSetting : GenericSetting
    {
        public RangeValuesTextSlider slider;
        public float increments = 1f;
        public bool isInt;

        protected override object Coerce(object input)
        {
            var f = Mathf.Clamp(Parser.Conv.Float(input), slider.minValue, slider.maxValue);
            if (increments > 0 && slider.minValue > float.MinValue) f = slider.minValue + (float)Math.Round((f - slider.minValue) / increments) * increments;
            var t = associatedValue?.Type ?? typeof(float);
            return isInt || t == typeof(int) ? (object)Parser.Conv.To(Mathf.RoundToInt(f), t) : Parser.Conv.To(f, t);
        }

        protected override void Shown(object value) => slider.value = Parser.Conv.Float(value);
    }

    public class IncrementSetting : SliderSetting { }

    public class StringSetting : GenericSetting
    {
        public ModalKeyboard modalKeyboard;
        public Button button;
        protected override object Coerce(object input) => Parser.Conv.Str(input);
    }
}
