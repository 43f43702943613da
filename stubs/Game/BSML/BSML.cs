// Stand-in for BeatSaberMarkupLanguage's API: BSMLViewController/BSMLResourceViewController/
// BSMLAutomaticViewController (parse their .bsml on first activation), FloatingScreen (pose, size, handle and
// its grab/release events), BeatSaberUI (view controller and flow coordinator creation and presentation),
// Utilities (embedded resources, sprites), MenuButtons and BSMLSettings (the Mod Settings menu).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Component = UnityEngine.Component;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BeatSaberMarkupLanguage.Attributes;
using BeatSaberMarkupLanguage.Components;
using BeatSaberMarkupLanguage.Parser;
using HMUI;
using IPA.Utilities;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VRUIControls;

namespace BeatSaberMarkupLanguage.ViewControllers
{
    public abstract class BSMLViewController : ViewController, INotifyPropertyChanged
    {
        public abstract string Content { get; }
        public event PropertyChangedEventHandler PropertyChanged;
        public Action<bool, bool, bool> didActivate;

        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            if (firstActivation) ParseWithFallback();
            didActivate?.Invoke(firstActivation, addedToHierarchy, screenSystemEnabling);
        }

        /// <summary>A view that fails to parse shows the error as its text, as BSML does, and the error is logged.</summary>
        protected void ParseWithFallback()
        {
            try { BSMLParser.instance.Parse(Content, gameObject, this); }
            catch (Exception ex)
            {
                Debug.LogError($"[BSML] Error parsing the view of {GetType().Name}: {ex}");
                var go = new GameObject("ParseError");
                go.transform.SetParent(transform, false);
                go.AddComponent<CurvedTextMeshPro>().text = $"There was an error parsing this view: {ex.Message}";
            }
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected virtual void ClearContents()
        {
            foreach (Transform child in transform) Destroy(child.gameObject);
        }
    }

    public abstract class BSMLResourceViewController : BSMLViewController
    {
        public abstract string ResourceName { get; }
        public override string Content => Utilities.GetResourceContent(GetType().Assembly, ResourceName);
    }

    /// <summary>Content from [ViewDefinition("resource")], or the resource named after the type ("Full.Name.bsml").</summary>
    public abstract class BSMLAutomaticViewController : BSMLViewController
    {
        public override string Content
        {
            get
            {
                var def = GetType().GetCustomAttribute<ViewDefinition>(true);
                return Utilities.GetResourceContent(GetType().Assembly, def?.Definition ?? GetType().FullName + ".bsml");
            }
        }
    }
}

namespace BeatSaberMarkupLanguage.FloatingScreen
{
    public class FloatingScreenHandleEventArgs : EventArgs
    {
        public readonly VRPointer Pointer;
        public readonly Vector3 Position;
        public readonly Quaternion Rotation;
        public FloatingScreenHandleEventArgs(VRPointer vrPointer, Vector3 position, Quaternion rotation) { Pointer = vrPointer; Position = position; Rotation = rotation; }
    }

    /// <summary>A free-standing panel. StandIn.Host can read it and drag it by its handle (raising the events).</summary>
    public class FloatingScreen : HMUI.Screen
    {
        public enum Side { Left, Right, Bottom, Top, Full }

        private bool _showHandle;
        private Side _handleSide = Side.Left;
        public GameObject handle;

        public RectTransform rectTransform => (RectTransform)transform;
        public Vector2 ScreenSize { get => rectTransform.sizeDelta; set => rectTransform.sizeDelta = value; }
        public Vector3 ScreenPosition { get => transform.position; set => transform.position = value; }
        public Quaternion ScreenRotation { get => transform.rotation; set => transform.rotation = value; }
        public Side HandleSide { get => _handleSide; set => _handleSide = value; }
        public bool ShowHandle
        {
            get => _showHandle;
            set
            {
                _showHandle = value;
                if (handle == null && value) CreateHandle();
                if (handle != null) handle.SetActive(value);
            }
        }

        public event EventHandler<FloatingScreenHandleEventArgs> HandleGrabbed;
        public event EventHandler<FloatingScreenHandleEventArgs> HandleReleased;

