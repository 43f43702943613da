// Stand-in for CustomUI (the older UI library): CustomViewController with its back-button action, CustomMenu
// (a flow coordinator presented from the top one), BeatSaberUI helpers (text, hint, back button, keyboard that
// StandIn.Host.TypeText types into), SubMenu lists, MenuButtonUI (shares BSML's menu buttons) and ReflectionUtil.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BeatSaberMarkupLanguage.Components;
using HMUI;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CustomUI.BeatSaber
{
    public class CustomViewController : VRUI.VRUIViewController
    {
        /// <summary>Run by the menu's back button; by default it dismisses the menu.</summary>
        public Action backButtonPressed;
        public bool includeBackButton;
    }

    /// <summary>A menu: its view controllers shown by a flow coordinator presented over the current top one.</summary>
    public class CustomMenu : MonoBehaviour
    {
        internal sealed class Flow : FlowCoordinator
        {
            internal CustomMenu m_Menu;
            protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
            {
                SetTitle(m_Menu.title, ViewController.AnimationType.In);
                showBackButton = m_Menu._main != null && m_Menu._main.includeBackButton;
            }
            internal void Show(ViewController main, ViewController left, ViewController right) => ProvideInitialViewControllers(main, left, right);
            protected override void BackButtonWasPressed(ViewController topViewController) => m_Menu._main?.backButtonPressed?.Invoke();
        }

        public string title;
        private CustomViewController _main, _left, _right;
        private Flow _flow;

        public void SetMainViewController(CustomViewController viewController, bool includeBackButton, Action<bool, ViewController.ActivationType> DidActivate = null, Action<ViewController.DeactivationType> DidDeactivate = null)
        {
            _main = Hook(viewController, DidActivate, DidDeactivate);
            _main.includeBackButton = includeBackButton;
            if (_main.backButtonPressed == null) _main.backButtonPressed = () => Dismiss();
            Refresh();
        }

        public void SetLeftViewController(CustomViewController viewController, bool includeBackButton, Action<bool, ViewController.ActivationType> DidActivate = null, Action<ViewController.DeactivationType> DidDeactivate = null)
        { _left = Hook(viewController, DidActivate, DidDeactivate); Refresh(); }

        public void SetRightViewController(CustomViewController viewController, bool includeBackButton, Action<bool, ViewController.ActivationType> DidActivate = null, Action<ViewController.DeactivationType> DidDeactivate = null)
        { _right = Hook(viewController, DidActivate, DidDeactivate); Refresh(); }

        private static CustomViewController Hook(CustomViewController vc, Action<bool, ViewController.ActivationType> act, Action<ViewController.DeactivationType> deact)
        {
            if (act != null) vc.didActivateEvent += (first, added, _) => act(first, added ? ViewController.ActivationType.AddedToHierarchy : ViewController.ActivationType.NotAddedToHierarchy);
            if (deact != null) vc.didDeactivateEvent += (removed, _) => deact(removed ? ViewController.DeactivationType.RemovedFromHierarchy : ViewController.DeactivationType.NotRemovedFromHierarchy);
            return vc;
        }

        private void Refresh() { if (_flow != null) _flow.Show(_main, _left, _right); }

        public bool Present(bool immediately = false)
        {
            if (_flow == null) { _flow = gameObject.AddComponent<Flow>(); _flow.m_Menu = this; }
            if (_flow.isActivated) return false;
            var top = Host.TopFlowCoordinator;
            if (top == null) { Debug.LogError($"CustomMenu '{title}' has nothing to be presented from."); return false; }
            _flow.Show(_main, _left, _right);
            top.PresentFlowCoordinator(_flow, null, ViewController.AnimationDirection.Horizontal, immediately);
            return true;
        }

        public bool Dismiss(bool immediately = false)
        {
            if (_flow == null || !_flow.isActivated || _flow.m_Parent == null) return false;
            _flow.m_Parent.DismissFlowCoordinator(_flow, null, ViewController.AnimationDirection.Horizontal, immediately);
            return true;
        }
    }

    public static class BeatSaberUI
    {
        public static T CreateCustomMenu<T>(string title) where T : CustomMenu
        {
            var menu = new GameObject("CustomMenu: " + title).AddComponent<T>();
            menu.title = title;
            return menu;
        }

        public static T CreateViewController<T>() where T : VRUI.VRUIViewController => BeatSaberMarkupLanguage.BeatSaberUI.CreateViewController<T>();

        public static TextMeshProUGUI CreateText(RectTransform parent, string text, Vector2 anchoredPosition) =>
            BeatSaberMarkupLanguage.BeatSaberUI.CreateText(parent, text, anchoredPosition);

        /// <summary>A "Back" button on the view that runs onClick when pressed.</summary>
        public static Button CreateBackButton(RectTransform parent, UnityAction onClick = null)
        {
            // A bare Button with a text child, with no sprite, layout or position, while CustomUI
            // copies the game's own back button.
            var go = new GameObject("BackButton");
            go.transform.SetParent(parent, false);
            var button = go.AddComponent<Button>();
            var text = new GameObject("Text");
            text.transform.SetParent(go.transform, false);
            text.AddComponent<CurvedTextMeshPro>().text = "Back";
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        public static HoverHint AddHintText(this RectTransform parent, string text)
        {
            var hint = parent.gameObject.GetComponent<HoverHint>() ?? parent.gameObject.AddComponent<HoverHint>();
            hint.text = text;
            return hint;
        }

        /// <summary>Opens a keyboard modal (StandIn.Host.TypeText types into it; ClickOffModal cancels).</summary>
        public static void DisplayKeyboard(string title, string initialValue, Action<string> TextChangedEvent = null, Action<string> TextEntryEvent = null, Action KeyboardCancelEvent = null)
        {
            var go = new GameObject("CustomUIKeyboard: " + title);
            var modal = go.AddComponent<ModalView>();
            go.SetActive(false);
            var text = new GameObject("KeyboardText");
            text.transform.SetParent(go.transform, false);
            var kb = go.AddComponent<ModalKeyboard>();
            kb.Init(modal, text.AddComponent<CurvedTextMeshPro>());
            kb.clearOnOpen = false;
            kb.m_OnEnter = value => { TextChangedEvent?.Invoke(value); TextEntryEvent?.Invoke(value); UnityEngine.Object.Destroy(go); };
            modal.blockerClickedEvent += () => { KeyboardCancelEvent?.Invoke(); UnityEngine.Object.Destroy(go); };
            modal.Show(true);
            kb.SetText(initialValue);
        }
    }

    public static class BeatSaberUIExtensions
    {
        public static void SetButtonText(this Button button, string text) => BeatSaberMarkupLanguage.BeatSaberUI.SetButtonText(button, text);
        public static void SetButtonTextSize(this Button button, float fontSize) => BeatSaberMarkupLanguage.BeatSaberUI.SetButtonTextSize(button, fontSize);
        public static void SetButtonBackground(this Button button, Sprite background)
        {
            var bg = button.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.name == "BG") ?? button.gameObject.GetComponent<Image>() ?? button.gameObject.AddComponent<Image>();
            bg.sprite = background;
        }
    }
}

