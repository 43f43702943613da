// Stand-in for the player at the game's UI: StandIn.Host's operations on what BSML built and HMUI presents
// (click, set and read values, type on the keyboard, pick list cells, back button, mod buttons and settings
// menus) and the read-outs of what is shown (flow, views, modals, floating screens and their texts).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BeatSaberMarkupLanguage.Components;
using BeatSaberMarkupLanguage.Components.Settings;
using BeatSaberMarkupLanguage.FloatingScreen;
using BeatSaberMarkupLanguage.MenuButtons;
using BeatSaberMarkupLanguage.Parser;
using BeatSaberMarkupLanguage.Settings;
using HMUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>What a floating screen shows at the moment it was read.</summary>
    public sealed class FloatingScreenInfo
    {
        public FloatingScreen Screen { get; internal set; }
        public bool Visible { get; internal set; }
        public Vector3 Position { get; internal set; }
        public Quaternion Rotation { get; internal set; }
        public Vector2 Size { get; internal set; }
        public Vector3 Scale { get; internal set; }
        public bool HandleShown { get; internal set; }
        public string View { get; internal set; }
        /// <summary>The texts shown on it (active text components, in hierarchy order).</summary>
        public IReadOnlyList<string> Texts { get; internal set; }
        public override string ToString() =>
            $"{View ?? "(no view)"} {(Visible ? "visible" : "hidden")} at {Position} rot {Rotation.eulerAngles} size {Size}{(HandleShown ? " [handle]" : "")}: {string.Join(" | ", Texts)}";
    }

    public static partial class Host
    {
        // ------------------------------------------------------------------ finding elements
        private static IEnumerable<BSMLElement> AllElements() =>
            UIRegistry.All.OrderByDescending(p => p.m_Index).SelectMany(p => p.m_Elements).Where(e => e.Go != null);

        private static ModalView TopModal() =>
            Engine.FindObjects(typeof(ModalView), false).Cast<ModalView>().Where(m => m.isShown).OrderByDescending(m => m.m_ShownStamp).FirstOrDefault();

        /// <summary>Visible elements the player can reach: inside the top open modal if there is one (it blocks the rest).</summary>
        private static List<BSMLElement> Reachable()
        {
            var visible = AllElements().Where(e => e.Visible).ToList();
            var modal = TopModal();
            return modal == null ? visible : visible.Where(e => e.Go != modal.gameObject && e.Go.transform.IsChildOf(modal.transform)).ToList();
        }

        private static string ButtonText(BSMLElement e) => e.Go.GetComponentInChildren<TMP_Text>()?.text;

        private static InvalidOperationException NotFound(string what, string name) =>
            new InvalidOperationException($"No {what} '{name}' is shown.\n{Describe()}");

        // ------------------------------------------------------------------ acting
        /// <summary>Clicks the shown button (or clickable image/text) whose on-click action, id, click-event or text is name.</summary>
        public static void Click(string name) => Engine.OnMain(() =>
        {
            var clickable = Reachable().Where(e => e.Main is Button || e.Main is ClickableImage || e.Main is ClickableText).ToList();
            var el = clickable.FirstOrDefault(e => e["on-click"] == name || e.Id == name || e["click-event"] == name)
                     ?? clickable.FirstOrDefault(e => ButtonText(e) == name)
                     ?? throw NotFound("clickable element", name);
            Record($"click {name}");
            switch (el.Main)
            {
                case Button b:
                    if (!b.interactable) throw new InvalidOperationException($"The button '{name}' is not interactable.");
                    b.onClick.Invoke();
                    break;
                case ClickableImage i: i.onClick.Invoke(); break;
                case ClickableText t: t.onClick.Invoke(); break;
            }
        });

        /// <summary>Sets the shown setting bound to the UIValue (an option, its name or shown text for lists): the host
        /// member is written, then its on-change action is called (as with apply-on-change).</summary>
        public static void SetValue(string valueName, object value) => Engine.OnMain(() =>
        {
            var el = Reachable().FirstOrDefault(e => e.Main is GenericSetting s && (s.associatedValue?.id == valueName || e.Id == valueName))
                     ?? throw NotFound("setting bound to", valueName);
            Record($"set {valueName} = {value}");
            ((GenericSetting)el.Main).SetFromHost(value);
        });

        /// <summary>The current value of a UIValue (from the most recent view that binds it, shown ones first).</summary>
        public static object GetValue(string valueName) => Engine.OnMain(() =>
        {
            var parses = UIRegistry.All.OrderByDescending(p => p.m_Elements.Any(e => e.Visible)).ThenByDescending(p => p.m_Index);
            var v = parses.Select(p => p.values.TryGetValue(valueName, out var x) ? x : null).FirstOrDefault(x => x != null)
                    ?? throw new InvalidOperationException($"No parsed view has a UIValue '{valueName}'.");
            return v.GetValue();
        });

        /// <summary>The text an element shows: a text's text, a button's label, a setting's shown value, a keyboard's text.</summary>
        public static string GetText(string id) => Engine.OnMain(() =>
        {
            var el = AllElements().OrderByDescending(e => e.Visible).FirstOrDefault(e => e.Id == id) ?? throw NotFound("element", id);
            return TextOf(el);
        });

        private static string TextOf(BSMLElement el) => el.Main switch
        {
            TMP_Text t => t.text,
            GenericSetting s => s.FormattedValue,
            ModalKeyboard k => k.keyboard.KeyboardText.text,
            _ => ButtonText(el),
        };

        public static bool IsVisible(string id) => AllElements().Any(e => e.Id == id && e.Visible);

        /// <summary>Types into the open keyboard (the top modal keyboard) and, by default, presses Enter.</summary>
        public static void TypeText(string text, bool pressEnter = true, bool clearFirst = false) => Engine.OnMain(() =>
        {
            var modal = TopModal();
            var kb = modal?.GetComponent<ModalKeyboard>() ?? throw new InvalidOperationException($"No keyboard is open.\n{Describe()}");
            Record($"type \"{text}\"{(pressEnter ? " + enter" : "")}");
            if (clearFirst) kb.keyboard.Clear();
            kb.keyboard.Type(text);
            if (pressEnter) kb.keyboard.Enter();
        });

        /// <summary>Selects a cell of the shown list with that id or select-cell action (the selection events run).</summary>
        public static void SelectCell(string listIdOrAction, int index) => Engine.OnMain(() =>
        {
            var el = Reachable().FirstOrDefault(e => e.Main is CustomListTableData && (e.Id == listIdOrAction || e["select-cell"] == listIdOrAction))
                     ?? throw NotFound("list", listIdOrAction);
            Record($"select {listIdOrAction}[{index}]");
            ((CustomListTableData)el.Main).tableView.SelectCellWithIdx(index, true);
        });

        /// <summary>The rows of a list ("text" or "text / subtext").</summary>
        public static IReadOnlyList<string> ListItems(string listId) => Engine.OnMain(() =>
        {
            var el = AllElements().OrderByDescending(e => e.Visible).FirstOrDefault(e => e.Main is CustomListTableData && e.Id == listId) ?? throw NotFound("list", listId);
            return (IReadOnlyList<string>)((CustomListTableData)el.Main).data.Select(d => string.IsNullOrEmpty(d.subtext) ? d.text : $"{d.text} / {d.subtext}").ToList();
        });

        /// <summary>Clicks outside the top open modal (it closes unless click-off-closes is false).</summary>
        public static void ClickOffModal() => Engine.OnMain(() =>
        {
            var modal = TopModal() ?? throw new InvalidOperationException("No modal is open.");
            Record("click off modal");
            modal.ClickBlocker();
        });

        private static FlowCoordinator TopFlow()
        {
            var roots = Engine.FindObjects(typeof(FlowCoordinator), true).Cast<FlowCoordinator>().Where(f => f.isActivated && f.m_Parent == null).ToList();
            var top = roots.LastOrDefault();
            while (top?.m_Child != null) top = top.m_Child;
            return top;
        }

        public static FlowCoordinator TopFlowCoordinator => TopFlow();

        /// <summary>Presses the back button of the top flow coordinator (it must show one).</summary>
        public static void PressBackButton() => Engine.OnMain(() =>
        {
            var top = TopFlow() ?? throw new InvalidOperationException("No flow coordinator is shown.");
            if (!top.m_ShowBackButton) throw new InvalidOperationException($"{top.GetType().Name} shows no back button.");
            Record($"back {top.GetType().Name}");
            top.__PressBack();
        });

        private static void RequireMainMenu(string what)
        {
            if (s_menu == null || Engine.ActiveSceneRecord != s_menu) throw new InvalidOperationException($"{what} needs the main menu (the scene is {ActiveScene}).");
            var top = TopFlow();
            if (!(top is MainFlowCoordinator)) throw new InvalidOperationException($"{what} needs the main menu on top (it is {top?.GetType().Name ?? "nothing"}).");
        }

        public static IReadOnlyList<string> MenuButtonTexts => Object.FindObjectOfType<MenuButtons>()?.m_Buttons.Select(b => b.Text).ToList() ?? new List<string>();

        /// <summary>Presses a mod button on the main menu's left panel.</summary>
        public static void ClickMenuButton(string text) => Engine.OnMain(() =>
        {
            RequireMainMenu("A menu button");
            var button = Object.FindObjectOfType<MenuButtons>()?.m_Buttons.FirstOrDefault(b => b.Text == text) ?? throw NotFound("menu button", text);
            if (!button.Interactable) throw new InvalidOperationException($"The menu button '{text}' is not interactable.");
            Record($"menu button {text}");
            button.OnClick?.Invoke();
        });

        public static IReadOnlyList<string> SettingsMenuNames => Object.FindObjectOfType<BSMLSettings>()?.m_Menus.Select(m => m.text).ToList() ?? new List<string>();

        /// <summary>Opens Mod Settings on the named menu (its .bsml is parsed with its host the first time).</summary>
        public static void OpenModSettings(string menuName) => Engine.OnMain(() =>
        {
            RequireMainMenu("Mod Settings");
            var menu = Object.FindObjectOfType<BSMLSettings>()?.m_Menus.FirstOrDefault(m => m.text == menuName) ?? throw NotFound("settings menu", menuName);
            var fc = Resources.FindObjectsOfTypeAll<ModSettingsFlowCoordinator>().FirstOrDefault() ?? BeatSaberMarkupLanguage.BeatSaberUI.CreateFlowCoordinator<ModSettingsFlowCoordinator>();
            fc.Open(menu);
            var main = TopFlow();
            main.PresentFlowCoordinator(fc);
        });

        // ------------------------------------------------------------------ reading what is shown
        /// <summary>The presented flow coordinators from the root to the top: type, title, back button, shown views.</summary>
        public static IReadOnlyList<string> PresentedFlow() => Engine.OnMain(() =>
        {
            var list = new List<string>();
            var roots = Engine.FindObjects(typeof(FlowCoordinator), true).Cast<FlowCoordinator>().Where(f => f.isActivated && f.m_Parent == null);
            foreach (var root in roots)
                for (var f = root; f != null; f = f.m_Child)
                    list.Add($"{f.GetType().Name}{(string.IsNullOrEmpty(f.m_Title) ? "" : $" \"{f.m_Title}\"")}{(f.m_ShowBackButton ? " [back]" : "")}" +
                             (f.m_Child == null ? $" views: {string.Join(", ", f.m_Visible.Where(v => v.isActivated).Select(v => v.GetType().Name))}" : ""));
            return (IReadOnlyList<string>)list;
        });

        /// <summary>Every text shown anywhere (active text components), in creation order.</summary>
        public static IReadOnlyList<string> VisibleTexts() =>
            Engine.FindObjects(typeof(TMP_Text), false).Cast<TMP_Text>().Where(t => t.enabled && !string.IsNullOrEmpty(t.text)).Select(t => t.text).ToList();

        public static IReadOnlyList<FloatingScreenInfo> FloatingScreens() => Engine.OnMain(() =>
            (IReadOnlyList<FloatingScreenInfo>)Resources.FindObjectsOfTypeAll<FloatingScreen>().Select(s => new FloatingScreenInfo
            {
                Screen = s,
                Visible = s.gameObject.activeInHierarchy,
                Position = s.ScreenPosition,
                Rotation = s.ScreenRotation,
                Size = s.ScreenSize,
                Scale = s.transform.localScale,
                HandleShown = s.handle != null && s.handle.activeInHierarchy,
                View = s.rootViewController?.GetType().Name,
                Texts = s.GetComponentsInChildren<TMP_Text>(true).Where(t => t.gameObject.activeSelf && ActiveUpTo(t.gameObject, s.gameObject) && !string.IsNullOrEmpty(t.text)).Select(t => t.text).ToList(),
            }).ToList());

        private static bool ActiveUpTo(GameObject g, GameObject top)
        {
            for (var t = g.transform; t != null && t != top.transform; t = t.parent) if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>The floating screen whose view shows that text (e.g. a panel's label).</summary>
        public static FloatingScreenInfo FindFloatingScreen(string text) =>
            FloatingScreens().FirstOrDefault(s => s.Texts.Any(t => t.Contains(text))) ?? throw new InvalidOperationException($"No floating screen shows '{text}'.");

        /// <summary>Grabs a floating screen by its handle, moves it and lets go (HandleGrabbed, then HandleReleased).</summary>
        public static void DragFloatingScreen(FloatingScreen screen, Vector3 position, Quaternion rotation) => Engine.OnMain(() =>
        {
            if (screen == null) throw new ArgumentNullException(nameof(screen));
            if (!screen.gameObject.activeInHierarchy) throw new InvalidOperationException("The floating screen is hidden.");
            if (screen.handle == null || !screen.handle.activeInHierarchy) throw new InvalidOperationException("The floating screen shows no handle to grab.");
            Record($"drag {screen.rootViewController?.GetType().Name} to {position}");
            screen.Drag(position, rotation);
        });

        /// <summary>A readable account of the scene, the flow, the shown views' elements, open modals and floating screens.</summary>
        public static string Describe()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Scene: {ActiveScene}");
            foreach (var f in PresentedFlow()) sb.AppendLine("Flow: " + f);
            var modal = TopModal();
            if (modal != null) sb.AppendLine($"Open modal: {modal.name}{(modal.GetComponent<ModalKeyboard>() != null ? " (keyboard)" : "")}");
            foreach (var p in UIRegistry.All.Where(p => p.m_Elements.Any(e => e.Visible)).OrderByDescending(p => p.m_Index))
            {
                sb.AppendLine($"View {p.m_Source}:");
                foreach (var e in p.m_Elements.Where(e => e.Visible))
                {
                    string line = e.Main switch
                    {
                        Button b => $"button \"{ButtonText(e)}\"{Attr(e, "on-click")}{Attr(e, "click-event")}{(b.interactable ? "" : " (not interactable)")}",
                        ClickableImage _ => $"clickable-image{Attr(e, "on-click")}{Attr(e, "click-event")}",
                        GenericSetting s => $"{e.Tag} \"{s.text}\" {s.associatedValue?.id} = {Safe(() => s.FormattedValue)}",
                        CustomListTableData l => $"list ({l.data.Count}): {string.Join(", ", l.data.Select(d => d.text))}",
                        ModalKeyboard k => $"keyboard {k.associatedValue?.id}: \"{k.keyboard.KeyboardText.text}\"",
                        TMP_Text t when !string.IsNullOrEmpty(t.text) => $"text \"{t.text}\"",
                        ModalView _ => "modal (open)",
                        _ => null,
                    };
                    if (line != null) sb.AppendLine($"  {(e.Id != null ? "#" + e.Id + " " : "")}{line}");
                }
            }
            foreach (var s in FloatingScreens()) sb.AppendLine("Floating: " + s);
            return sb.ToString();
        }

        private static string Attr(BSMLElement e, string name) => e[name] != null ? $" {name}={e[name]}" : "";
        private static string Safe(Func<string> f) { try { return f(); } catch (Exception ex) { return "(" + ex.Message + ")"; } }
    }
}
