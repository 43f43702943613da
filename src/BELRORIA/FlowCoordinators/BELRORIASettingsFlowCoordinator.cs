/*
 * Flow for the settings screen. Each activation sets the title and shows the back button. Leaving
 * the flow asks open modals to close through the settings view's parser, and pressing back
 * dismisses the settings view.
 */
using HMUI;
using BELRORIA.ViewControllers;

namespace BELRORIA.FlowCoordinators
{
    public class BELRORIASettingsFlowCoordinator : FlowCoordinator
    {
        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            SetTitle("BELRORIA.fit Settings", ViewController.AnimationType.In);
            showBackButton = true;
        }

        protected override void DidDeactivate(bool removedFromHierarchy, bool screenSystemDisabling)
        {
            base.DidDeactivate(removedFromHierarchy, screenSystemDisabling);
            // Emitted after the base deactivation, so modals opened on the settings view are told
            // to close when the flow is left.
            BELRORIASettingsViewController.instance.parserParams.EmitEvent("hide-all-modals");
        }

        protected override void BackButtonWasPressed(ViewController topViewController)
        {
            base.BackButtonWasPressed(topViewController);
            BELRORIASettingsViewController.Dismiss();
        }


        internal void SetMainViewController(ViewController viewController)
        {
            // Only the main view is given; the other view slots stay empty.
            ProvideInitialViewControllers(viewController, null, null, null, null);
        }

    }
}