namespace CustomUI.Settings
{
    /// <summary>A list setting: steps through its values; SetValue is called on change when applyImmediately.</summary>
    public class ListViewController : MonoBehaviour
    {
        public float[] values = Array.Empty<float>();
        public bool applyImmediately;
        public Func<float, string> GetTextForValue = v => v.ToString();
        public Func<float> GetValue = () => 0f;
        public Action<float> SetValue = v => { };
        public TextMeshProUGUI text;
        private int _index;

        public float Value => values.Length == 0 ? 0f : values[_index];

        public void Init()
        {
            var v = GetValue();
            _index = Math.Max(0, Array.IndexOf(values, v));
            Show();
        }

        public void Step(int delta)
        {
            if (values.Length == 0) return;
            _index = Math.Max(0, Math.Min(values.Length - 1, _index + delta));
            Show();
            if (applyImmediately) SetValue(Value);
        }

        private void Show() { if (text != null) text.text = GetTextForValue(Value); }
    }

    public class SubMenu
    {
        public Transform transform;
        public SubMenu(Transform transform) { this.transform = transform; }

        public ListViewController AddList(string name, float[] values, string hintText = "")
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var list = go.AddComponent<ListViewController>();
            list.values = values ?? Array.Empty<float>();
            var label = new GameObject("NameText");
            label.transform.SetParent(go.transform, false);
            label.AddComponent<CurvedTextMeshPro>().text = name;
            var value = new GameObject("ValueText");
            value.transform.SetParent(go.transform, false);
            list.text = value.AddComponent<CurvedTextMeshPro>();
            if (!string.IsNullOrEmpty(hintText)) go.AddComponent<HoverHint>().text = hintText;
            return list;
        }
    }
}

namespace CustomUI.MenuButton
{
    public static class MenuButtonUI
    {
        /// <summary>Adds a mod button to the main menu (the same panel BSML's MenuButtons fills).</summary>
        public static Button AddButton(string buttonText, string hintText, UnityAction onClick)
        {
            BeatSaberMarkupLanguage.MenuButtons.MenuButtons.instance.RegisterButton(
                new BeatSaberMarkupLanguage.MenuButtons.MenuButton(buttonText, hintText, () => onClick?.Invoke()));
            // The Button returned is a new, unparented object, separate from the one registered
            // with BSML. Text or interactable changes made to it therefore never reach the menu,
            // while CustomUI's AddButton returns the button shown in the menu panel.
            var go = new GameObject("MenuButton: " + buttonText);
            var b = go.AddComponent<Button>();
            b.onClick.AddListener(onClick);
            return b;
        }
    }
}

namespace CustomUI.Utilities
{
    public static class ReflectionUtil
    {
        private static FieldInfo Find(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        public static T GetPrivateField<T>(this object obj, string fieldName) => (T)(Find(obj.GetType(), fieldName)?.GetValue(obj) ?? default(T));
        public static void SetPrivateField(this object obj, string fieldName, object value) =>
            (Find(obj.GetType(), fieldName) ?? throw new MissingFieldException(obj.GetType().FullName, fieldName)).SetValue(obj, value);
    }
}
