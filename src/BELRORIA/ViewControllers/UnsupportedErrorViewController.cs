/*
 * Shows an error screen by presenting its own flow coordinator over whichever flow coordinator is
 * active, and removes it again when the markup's dismiss action fires. The coordinator and the
 * view are created lazily and kept in static fields, so repeated calls reuse them. The parent it
 * was presented over is remembered for dismissal.
 */
using System.Linq;
using System.Reflection;
using BeatSaberMarkupLanguage;
using BeatSaberMarkupLanguage.Attributes;
using BeatSaberMarkupLanguage.ViewControllers;
using HMUI;
using UnityEngine;
using BELRORIA.FlowCoordinators;

namespace BELRORIA.ViewControllers
{
	public class UnsupportedErrorViewController : BSMLViewController
	{
		public override string Content => BeatSaberMarkupLanguage.Utilities.GetResourceContent(Assembly.GetExecutingAssembly(), _resourceName);

		private const string _resourceName = "BELRORIA.Resources.BSML.UnsupportedError.bsml";

        private static UnsupportedErrorFlowCoordinator _flowCoordinator;
        private static UnsupportedErrorViewController _instance;
        private static FlowCoordinator _parentFlowCoordinator;
        public static void Present()
        {
            if (_flowCoordinator == null)
            {
                _flowCoordinator = BeatSaberUI.CreateFlowCoordinator<UnsupportedErrorFlowCoordinator>();
            }
            if (_instance == null)
            {
                _instance = BeatSaberUI.CreateViewController<UnsupportedErrorViewController>();
                _flowCoordinator.SetMainViewController(_instance);
            }

            // Takes the first activated flow coordinator found; if none is active, nothing is
            // presented and the parent is not recorded.
            var mainFlowCoordinator = Resources.FindObjectsOfTypeAll<FlowCoordinator>().Where(f=>f.isActivated).FirstOrDefault();
            if (mainFlowCoordinator)
            {
                _parentFlowCoordinator = mainFlowCoordinator;
                BeatSaberUI.PresentFlowCoordinator(mainFlowCoordinator, _flowCoordinator, null, ViewController.AnimationDirection.Horizontal, false, false);

            }
        }

        [UIAction("dismiss")]
        public static void Dismiss()
        {
            // Dismisses only when both the coordinator and the view were created by Present, using
            // the parent recorded there.
            if(_instance != null && _flowCoordinator != null)
            {
                BeatSaberUI.DismissFlowCoordinator(_parentFlowCoordinator, _flowCoordinator);
            }
        }
	}
}
