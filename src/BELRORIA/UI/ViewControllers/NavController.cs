/*
 * Navigation controller that adds a back button the first time it is activated into the hierarchy;
 * pressing the button raises DidFinishEvent for its subscribers.
 */
using System;
using HMUI;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BELRORIA.UI.ViewControllers
{
    public class NavController : NavigationController
    {
        Button _backButton;
        public event Action DidFinishEvent;

        protected override void DidActivate(bool firstActivation, ActivationType activationType)
        {
            if (firstActivation && activationType == ActivationType.AddedToHierarchy)
            {
                _backButton = CustomUI.BeatSaber.BeatSaberUI.CreateBackButton(this.rectTransform, DidFinishEvent.Invoke);
            }
        }
    }
}
