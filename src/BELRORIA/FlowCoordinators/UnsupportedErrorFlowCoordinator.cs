/*
 * Flow that shows a given view under the title "BELRORIA Mod Disabled". The title is set only on
 * the first activation, and later activations keep it.
 */
using HMUI;

namespace BELRORIA.FlowCoordinators
{
    public class UnsupportedErrorFlowCoordinator : FlowCoordinator
    {
        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            if (firstActivation == true)
            {
                SetTitle("BELRORIA Mod Disabled", ViewController.AnimationType.In);
            }
        }

        internal void SetMainViewController(ViewController viewController)
        {
            ProvideInitialViewControllers(viewController, null, null, null, null);
        }
    }
}