        public static FloatingScreen CreateFloatingScreen(Vector2 screenSize, bool createHandle, Vector3 position, Quaternion rotation, float curvatureRadius = 0f, bool hasBackground = false)
        {
            var go = new GameObject("BSMLFloatingScreen");
            go.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            go.AddComponent<VRGraphicRaycaster>().SetField("_physicsRaycaster", BeatSaberUI.PhysicsRaycasterWithCache);
            go.AddComponent<CanvasGroup>();
            var screen = go.AddComponent<FloatingScreen>();
            screen.transform.localScale = new Vector3(0.02f, 0.02f, 0.02f);
            screen.ScreenSize = screenSize;
            screen.ScreenPosition = position;
            screen.ScreenRotation = rotation;
            if (hasBackground) go.AddComponent<ImageView>().color = new Color(0, 0, 0, 0.5f);
            if (createHandle) { screen.CreateHandle(); screen.ShowHandle = true; }
            return screen;
        }

        /// <summary>
        /// The handle here is an empty object, whereas BSML builds a cube with a collider that the
        /// VR pointer grabs to move the screen.
        /// </summary>
        private void CreateHandle()
        {
            handle = new GameObject("FloatingScreenHandle");
            handle.transform.SetParent(transform, false);
        }

        /// <summary>
        /// Here grabbed and released fire back to back around one move, with a null Pointer; in
        /// BSML they fire when a VR pointer presses and later lets go of the handle, and carry that
        /// pointer.
        /// </summary>
        internal void Drag(Vector3 position, Quaternion rotation)
        {
            HandleGrabbed?.Invoke(this, new FloatingScreenHandleEventArgs(null, ScreenPosition, ScreenRotation));
            transform.SetPositionAndRotation(position, rotation);
            HandleReleased?.Invoke(this, new FloatingScreenHandleEventArgs(null, ScreenPosition, ScreenRotation));
        }
    }
}

namespace BeatSaberMarkupLanguage
{
    public static class BeatSaberUI
    {
        private static PhysicsRaycasterWithCache s_raycaster;
        public static PhysicsRaycasterWithCache PhysicsRaycasterWithCache => s_raycaster ??= new PhysicsRaycasterWithCache();

        public static MainFlowCoordinator MainFlowCoordinator => Resources.FindObjectsOfTypeAll<MainFlowCoordinator>().FirstOrDefault();

        /// <summary>On an inactive object: Awake runs when it is shown (or set active).</summary>
        public static T CreateViewController<T>() where T : ViewController
        {
            var go = new GameObject(typeof(T).Name);
            go.AddComponent<RectTransform>();
            go.SetActive(false);
            var vc = go.AddComponent<T>();
            vc.rectTransform.anchorMin = Vector2.zero;
            vc.rectTransform.anchorMax = Vector2.one;
            vc.rectTransform.sizeDelta = Vector2.zero;
            return vc;
        }

        public static T CreateFlowCoordinator<T>() where T : FlowCoordinator => new GameObject(typeof(T).Name).AddComponent<T>();

        public static void PresentFlowCoordinator(this FlowCoordinator current, FlowCoordinator flowCoordinator, Action finishedCallback = null, ViewController.AnimationDirection animationDirection = ViewController.AnimationDirection.Horizontal, bool immediately = false, bool replaceTopViewController = false) =>
            current.PresentFlowCoordinator(flowCoordinator, finishedCallback, animationDirection, immediately, replaceTopViewController);

        public static void DismissFlowCoordinator(this FlowCoordinator current, FlowCoordinator flowCoordinator, Action finishedCallback = null, ViewController.AnimationDirection animationDirection = ViewController.AnimationDirection.Horizontal, bool immediately = false) =>
            current.DismissFlowCoordinator(flowCoordinator, finishedCallback, animationDirection, immediately);

        public static void SetButtonText(this Button button, string text)
        {
            var t = button.GetComponentInChildren<TMP_Text>(true);
            if (t != null) t.text = text;
        }

        public static void SetButtonTextSize(this Button button, float fontSize)
        {
            var t = button.GetComponentInChildren<TMP_Text>(true);
            if (t != null) t.fontSize = fontSize;
        }

