// Stand-in for BeatSaberMarkupLanguage's parser: reads .bsml XML (System.Xml), builds each element as a
// GameObject with the component BSML would use, binds `~name` attributes and value/options to [UIValue]
// members (refreshed on NotifyPropertyChanged), hooks on-click/on-change/on-enter/select-cell/formatter to
// [UIAction] methods and show-event/hide-event/click-event to EmitEvent, fills [UIComponent]/[UIObject]/
// [UIParams] and calls "#post-parse". Every parse is kept so StandIn.Host can find and drive its elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Component = UnityEngine.Component;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using BeatSaberMarkupLanguage.Attributes;
using BeatSaberMarkupLanguage.Components;
using BeatSaberMarkupLanguage.Components.Settings;
using BeatSaberMarkupLanguage.Parser;
using HMUI;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BeatSaberMarkupLanguage.Attributes
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
    public class UIValue : Attribute { public string id; public UIValue(string id) { this.id = id; } }

    [AttributeUsage(AttributeTargets.Method)]
    public class UIAction : Attribute { public string id; public UIAction(string id) { this.id = id; } }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class UIComponent : Attribute { public string id; public UIComponent(string id) { this.id = id; } }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class UIObject : Attribute { public string id; public UIObject(string id) { this.id = id; } }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class UIParams : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class ViewDefinition : Attribute { public string Definition; public ViewDefinition(string definition) { Definition = definition; } }
}

namespace BeatSaberMarkupLanguage.Parser
{
    /// <summary>A [UIValue] member of a host.</summary>
    public class BSMLValue
    {
        public object host;
        public MemberInfo member;
        public string id;
        public BSMLValue(object host, MemberInfo member, string id) { this.host = host; this.member = member; this.id = id; }
        public Type Type => member is FieldInfo f ? f.FieldType : member is PropertyInfo p ? p.PropertyType : typeof(object);
        public string MemberName => member.Name;
        public bool CanWrite => member is FieldInfo f ? !f.IsInitOnly : member is PropertyInfo p && p.CanWrite;

        public object GetValue()
        {
            try
            {
                return member switch
                {
                    FieldInfo f => f.GetValue(f.IsStatic ? null : host),
                    PropertyInfo p => p.GetValue(p.GetGetMethod(true).IsStatic ? null : host),
                    MethodInfo m => m.Invoke(m.IsStatic ? null : host, null),
                    _ => null,
                };
            }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }

        public void SetValue(object value)
        {
            var v = Conv.To(value, Type);
            try
            {
                switch (member)
                {
                    case FieldInfo f: f.SetValue(f.IsStatic ? null : host, v); break;
                    case PropertyInfo p when p.CanWrite: p.SetValue(p.GetSetMethod(true).IsStatic ? null : host, v); break;
                    default: throw new InvalidOperationException($"The UIValue '{id}' ({member.Name}) has no setter.");
                }
            }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }
    }

    /// <summary>A [UIAction] method of a host (static methods allowed).</summary>
    public class BSMLAction
    {
        public object host;
        public MethodInfo methodInfo;
        public string id;
        public BSMLAction(object host, MethodInfo methodInfo, string id) { this.host = host; this.methodInfo = methodInfo; this.id = id; }

