// Stand-in for HMUI (the game's UI framework) with VRUI and VRUIControls: ViewController and FlowCoordinator
// presentation (activation calls DidActivate/DidDeactivate, present/dismiss recorded for StandIn.Host),
// Screen, TableView/TableCell, ImageView, CurvedTextMeshPro, HoverHint and ModalView.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HMUI
{
    [RequireComponent(typeof(RectTransform))]
    public class ViewController : MonoBehaviour
    {
        public enum AnimationType { None, In, Out }
        public enum AnimationDirection { Horizontal, Vertical }
        public enum ActivationType { AddedToHierarchy, NotAddedToHierarchy }
        public enum DeactivationType { RemovedFromHierarchy, NotRemovedFromHierarchy }

        private bool _wasActivatedBefore;
        internal FlowCoordinator m_FlowCoordinator;
        internal Screen m_Screen;

        public RectTransform rectTransform => (RectTransform)transform;
        public bool isActivated { get; private set; }
        public bool isInViewControllerHierarchy => m_FlowCoordinator != null || m_Screen != null;
        public bool wasActivatedBefore => _wasActivatedBefore;
        public Screen screen => m_Screen;

        public event Action<bool, bool, bool> didActivateEvent;
        public event Action<bool, bool> didDeactivateEvent;

        protected virtual void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling) { }
        protected virtual void DidDeactivate(bool removedFromHierarchy, bool screenSystemDisabling) { }
        /// <summary>The older (VRUI-era) activation callbacks; called right after the current ones.</summary>
        protected virtual void DidActivate(bool firstActivation, ActivationType activationType) { }
        protected virtual void DidDeactivate(DeactivationType deactivationType) { }
        protected virtual void OnDestroy() { }

        internal void __Activate(bool addedToHierarchy, bool screenSystemEnabling)
        {
            if (isActivated) return;
            gameObject.SetActive(true);
            if (isActivated) return; // its Awake (run by SetActive) may already have shown it
            var first = !_wasActivatedBefore;
            _wasActivatedBefore = true;
            isActivated = true;
            Host.Record($"activate {GetType().Name}{(first ? " (first)" : "")}");
            DidActivate(first, addedToHierarchy, screenSystemEnabling);
            DidActivate(first, addedToHierarchy ? ActivationType.AddedToHierarchy : ActivationType.NotAddedToHierarchy);
            didActivateEvent?.Invoke(first, addedToHierarchy, screenSystemEnabling);
        }

        internal void __Deactivate(bool removedFromHierarchy, bool deactivateGameObject, bool screenSystemDisabling)
        {
            if (!isActivated) return;
            isActivated = false;
            Host.Record($"deactivate {GetType().Name}");
            DidDeactivate(removedFromHierarchy, screenSystemDisabling);
            DidDeactivate(removedFromHierarchy ? DeactivationType.RemovedFromHierarchy : DeactivationType.NotRemovedFromHierarchy);
            didDeactivateEvent?.Invoke(removedFromHierarchy, screenSystemDisabling);
            if (deactivateGameObject && this) gameObject.SetActive(false);
        }
    }

    public class NavigationController : ViewController
    {
        private readonly List<ViewController> _stack = new List<ViewController>();
        public IReadOnlyList<ViewController> viewControllers => _stack;
        /// <summary>
        /// Immediately is ignored and the callback runs at once, while HMUI's navigation controller
        /// animates the push and calls back when the animation ends.
        /// </summary>
        public void PushViewController(ViewController vc, Action finishedCallback = null, bool immediately = false)
        {
            _stack.LastOrDefault()?.__Deactivate(false, true, false);
            _stack.Add(vc);
            vc.transform.SetParent(transform, false);
            vc.__Activate(true, false);
            finishedCallback?.Invoke();
        }
        public void PopViewController(Action finishedCallback = null, bool immediately = false)
        {
            if (_stack.Count == 0) return;
            var top = _stack[_stack.Count - 1];
            _stack.RemoveAt(_stack.Count - 1);
            top.__Deactivate(true, true, false);
            _stack.LastOrDefault()?.__Activate(false, false);
            finishedCallback?.Invoke();
        }
    }

    /// <summary>
    /// Presentation as HMUI does it: a coordinator shows its main view controller (and side screens); presenting
    /// a child coordinator deactivates the parent's views until the child is dismissed.
    /// </summary>
    public abstract class FlowCoordinator : MonoBehaviour
    {
        private bool _wasActivatedBefore;
        private bool _showBackButton;
        private string _title;
        internal FlowCoordinator m_Parent, m_Child;
        private readonly List<ViewController> _mainStack = new List<ViewController>();
        private ViewController _left, _right, _bottom, _top;

        public bool isActivated { get; private set; }
        public ViewController topViewController => _mainStack.LastOrDefault();
        internal string m_Title => _title;
        internal bool m_ShowBackButton => _showBackButton;
        internal IEnumerable<ViewController> m_Visible =>
            _mainStack.Skip(Math.Max(0, _mainStack.Count - 1)).Concat(new[] { _left, _right, _bottom, _top }).Where(v => v != null);

        protected bool showBackButton { get => _showBackButton; set => _showBackButton = value; }

        protected abstract void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling);
        protected virtual void DidDeactivate(bool removedFromHierarchy, bool screenSystemDisabling) { }
        protected virtual void BackButtonWasPressed(ViewController topViewController) { }
        protected virtual void TopViewControllerWillChange(ViewController oldViewController, ViewController newViewController, ViewController.AnimationType animationType) { }

        /// <summary>
        /// The title is only stored and recorded, and the animation type is ignored, while HMUI
        /// shows it in the title bar above the screens.
        /// </summary>
        protected void SetTitle(string value, ViewController.AnimationType animationType = ViewController.AnimationType.In)
        {
            _title = value;
            Host.Record($"title {GetType().Name}: \"{value}\"");
        }

        protected void ProvideInitialViewControllers(ViewController mainViewController, ViewController leftScreenViewController = null, ViewController rightScreenViewController = null, ViewController bottomScreenViewController = null, ViewController topScreenViewController = null)
        {
            foreach (var vc in m_Visible.ToList()) if (isActivated) vc.__Deactivate(true, true, false);
            _mainStack.Clear();
            if (mainViewController != null) _mainStack.Add(mainViewController);
            _left = leftScreenViewController; _right = rightScreenViewController; _bottom = bottomScreenViewController; _top = topScreenViewController;
            foreach (var vc in m_Visible) vc.m_FlowCoordinator = this;
            if (isActivated && m_Child == null) ShowViews(true);
        }

        protected void SetLeftScreenViewController(ViewController vc, ViewController.AnimationType animationType) => ReplaceSide(ref _left, vc);
        protected void SetRightScreenViewController(ViewController vc, ViewController.AnimationType animationType) => ReplaceSide(ref _right, vc);
        protected void SetBottomScreenViewController(ViewController vc, ViewController.AnimationType animationType) => ReplaceSide(ref _bottom, vc);

        private void ReplaceSide(ref ViewController slot, ViewController vc)
        {
            if (slot != null && isActivated && m_Child == null) slot.__Deactivate(true, true, false);
            slot = vc;
            if (vc != null) { vc.m_FlowCoordinator = this; if (isActivated && m_Child == null) vc.__Activate(true, false); }
        }

        private void ShowViews(bool added) { foreach (var vc in m_Visible.ToList()) vc.__Activate(added, false); }
        private void HideViews(bool removed) { foreach (var vc in m_Visible.ToList()) vc.__Deactivate(removed, true, false); }

        internal void __Activate(bool addedToHierarchy)
        {
            if (isActivated) return;
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            var first = !_wasActivatedBefore;
            _wasActivatedBefore = true;
            isActivated = true;
            DidActivate(first, addedToHierarchy, false);
            ShowViews(true);
        }

        internal void __Deactivate(bool removedFromHierarchy)
        {
            if (!isActivated) return;
            if (m_Child != null) m_Child.__Deactivate(true);
            HideViews(removedFromHierarchy);
            isActivated = false;
            DidDeactivate(removedFromHierarchy, false);
            if (m_Parent != null) { m_Parent.m_Child = null; m_Parent = null; }
        }

        internal void __PressBack() => BackButtonWasPressed(topViewController);

        /// <summary>
        /// The animation direction, immediately and replaceTopViewController are ignored, and
        /// finishedCallback runs before this returns. HMUI plays a transition and calls the
        /// callback when it ends.
        /// </summary>
        protected internal void PresentFlowCoordinator(FlowCoordinator flowCoordinator, Action finishedCallback = null, ViewController.AnimationDirection animationDirection = ViewController.AnimationDirection.Horizontal, bool immediately = false, bool replaceTopViewController = false)
        {
            if (flowCoordinator == null) throw new ArgumentNullException(nameof(flowCoordinator));
            if (!isActivated) { Debug.LogError($"{GetType().Name} is not activated and cannot present {flowCoordinator.GetType().Name}."); return; }
            if (m_Child != null) { Debug.LogError($"{GetType().Name} already presents {m_Child.GetType().Name}; it cannot also present {flowCoordinator.GetType().Name}."); return; }
            if (flowCoordinator.isActivated) { Debug.LogError($"{flowCoordinator.GetType().Name} is already presented."); return; }
            Host.Record($"present {flowCoordinator.GetType().Name} from {GetType().Name}");
            HideViews(false);
            m_Child = flowCoordinator;
            flowCoordinator.m_Parent = this;
            flowCoordinator.__Activate(true);
            finishedCallback?.Invoke();
        }

        protected internal void DismissFlowCoordinator(FlowCoordinator flowCoordinator, Action finishedCallback = null, ViewController.AnimationDirection animationDirection = ViewController.AnimationDirection.Horizontal, bool immediately = false)
        {
            if (flowCoordinator == null || m_Child != flowCoordinator)
            {
                Debug.LogError($"{GetType().Name} cannot dismiss {flowCoordinator?.GetType().Name ?? "null"}: it is not its presented child.");
                return;
            }
            Host.Record($"dismiss {flowCoordinator.GetType().Name} from {GetType().Name}");
            flowCoordinator.__Deactivate(true);
            m_Child = null;
            if (isActivated) ShowViews(false);
            finishedCallback?.Invoke();
        }

        protected void PresentViewController(ViewController viewController, Action finishedCallback = null, ViewController.AnimationDirection animationDirection = ViewController.AnimationDirection.Horizontal, bool immediately = false)
        {
            var old = topViewController;
            TopViewControllerWillChange(old, viewController, ViewController.AnimationType.In);
            old?.__Deactivate(false, true, false);
            _mainStack.Add(viewController);
            viewController.m_FlowCoordinator = this;
            Host.Record($"present view {viewController.GetType().Name} in {GetType().Name}");
            viewController.__Activate(true, false);
            finishedCallback?.Invoke();
        }

        protected void DismissViewController(ViewController viewController, ViewController.AnimationDirection animationDirection = ViewController.AnimationDirection.Horizontal, Action finishedCallback = null, bool immediately = false)
        {
            if (topViewController != viewController || _mainStack.Count < 2)
            {
                Debug.LogError($"{viewController?.GetType().Name} is not the top presented view controller of {GetType().Name}.");
                return;
            }
            TopViewControllerWillChange(viewController, _mainStack[_mainStack.Count - 2], ViewController.AnimationType.Out);
            _mainStack.RemoveAt(_mainStack.Count - 1);
            Host.Record($"dismiss view {viewController.GetType().Name} in {GetType().Name}");
            viewController.__Deactivate(true, true, false);
            topViewController?.__Activate(false, false);
            finishedCallback?.Invoke();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Screen : MonoBehaviour
    {
        private ViewController _rootViewController;
        public ViewController rootViewController => _rootViewController;

        public virtual void SetRootViewController(ViewController newRootViewController, ViewController.AnimationType animationType)
        {
            if (_rootViewController == newRootViewController) return;
            if (_rootViewController != null) { _rootViewController.__Deactivate(true, true, false); _rootViewController.m_Screen = null; }
            _rootViewController = newRootViewController;
            if (newRootViewController == null) return;
            newRootViewController.m_Screen = this;
            newRootViewController.transform.SetParent(transform, false);
            newRootViewController.__Activate(true, false);
        }
    }

    public class ImageView : Image
    {
        /// <summary>
        /// Flip and skew are only stored here; nothing is drawn differently. HMUI's ImageView uses
        /// them when it builds its mesh.
        /// </summary>
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public float skew { get; set; }
    }

    public class CurvedTextMeshPro : TextMeshProUGUI { }

    public class HoverHint : MonoBehaviour
    {
        /// <summary>
        /// The text is only held; nothing appears on hover in this stub, while HMUI shows it in a
        /// hint panel when the pointer is over the object.
        /// </summary>
        public string text { get; set; } = "";
    }

    public class TableCell : MonoBehaviour
    {
        public int idx { get; internal set; }
        public bool selected { get; internal set; }
        public bool highlighted { get; set; }
        public string reuseIdentifier { get; set; }
        public TableView tableView { get; internal set; }
        protected internal virtual void SelectionDidChange(bool selected) { }
        public virtual void RefreshVisuals() { }
    }

    /// <summary>All cells are built on ReloadData and are all "visible"; selection raises the select event.</summary>
    public class TableView : MonoBehaviour
    {
        public enum ScrollPositionType { Beginning, Center, End }
        public enum SelectionType { None, Single, Multiple }

        public interface IDataSource
        {
            float CellSize();
            int NumberOfCells();
            TableCell CellForIdx(TableView tableView, int idx);
        }

        private readonly List<TableCell> _cells = new List<TableCell>();
        private readonly HashSet<int> _selected = new HashSet<int>();

        public IDataSource dataSource { get; private set; }
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public int numberOfCells => dataSource?.NumberOfCells() ?? 0;
        public IEnumerable<TableCell> visibleCells => _cells.Where(c => c != null).ToList();
        public int scrolledToIdx { get; private set; }
        public int selectedCellIdx => _selected.Count == 0 ? -1 : _selected.Min();

        public event Action<TableView, int> didSelectCellWithIdxEvent;
        public event Action<TableView, TableCell> didSelectCellEvent;

        public void SetDataSource(IDataSource newDataSource, bool reloadData)
        {
            dataSource = newDataSource;
            if (reloadData) ReloadData();
        }

        public void ReloadData()
        {
            foreach (var c in _cells) if (c != null) UnityEngine.Object.Destroy(c.gameObject);
            _cells.Clear();
            _selected.Clear();
            var n = numberOfCells;
            for (int i = 0; i < n; i++)
            {
                var cell = dataSource.CellForIdx(this, i);
                if (cell == null) continue;
                cell.idx = i;
                cell.tableView = this;
                cell.selected = false;
                if (cell.transform.parent != transform) cell.transform.SetParent(transform, false);
                _cells.Add(cell);
            }
        }

        /// <summary>
        /// Always returns null in this stub, so every cell a data source asks for is new. HMUI's
        /// TableView returns a free pooled cell with that reuse identifier when one exists.
        /// </summary>
        public TableCell DequeueReusableCellForIdentifier(string identifier) => null;

        public void RefreshCellsContent() { foreach (var c in _cells) if (c != null) c.RefreshVisuals(); }

        public void SelectCellWithIdx(int idx, bool callbackTable = false)
        {
            if (idx < 0 || idx >= numberOfCells) throw new ArgumentOutOfRangeException(nameof(idx), $"Cell {idx} is not in a table of {numberOfCells}.");
            if (selectionType != SelectionType.Multiple) _selected.Clear();
            _selected.Add(idx);
            foreach (var c in _cells) if (c != null) { var s = _selected.Contains(c.idx); if (c.selected != s) { c.selected = s; c.SelectionDidChange(s); } }
            if (!callbackTable) return;
            didSelectCellWithIdxEvent?.Invoke(this, idx);
            var cell = _cells.FirstOrDefault(c => c != null && c.idx == idx);
            if (cell != null) didSelectCellEvent?.Invoke(this, cell);
        }

        public void ClearSelection()
        {
            _selected.Clear();
            foreach (var c in _cells) if (c != null && c.selected) { c.selected = false; c.SelectionDidChange(false); }
        }

        /// <summary>
        /// Only clamps and stores the index; the view does not move, and the position type and
        /// animation are ignored. For example, 9 in a table of 5 cells stores 4, and any index in
        /// an empty table stores 0. HMUI's TableView scrolls its content to the cell.
        /// </summary>
        public void ScrollToCellWithIdx(int idx, ScrollPositionType scrollPositionType, bool animated) =>
            scrolledToIdx = Math.Max(0, Math.Min(idx, Math.Max(0, numberOfCells - 1)));
    }

    /// <summary>A modal: hidden (inactive) until shown. The most recently shown one is on top.</summary>
    public class ModalView : MonoBehaviour
    {
        private static int s_stamp;
        internal int m_ShownStamp;
        internal bool m_ClickOffCloses = true;
        internal event Action m_OnShow;
        public bool isShown { get; private set; }

        public event Action blockerClickedEvent;

        /// <summary>
        /// Animated and moveToCenter are ignored, and the modal becomes active at once, while HMUI
        /// animates the modal in and can move it to the center.
        /// </summary>
        public void Show(bool animated, bool moveToCenter = false, Action finishedCallback = null)
        {
            m_ShownStamp = ++s_stamp;
            isShown = true;
            gameObject.SetActive(true);
            Host.Record($"show modal {name}");
            m_OnShow?.Invoke();
            finishedCallback?.Invoke();
        }

        public void Hide(bool animated, Action finishedCallback = null)
        {
            if (!isShown) { finishedCallback?.Invoke(); return; }
            isShown = false;
            gameObject.SetActive(false);
            Host.Record($"hide modal {name}");
            finishedCallback?.Invoke();
        }

        internal void ClickBlocker()
        {
            blockerClickedEvent?.Invoke();
            if (m_ClickOffCloses) Hide(true);
        }
    }

    public class RangeValuesTextSlider : Selectable
    {
        private float _value;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public int numberOfSteps { get; set; }
        public float value { get => _value; set { _value = Mathf.Clamp(value, minValue, maxValue); valueDidChangeEvent?.Invoke(this, _value); } }
        public event Action<RangeValuesTextSlider, float> valueDidChangeEvent;
    }

    public class TextPageScrollView : MonoBehaviour
    {
        public string text { get; private set; } = "";
        public void SetText(string value) => text = value ?? "";
        /// <summary>
        /// Both page buttons do nothing in this stub, while HMUI's TextPageScrollView scrolls its
        /// text by a page.
        /// </summary>
        public void PageDownButtonPressed() { }
        public void PageUpButtonPressed() { }
    }
}

namespace VRUI
{
    /// <summary>The VRUI-era base of view controllers; HMUI's ViewController carries both activation forms.</summary>
    public class VRUIViewController : HMUI.ViewController { }

    /// <summary>The VRUI-era flow coordinator, with its private three-argument DismissViewController.</summary>
    public abstract class FlowCoordinator : HMUI.FlowCoordinator
    {
        private void DismissViewController(HMUI.ViewController viewController, Action finishedCallback, bool immediately) =>
            DismissViewController(viewController, HMUI.ViewController.AnimationDirection.Horizontal, finishedCallback, immediately);
    }
}

namespace VRUIControls
{
    public class VRGraphicRaycaster : UnityEngine.EventSystems.BaseRaycaster
    {
        private PhysicsRaycasterWithCache _physicsRaycaster;
        internal PhysicsRaycasterWithCache m_PhysicsRaycaster => _physicsRaycaster;
    }

    public class VRPointer : MonoBehaviour { }
}