        public static void SetButtonIcon(this Button button, Sprite icon)
        {
            var img = button.GetComponentsInChildren<ImageView>(true).FirstOrDefault(i => i.name == "Icon");
            if (img != null) img.sprite = icon;
        }

        public static CurvedTextMeshPro CreateText(RectTransform parent, string text, Vector2 anchoredPosition) =>
            CreateText(parent, text, anchoredPosition, new Vector2(60f, 10f));

        public static CurvedTextMeshPro CreateText(RectTransform parent, string text, Vector2 anchoredPosition, Vector2 sizeDelta)
        {
            var go = new GameObject("CustomUIText");
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<CurvedTextMeshPro>();
            t.text = text;
            t.fontSize = 4f;
            t.rectTransform.anchoredPosition = anchoredPosition;
            t.rectTransform.sizeDelta = sizeDelta;
            return t;
        }
    }

    public static class Utilities
    {
        /// <summary>The text of an embedded resource; a missing one throws with the names the assembly has.</summary>
        public static string GetResourceContent(Assembly assembly, string resource)
        {
            using var stream = assembly.GetManifestResourceStream(resource)
                ?? throw new FileNotFoundException($"No embedded resource '{resource}' in {assembly.GetName().Name} (it has: {string.Join(", ", assembly.GetManifestResourceNames())}).");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        public static byte[] GetResource(Assembly asm, string resourceName)
        {
            using var stream = asm.GetManifestResourceStream(resourceName)
                ?? throw new FileNotFoundException($"No embedded resource '{resourceName}' in {asm.GetName().Name}.");
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        public static Texture2D LoadTextureRaw(byte[] file)
        {
            if (file == null || file.Length == 0) return null;
            var tex = new Texture2D(2, 2);
            return tex.LoadImage(file) ? tex : null;
        }

        public static Texture2D LoadTextureFromResources(string resourcePath) => LoadTextureRaw(GetResource(Assembly.GetCallingAssembly(), resourcePath));

        public static Sprite LoadSpriteRaw(byte[] image, float pixelsPerUnit = 100f) => LoadSpriteFromTexture(LoadTextureRaw(image), pixelsPerUnit);

        public static Sprite LoadSpriteFromTexture(Texture2D spriteTexture, float pixelsPerUnit = 100f) =>
            spriteTexture ? Sprite.Create(spriteTexture, new Rect(0, 0, spriteTexture.width, spriteTexture.height), new Vector2(0, 0), pixelsPerUnit) : null;

        /// <summary>"AssemblyName:Resource.Name" from a loaded assembly.</summary>
        public static Texture2D FindTextureInAssembly(string path)
        {
            var i = path?.IndexOf(':') ?? -1;
            if (i <= 0) return null;
            var asmName = path.Substring(0, i);
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asmName);
            if (asm == null) { Debug.LogError($"[BSML] No loaded assembly '{asmName}' for image '{path}'."); return null; }
            try { return LoadTextureRaw(GetResource(asm, path.Substring(i + 1))); }
            catch (FileNotFoundException ex) { Debug.LogError("[BSML] " + ex.Message); return null; }
        }

        public static Sprite FindSpriteInAssembly(string path) => LoadSpriteFromTexture(FindTextureInAssembly(path));

        /// <summary>An image source as BSML reads it: "Assembly:Resource" loads it; game sprite names ("#...") give none.</summary>
        internal static Sprite FindSpriteFromSource(string source)
        {
            // BSML instead looks a "#" name up among the game's loaded sprites and downloads
            // http(s) images.
            if (string.IsNullOrEmpty(source) || source.StartsWith("#")) return null;
            if (source.StartsWith("http://") || source.StartsWith("https://")) { Debug.LogWarning($"[BSML] Image URLs are not loaded by the stand-in: {source}"); return null; }
            return FindSpriteInAssembly(source);
        }

        /// <summary>Adds a T copying the template's fields.</summary>
        public static T AddComponent<T>(this GameObject gameObject, T componentToCopy) where T : Component
        {
            var c = gameObject.AddComponent<T>();
            if (componentToCopy == null) return c;
            for (var t = typeof(T); t != null && t != typeof(Component) && t != typeof(UnityEngine.Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(c, f.GetValue(componentToCopy));
            foreach (var p in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public))
                if (p.CanRead && p.CanWrite && p.DeclaringType != typeof(Component) && p.DeclaringType != typeof(UnityEngine.Object) && p.Name != "name" && p.Name != "tag" && p.Name != "enabled" && p.GetIndexParameters().Length == 0)
                    try { p.SetValue(c, p.GetValue(componentToCopy)); } catch (Exception) { }
            return c;
        }
    }
}

namespace BeatSaberMarkupLanguage.MenuButtons
{
    public class MenuButton
    {
        public string Text { get; set; }
        public string HoverHint { get; set; }
        public Action OnClick { get; set; }
        public bool Interactable { get; set; }
        public MenuButton(string text, string hoverHint, Action onClick, bool interactable = true) { Text = text; HoverHint = hoverHint; OnClick = onClick; Interactable = interactable; }
        public MenuButton(string text, Action onClick) : this(text, "", onClick) { }
    }