        /// <summary>Passes as many arguments as the method takes, converted to its parameter types.</summary>
        public object Invoke(params object[] parameters)
        {
            var ps = methodInfo.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                args[i] = parameters != null && i < parameters.Length ? Conv.To(parameters[i], ps[i].ParameterType)
                    : ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
            try { return methodInfo.Invoke(methodInfo.IsStatic ? null : host, args); }
            catch (TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException ?? ex).Throw(); return null; }
        }
    }

    /// <summary>The result of one parse: the host's values and actions, its events, and the built elements.</summary>
    public class BSMLParserParams
    {
        private static int s_next;
        private readonly Dictionary<string, List<Action>> _events = new Dictionary<string, List<Action>>();
        internal readonly Dictionary<string, List<Action>> m_Bindings = new Dictionary<string, List<Action>>();
        internal readonly List<BSMLElement> m_Elements = new List<BSMLElement>();
        internal readonly int m_Index = ++s_next;
        internal GameObject m_Parent;
        internal readonly List<GameObject> m_TopObjects = new List<GameObject>();
        internal string m_Source;

        public object host { get; }
        public Dictionary<string, BSMLValue> values { get; } = new Dictionary<string, BSMLValue>();
        public Dictionary<string, BSMLAction> actions { get; } = new Dictionary<string, BSMLAction>();

        public BSMLParserParams(object host) { this.host = host; }

        public void AddEvent(string ids, Action action)
        {
            foreach (var id in Split(ids))
            {
                if (!_events.TryGetValue(id, out var list)) _events[id] = list = new List<Action>();
                list.Add(action);
            }
        }

        /// <summary>Raises each comma-separated event in turn (modals listening with show-event/hide-event, ...).</summary>
        public void EmitEvent(string ids)
        {
            foreach (var id in Split(ids))
            {
                // Each raised id is also recorded through Host.Record, even when no show-event or
                // hide-event listens for it; BSML's own EmitEvent keeps no such record and only
                // calls the listeners.
                Host.Record($"event {id}");
                if (_events.TryGetValue(id, out var list))
                    foreach (var a in list.ToArray()) a();
            }
        }

        public List<GameObject> GetObjectsWithTag(string tag) =>
            m_Elements.Where(e => e.Tags.Contains(tag) && e.Go != null).Select(e => e.Go).ToList();

        internal void OnPropertyChanged(string memberName)
        {
            IEnumerable<Action> todo = string.IsNullOrEmpty(memberName)
                ? m_Bindings.Values.SelectMany(l => l)
                : (m_Bindings.TryGetValue(memberName, out var l) ? l : Enumerable.Empty<Action>());
            foreach (var a in todo.ToArray())
            {
                try { a(); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        internal void AddBinding(string memberName, Action apply)
        {
            if (!m_Bindings.TryGetValue(memberName, out var list)) m_Bindings[memberName] = list = new List<Action>();
            list.Add(apply);
        }

        internal bool IsAlive => m_TopObjects.Any(g => g != null);

        private static IEnumerable<string> Split(string ids) =>
            (ids ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
    }

    /// <summary>One built element: its tag, attributes, GameObject and main component.</summary>
    internal sealed class BSMLElement
    {
        public string Tag;
        public string Id;
        public GameObject Go;
        public Component Main;
        public BSMLParserParams Params;
        public readonly Dictionary<string, string> Attr = new Dictionary<string, string>();
        public readonly HashSet<string> Tags = new HashSet<string>();
        public string this[string name] => Attr.TryGetValue(name, out var v) ? v : null;
        public bool Visible => Go != null && Go.activeInHierarchy;
    }

    internal static class Conv
    {
        public static string Str(object v) => v switch
        {
            null => "",
            string s => s,
            float f => f.ToString(CultureInfo.CurrentCulture),
            _ => v.ToString(),
        };

        public static bool Bool(object v) => v is bool b ? b : v is string s ? ParseBool(s) : Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        public static float Float(object v) => v is string s ? float.Parse(s, CultureInfo.InvariantCulture) : Convert.ToSingle(v, CultureInfo.InvariantCulture);

        private static bool ParseBool(string s)
        {
            switch (s.Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "on": case "1": return true;
                case "false": case "no": case "off": case "0": case "": return false;
                default: throw new FormatException($"'{s}' is not a bool.");
            }
        }

        /// <summary>Converts a value (often text from a runner) to the member's type.</summary>
        public static object To(object v, Type t)
        {
            if (t == null || t == typeof(object) || t == typeof(void)) return v;
            if (v == null) return t.IsValueType && Nullable.GetUnderlyingType(t) == null ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (u.IsEnum) return v is string es ? Enum.Parse(u, es.Replace(" ", ""), true) : Enum.ToObject(u, v);
            if (u == typeof(bool)) return Bool(v);
            if (u == typeof(string)) return Str(v);
            if (v is IConvertible) return Convert.ChangeType(v, u, CultureInfo.InvariantCulture);
            throw new InvalidCastException($"Cannot convert {v.GetType().Name} '{v}' to {t.Name}.");
        }
    }
}

namespace BeatSaberMarkupLanguage
{
    public class BSMLParser : PersistentSingleton<BSMLParser>
    {
        private const BindingFlags AllMembers = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Builds the markup under parent with host's members bound; the result is kept for StandIn.Host.</summary>
        public BSMLParserParams Parse(string content, GameObject parent, object host = null)
        {
            Engine.CheckMainThread("BSMLParser.Parse");
            var doc = new XmlDocument();
            doc.LoadXml(content);
            var p = new BSMLParserParams(host) { m_Parent = parent, m_Source = host?.GetType().Name ?? "(no host)" };
            CollectHost(p);
            foreach (var node in doc.ChildNodes.OfType<XmlElement>())
                p.m_TopObjects.Add(Build(p, node, parent.transform));
            BindMembers(p);
            if (host is INotifyPropertyChanged npc) npc.PropertyChanged += (s, e) => p.OnPropertyChanged(e.PropertyName);
            UIRegistry.Add(p);
            if (p.actions.TryGetValue("#post-parse", out var post)) post.Invoke();
            return p;
        }

        private static void CollectHost(BSMLParserParams p)
        {
            if (p.host == null) return;
            for (var t = p.host.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var m in t.GetMembers(AllMembers))
                {
                    foreach (var v in m.GetCustomAttributes<UIValue>(true))
                        if (!p.values.ContainsKey(v.id)) p.values[v.id] = new BSMLValue(p.host, m, v.id);
                    if (m is MethodInfo mi)
                        foreach (var a in m.GetCustomAttributes<UIAction>(true))
                            if (!p.actions.ContainsKey(a.id)) p.actions[a.id] = new BSMLAction(p.host, mi, a.id);
                }
        }

        private static void BindMembers(BSMLParserParams p)
        {
            if (p.host == null) return;
            for (var t = p.host.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var m in t.GetMembers(AllMembers).Where(x => x is FieldInfo || x is PropertyInfo))
                {
                    object value = null;
                    bool set = false;
                    if (m.GetCustomAttribute<UIParams>(true) != null) { value = p; set = true; }
                    var comp = m.GetCustomAttribute<UIComponent>(true);
                    var obj = m.GetCustomAttribute<UIObject>(true);
                    var id = comp?.id ?? obj?.id;
                    if (id != null)
                    {
                        var el = p.m_Elements.FirstOrDefault(e => e.Id == id);
                        if (el == null) { Debug.LogWarning($"[BSML] {p.m_Source}: no element with id '{id}' for {m.Name}."); continue; }
                        var type = m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
                        value = obj != null || type == typeof(GameObject) ? el.Go
                            : typeof(Transform).IsAssignableFrom(type) ? el.Go.transform
                            : (object)el.Go.GetComponent(type) ?? el.Go.GetComponentInChildren(type, true);
                        if (value == null) Debug.LogWarning($"[BSML] {p.m_Source}: element '{id}' ({el.Tag}) has no {type.Name} for {m.Name}.");
                        set = true;
                    }
                    if (!set) continue;
                    if (m is FieldInfo fi) fi.SetValue(fi.IsStatic ? null : p.host, value);
                    else if (m is PropertyInfo pi && pi.CanWrite) pi.SetValue(pi.GetSetMethod(true).IsStatic ? null : p.host, value);
                }
        }

        private static GameObject Build(BSMLParserParams p, XmlElement x, Transform parent)
        {
            var el = new BSMLElement { Tag = x.LocalName, Params = p };
            foreach (XmlAttribute a in x.Attributes)
                if (a.Prefix != "xmlns" && a.Name != "xmlns" && a.Prefix != "xsi") el.Attr[a.LocalName] = a.Value;
            el.Id = el["id"];
            foreach (var tag in (el["tags"] ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)) el.Tags.Add(tag);

            // Every element starts as a new empty GameObject with just a RectTransform and the
            // components ElementBuilder adds; real BSML builds many tags, such as buttons and
            // settings, by instantiating copies of the game's own UI objects, so layout, fonts and
            // visuals here do not match the game.
            var go = new GameObject(el.Id != null ? $"{el.Tag}#{el.Id}" : el.Tag);
            go.AddComponent<RectTransform>();
            go.transform.SetParent(parent, false);
            el.Go = go;
            var childParent = ElementBuilder.Create(p, el);
            p.m_Elements.Add(el);

            if (el.Attr.ContainsKey("hover-hint"))
            {
                var hint = go.GetComponent<HoverHint>() ?? go.AddComponent<HoverHint>();
                ElementBuilder.Bind(p, el, "hover-hint", v => hint.text = Conv.Str(v));
            }
            if (childParent != null)
                foreach (var child in x.ChildNodes.OfType<XmlElement>()) Build(p, child, childParent);
            ElementBuilder.Bind(p, el, "active", v => go.SetActive(Conv.Bool(v)));
            return go;
        }
    }
}

namespace StandIn
{
    internal static class UIRegistry
    {
        private static readonly List<BSMLParserParams> s_parses = new List<BSMLParserParams>();
        internal static void Add(BSMLParserParams p) { lock (s_parses) s_parses.Add(p); }
        internal static List<BSMLParserParams> All
        {
            get { lock (s_parses) { s_parses.RemoveAll(p => !p.IsAlive); return s_parses.ToList(); } }
        }
    }

    /// <summary>Makes the component(s) for each BSML tag and applies its attributes.</summary>
    internal static class ElementBuilder
    {
        /// <summary>Applies an attribute now; a `~name` one is bound and re-applied when that member notifies.</summary>
        internal static void Bind(BSMLParserParams p, BSMLElement el, string attr, Action<object> apply)
        {
            if (!el.Attr.TryGetValue(attr, out var raw)) return;
            if (raw.StartsWith("~"))
            {
                var v = Value(p, el, raw.Substring(1), attr);
                if (v == null) return;
                void Apply() => apply(v.GetValue());
                try { Apply(); } catch (Exception ex) { Debug.LogError($"[BSML] {p.m_Source}: {el.Tag} {attr}='{raw}': {ex.Message}"); }
                p.AddBinding(v.MemberName, Apply);
            }
            else
            {
                try { apply(raw); } catch (Exception ex) { Debug.LogError($"[BSML] {p.m_Source}: {el.Tag} {attr}='{raw}': {ex.Message}"); }
            }
        }

        internal static BSMLValue Value(BSMLParserParams p, BSMLElement el, string id, string attr)
        {
            if (id == null) return null;
            if (id.StartsWith("~")) id = id.Substring(1);
            if (p.values.TryGetValue(id, out var v)) return v;
            Debug.LogWarning($"[BSML] {p.m_Source}: no UIValue '{id}' (for {el.Tag} {attr}).");
            return null;
        }

        internal static BSMLAction Action(BSMLParserParams p, BSMLElement el, string attr)
        {
            var id = el[attr];
            if (id == null) return null;
            if (p.actions.TryGetValue(id, out var a)) return a;
            Debug.LogWarning($"[BSML] {p.m_Source}: no UIAction '{id}' (for {el.Tag} {attr}).");
            return null;
        }

        private static T Child<T>(GameObject parent, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }

        private static void Style(BSMLParserParams p, BSMLElement el, TMP_Text t)
        {
            Bind(p, el, "font-size", v => t.fontSize = Conv.Float(v));
            Bind(p, el, "align", v => t.alignment = (TextAlignmentOptions)Enum.Parse(typeof(TextAlignmentOptions), Conv.Str(v), true));
            Bind(p, el, "font-color", v => { if (Color.TryParse(Conv.Str(v), out var c)) t.color = c; });
            Bind(p, el, "color", v => { if (Color.TryParse(Conv.Str(v), out var c)) t.color = c; });
            Bind(p, el, "italics", v => t.fontStyle = Conv.Bool(v) ? t.fontStyle | FontStyles.Italic : t.fontStyle & ~FontStyles.Italic);
            Bind(p, el, "bold", v => t.fontStyle = Conv.Bool(v) ? t.fontStyle | FontStyles.Bold : t.fontStyle & ~FontStyles.Bold);
            Bind(p, el, "rich-text", v => t.richText = Conv.Bool(v));
            Bind(p, el, "word-wrapping", v => t.enableWordWrapping = Conv.Bool(v));
        }

        private static void BindImage(BSMLParserParams p, BSMLElement el, string attr, Image image)
        {
            Bind(p, el, attr, v => image.sprite = v is Sprite s ? s : v is Texture2D tex ? BeatSaberMarkupLanguage.Utilities.LoadSpriteFromTexture(tex) : BeatSaberMarkupLanguage.Utilities.FindSpriteFromSource(Conv.Str(v)));
        }

        private static void Clickable(BSMLParserParams p, BSMLElement el, UnityEngine.Events.UnityEvent onClick)
        {
            var action = Action(p, el, "on-click");
            var clickEvent = el["click-event"];
            onClick.AddListener(() =>
            {
                action?.Invoke();
                if (clickEvent != null) p.EmitEvent(clickEvent);
            });
        }

        private static void Setting(BSMLParserParams p, BSMLElement el, GenericSetting s)
        {
            s.parserParams = p;
            s.associatedValue = Value(p, el, el["value"], "value");
            s.onChange = Action(p, el, "on-change");
            s.formatter = Action(p, el, "formatter");
            s.updateOnChange = el["apply-on-change"] != null && Conv.Bool(el["apply-on-change"]);
            s.label = Child<CurvedTextMeshPro>(el.Go, "NameText");
            Bind(p, el, "text", v => s.label.text = Conv.Str(v));
            Bind(p, el, "interactable", v => s.interactable = Conv.Bool(v));
            el.Main = s;
        }

        /// <summary>Returns where child elements go, or null for leaf elements.</summary>
        internal static Transform Create(BSMLParserParams p, BSMLElement el)
        {
            var go = el.Go;
            switch (el.Tag)
            {
                case "text":
                case "label":
                {
                    var t = go.AddComponent<CurvedTextMeshPro>();
                    t.fontSize = 4f;
                    el.Main = t;
                    Bind(p, el, "text", v => t.text = Conv.Str(v));
                    Style(p, el, t);
                    return null;
                }
                case "clickable-text":
                {
                    var t = go.AddComponent<ClickableText>();
                    el.Main = t;
                    Bind(p, el, "text", v => t.text = Conv.Str(v));
                    Style(p, el, t);
                    Clickable(p, el, t.onClick);
                    return null;
                }
                case "button":
                case "action-button":
                case "primary-button":
                case "button-with-icon":
                case "icon-button":
                case "page-button":
                {
                    var b = go.AddComponent<Button>();
                    el.Main = b;
                    Child<ImageView>(go, "BG");
                    Child<ImageView>(go, "Glow").color = Color.clear;
                    var content = Child<HorizontalLayoutGroup>(go, "Content");
                    var icon = Child<ImageView>(content.gameObject, "Icon");
                    var text = Child<CurvedTextMeshPro>(content.gameObject, "Text");
                    text.alignment = TextAlignmentOptions.Center;
                    Bind(p, el, "text", v => text.text = Conv.Str(v));
                    Bind(p, el, "interactable", v => b.interactable = Conv.Bool(v));
                    BindImage(p, el, "icon", icon);
                    BindImage(p, el, "image", icon);
                    Style(p, el, text);
                    Clickable(p, el, b.onClick);
                    return null;
                }
                case "clickable-image":
                {
                    var img = go.AddComponent<ClickableImage>();
                    el.Main = img;
                    BindImage(p, el, "src", img);
                    BindImage(p, el, "source", img);
                    Clickable(p, el, img.onClick);
                    return null;
                }
                case "image":
                case "img":
                {
                    var img = go.AddComponent<ImageView>();
                    el.Main = img;
                    BindImage(p, el, "src", img);
                    BindImage(p, el, "source", img);
                    Bind(p, el, "preserve-aspect", v => img.preserveAspect = Conv.Bool(v));
                    return null;
                }
                case "raw-image":
                {
                    var img = go.AddComponent<RawImage>();
                    el.Main = img;
                    Bind(p, el, "src", v => img.texture = v as Texture ?? BeatSaberMarkupLanguage.Utilities.FindSpriteFromSource(Conv.Str(v))?.texture);
                    return null;
                }
                case "modal":
                {
                    var modal = go.AddComponent<ModalView>();
                    el.Main = modal;
                    go.SetActive(false);
                    Modal(p, el, modal);
                    return go.transform;
                }
                case "modal-keyboard":
                {
                    var modal = go.AddComponent<ModalView>();
                    go.SetActive(false);
                    Modal(p, el, modal);
                    var kb = go.AddComponent<ModalKeyboard>();
                    kb.Init(modal, Child<CurvedTextMeshPro>(go, "KeyboardText"));
                    kb.associatedValue = Value(p, el, el["value"], "value");
                    kb.onEnter = Action(p, el, "on-enter");
                    kb.clearOnOpen = el["clear-on-open"] == null || Conv.Bool(el["clear-on-open"]);
                    el.Main = kb;
                    return null;
                }
                case "string-setting":
                {
                    var s = go.AddComponent<StringSetting>();
                    Setting(p, el, s);
                    var kbGo = new GameObject("StringSettingKeyboard");
                    kbGo.transform.SetParent(go.transform, false);
                    var modal = kbGo.AddComponent<ModalView>();
                    kbGo.SetActive(false);
                    s.modalKeyboard = kbGo.AddComponent<ModalKeyboard>();
                    s.modalKeyboard.Init(modal, Child<CurvedTextMeshPro>(kbGo, "KeyboardText"));
                    s.modalKeyboard.clearOnOpen = false;
                    s.modalKeyboard.associatedValue = s.associatedValue;
                    s.modalKeyboard.m_Setting = s;
                    s.button = Child<Button>(go, "EditButton");
                    s.button.onClick.AddListener(() => modal.Show(true));
                    return null;
                }
                case "bool-setting":
                case "toggle-setting":
                case "checkbox-setting":
                case "checkbox":
                {
                    var s = go.AddComponent<ToggleSetting>();
                    Setting(p, el, s);
                    s.toggle = Child<Toggle>(go, "Toggle");
                    return null;
                }
                case "list-setting":
                case "dropdown-list-setting":
                case "dropdown-setting":
                case "list-slider-setting":
                {
                    ListSetting s = el.Tag == "list-setting" ? go.AddComponent<ListSetting>() : go.AddComponent<DropDownListSetting>();
                    Setting(p, el, s);
                    var options = Value(p, el, el["options"] ?? el["choices"], "options");
                    if (options != null) s.m_Options = () => (options.GetValue() as IEnumerable)?.Cast<object>().ToList();
                    return null;
                }
                case "slider-setting":
                case "increment-setting":
                case "slider":
                {
                    SliderSetting s = el.Tag == "increment-setting" ? go.AddComponent<IncrementSetting>() : go.AddComponent<SliderSetting>();
                    Setting(p, el, s);
                    s.slider = Child<RangeValuesTextSlider>(go, "Slider");
                    Bind(p, el, "min", v => s.slider.minValue = Conv.Float(v));
                    Bind(p, el, "max", v => s.slider.maxValue = Conv.Float(v));
                    Bind(p, el, "increment", v => s.increments = Conv.Float(v));
                    Bind(p, el, "integer-only", v => s.isInt = Conv.Bool(v));
                    if (el.Tag == "increment-setting" && el["max"] == null) s.slider.maxValue = float.MaxValue;
                    if (el.Tag == "increment-setting" && el["min"] == null) s.slider.minValue = float.MinValue;
                    try { if (s.associatedValue != null) s.slider.value = Conv.Float(s.associatedValue.GetValue()); } catch (Exception) { }
                    return null;
                }
                case "list":
                case "custom-list":
                case "page-list":
                {
                    var table = Child<TableView>(go, "TableView");
                    var list = go.AddComponent<CustomListTableData>();
                    list.tableView = table;
                    el.Main = list;
                    Bind(p, el, "list-style", v => list.listStyle = (CustomListTableData.ListStyle)Enum.Parse(typeof(CustomListTableData.ListStyle), Conv.Str(v), true));
                    Bind(p, el, "cell-size", v => list.cellSize = Conv.Float(v));
                    Bind(p, el, "expand-cell", v => list.expandCell = Conv.Bool(v));
                    table.SetDataSource(list, false);
                    var select = Action(p, el, "select-cell");
                    if (select != null) table.didSelectCellWithIdxEvent += (tv, idx) => select.Invoke(tv, idx);
                    Bind(p, el, "data", v => { list.data = (v as IEnumerable)?.OfType<CustomListTableData.CustomCellInfo>().ToList() ?? new List<CustomListTableData.CustomCellInfo>(); table.ReloadData(); });
                    Bind(p, el, "contents", v => { list.data = (v as IEnumerable)?.OfType<CustomListTableData.CustomCellInfo>().ToList() ?? new List<CustomListTableData.CustomCellInfo>(); table.ReloadData(); });
                    return null;
                }
                case "vertical":
                    go.AddComponent<VerticalLayoutGroup>();
                    return go.transform;
                case "horizontal":
                    go.AddComponent<HorizontalLayoutGroup>();
                    return go.transform;
                case "grid":
                    go.AddComponent<GridLayoutGroup>();
                    return go.transform;
                default:
                    return go.transform;
            }
        }

        private static void Modal(BSMLParserParams p, BSMLElement el, ModalView modal)
        {
            var center = el["move-to-center"] != null && Conv.Bool(el["move-to-center"]);
            modal.m_ClickOffCloses = el["click-off-closes"] == null || Conv.Bool(el["click-off-closes"]);
            if (el["show-event"] != null) p.AddEvent(el["show-event"], () => modal.Show(true, center));
            if (el["hide-event"] != null) p.AddEvent(el["hide-event"], () => modal.Hide(true));
            var blocker = Action(p, el, "on-blocker-clicked");
            if (blocker != null) modal.blockerClickedEvent += () => blocker.Invoke();
        }
    }
}