    /// <summary>The mod buttons on the main menu's left panel; StandIn.Host.ClickMenuButton presses one.</summary>
    public class MenuButtons : PersistentSingleton<MenuButtons>
    {
        internal readonly List<MenuButton> m_Buttons = new List<MenuButton>();
        public void RegisterButton(MenuButton menuButton)
        {
            if (menuButton == null || m_Buttons.Contains(menuButton)) return;
            m_Buttons.Add(menuButton);
            Host.Record($"menu button \"{menuButton.Text}\"");
        }
        public void UnregisterButton(MenuButton menuButton) => m_Buttons.Remove(menuButton);
    }
}

namespace BeatSaberMarkupLanguage.Settings
{
    public class SettingsMenu : CustomListTableData.CustomCellInfo
    {
        public string resource;
        public object host;
        public Assembly assembly;
        public ViewController viewController;
        public BSMLParserParams parserParams;
        public bool didSetup;

        public SettingsMenu(string name, string resource, object host, Assembly assembly) : base(name) { this.resource = resource; this.host = host; this.assembly = assembly; }

        /// <summary>Parses the menu's .bsml with its host the first time the menu is opened.</summary>
        public void Setup()
        {
            if (didSetup && viewController != null) return;
            viewController = BeatSaberUI.CreateViewController<SettingsMenuViewController>();
            viewController.name = "SettingsMenu:" + text;
            parserParams = BSMLParser.instance.Parse(Utilities.GetResourceContent(assembly, resource), viewController.gameObject, host);
            parserParams.m_Source = $"{text} ({resource})";
            didSetup = true;
        }
    }

    public class SettingsMenuViewController : ViewController { }

    /// <summary>"Mod Settings": shows one registered menu with a back button that returns to the main menu.</summary>
    public class ModSettingsFlowCoordinator : VRUI.FlowCoordinator
    {
        internal SettingsMenu m_Menu;

        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            SetTitle(m_Menu?.text ?? "Mod Settings", ViewController.AnimationType.In);
            showBackButton = true;
        }

        internal void Open(SettingsMenu menu)
        {
            m_Menu = menu;
            menu.Setup();
            SetTitle(menu.text, ViewController.AnimationType.In);
            ProvideInitialViewControllers(menu.viewController);
        }

        protected override void BackButtonWasPressed(ViewController topViewController)
        {
            if (m_Parent != null) m_Parent.DismissFlowCoordinator(this);
        }
    }

    public class BSMLSettings : PersistentSingleton<BSMLSettings>
    {
        internal readonly List<SettingsMenu> m_Menus = new List<SettingsMenu>();

        /// <summary>Adds a menu (once per name) whose resource is read from the calling assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddSettingsMenu(string name, string resource, object host)
        {
            var asm = Assembly.GetCallingAssembly();
            if (m_Menus.Any(m => m.text == name)) return;
            m_Menus.Add(new SettingsMenu(name, resource, host, asm));
            Host.Record($"settings menu \"{name}\"");
        }

        public void RemoveSettingsMenu(object host) => m_Menus.RemoveAll(m => m.host == host);
    }
}
