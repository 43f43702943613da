/*
 * Walks the user through three agreement pages before opening the account form. On first
 * activation it starts a chained download of the privacy policy, terms of service and license
 * text, then shows an intro page with Continue and Back. Continue carries one listener at a time,
 * held in unityAction and swapped by each Display_ method. The steps therefore run intro, privacy
 * policy, terms, license, and finally present a custom menu holding BELRORIASignupViewController.
 * Each agreement page disables Continue until the scroll view's page-down button is pressed.
 */
using System;
using System.Linq;
using CustomUI.BeatSaber;
using CustomUI.Settings;
using CustomUI.Utilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Collections;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

namespace CalviDor.YURfitUI.SignUp
{
    public class YURagreementProgression : CustomViewController
    {
        public static RectTransform rect;

        private TextPageScrollView _textPageScrollView;
        private Button backButton;
        private Button continueButton;

        private Button PageDownButton;
        private static SubMenu subMenu;
        /// <summary>
        /// Replaced with a new menu each time the final agreement is accepted.
        /// </summary>
        public static CustomMenu customMenu = null;
        public static BELRORIASignupViewController mainViewController = null;

        /// <summary>
        /// GET_FILE fills these as downloads finish. A page shows whatever its field holds when
        /// that page opens and is not refreshed afterwards, so a slow or failed download leaves
        /// only the heading text.
        /// </summary>
        private string TermsOfService = string.Empty;
        private string PrivacyPolicy = string.Empty;
        private string EndUserLicenseAgreement = string.Empty;


        /// <summary>
        /// Holds the listener currently attached to continueButton. It must still hold the old
        /// delegate when RemoveListener runs, because removal matches that exact delegate.
        /// </summary>
        UnityEngine.Events.UnityAction unityAction = null;
        string initDesc;

        protected override void DidActivate(bool firstActivation, VRUI.VRUIViewController.ActivationType type)
        {
            if (firstActivation)
            {
                try
                {
                    Action<RectTransform, float, float, float, float, float> layoutAction = (RectTransform rt, float x, float y, float w, float h, float pivotx) =>
                    {
                        rt.anchorMin = new Vector2(x, y);
                        rt.anchorMax = new Vector2(x + w, y + h);
                        rt.pivot = new Vector2(pivotx, 1f);
                        rt.sizeDelta = Vector2.zero;
                        rt.anchoredPosition = Vector2.zero;
                    };

                    // Starts the chain only while the privacy policy is still empty. PP's
                    // completion starts TOS, and TOS in turn starts EULA.
                    if (this.PrivacyPolicy == string.Empty) StartCoroutine(GET_FILE(SERVER_FILE.PP));

                    base.DidActivate(firstActivation, type);

                    initDesc = "\n\n\nThe BELRORIA Mobile App requires the creation of a BELRORIA account.\n In order to do that, you will have to read, understand and agree to the following\n Privacy Policy, Terms of Service, and End User License Agreement.\n\nPress Continue";



                    // Clones the first loaded TextPageScrollView named "TextPageScrollView"; if
                    // that template is missing, First throws into the catch below.
                    _textPageScrollView = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<TextPageScrollView>().First((TextPageScrollView x) => x.name == "TextPageScrollView"), this.rectTransform, false);
                    _textPageScrollView.PageDownButtonPressed();
                    // The page-down button is a private field of the scroll view, so it is read by
                    // reflection to attach a listener.
                    Button _pageDownButton = ReflectionUtil.GetPrivateField<Button>(_textPageScrollView, "_pageDownButton");

                    // Pressing page-down is what re-enables Continue after each agreement page
                    // disables it. continueButton is read at click time, so assigning it further
                    // down is enough.
                    _pageDownButton.onClick.AddListener(delegate ()
                    {
                        continueButton.interactable = true;
                    });

                    _textPageScrollView.SetText(initDesc);

                    subMenu = new SubMenu(this.rectTransform);

                    continueButton = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "PlayButton"), this.rectTransform, false);

                    layoutAction(continueButton.transform as RectTransform, 0.75f, 0.011f, 0.25f, 0.1f, 0);
                    continueButton.SetButtonText("Continue");
                    // On the intro page Continue is usable at once; only the agreement pages start
                    // it disabled.
                    continueButton.interactable = true;

                    unityAction = delegate ()
                    {
                        Display_PrivacyPolicy();
                    };
                    continueButton.onClick.AddListener(unityAction);


                    backButton = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "QuitButton"), this.rectTransform, false);

                    layoutAction(backButton.transform as RectTransform, 0.03f, 0.011f, 0.25f, 0.1f, 0);
                    backButton.SetButtonText("Back");
                    backButton.interactable = true;
                    backButton.onClick.AddListener(delegate ()
                    {
                        backButtonPressed();
                    });
                } catch (Exception e)
                {
                    // Failures are only logged. Later activations just call the base method, so
                    // nothing here is retried.
                    Console.WriteLine("ERROR FOUND HERE: " + e);
                }
            }
            else
            {
                base.DidActivate(firstActivation, type);
            }
        }

        private void BELRORIATextPageScrollView_BottomedOut()
        {
            continueButton.interactable = true;
        }
        protected override void DidDeactivate(VRUI.VRUIViewController.DeactivationType type)
        {
            base.DidDeactivate(type);
        }

        /// <summary>
        /// Downloads one document selected by enum value, stores it, then starts the next download
        /// in the order PP, TOS, EULA. Only network errors stop the chain; an HTTP error response
        /// still has its body stored as the document text. Any other enum value requests a
        /// different endpoint, and the switch ignores its response.
        /// </summary>
        private IEnumerator GET_FILE(SERVER_FILE file)
        {
            string url;
            if(file == SERVER_FILE.TOS)
            {
                url = "https://accounts-app.example/Doc/termsofservice.txt";
            } else if (file == SERVER_FILE.PP)
            {
                url = "https://accounts-app.example/Doc/privacypolicy.txt";
            } else if (file == SERVER_FILE.EULA)
            {
                url = "https://accounts-app.example/Doc/enduserlicenseagreement.txt";
            } else
            {
                url = "https://accounts-app.example/api/v1/hidden/running";
            }
            UnityWebRequest uwr = new UnityWebRequest(url, "GET");

            uwr.downloadHandler = new DownloadHandlerBuffer();
            yield return uwr.SendWebRequest();

            if (uwr.isNetworkError)
            {
                Console.WriteLine(("!!!  Error While Sending: " + uwr.error));
            }
            else
            {
                switch (file)
                {
                    case SERVER_FILE.PP:
                        this.PrivacyPolicy = uwr.downloadHandler.text;
                        StartCoroutine(GET_FILE(SERVER_FILE.TOS));
                        break;
                    case SERVER_FILE.TOS:
                        this.TermsOfService = uwr.downloadHandler.text;
                        StartCoroutine(GET_FILE(SERVER_FILE.EULA));
                        break;
                    case SERVER_FILE.EULA:
                        this.EndUserLicenseAgreement = uwr.downloadHandler.text;
                        break;
                }
            }
        }

        private void Display_PrivacyPolicy()
        {
            // Removes the previous listener before unityAction is pointed at the next step.
            // Without this, both listeners would fire on the next press.
            continueButton.onClick.RemoveListener(unityAction);
            _textPageScrollView.SetText("In order to continue, you must read and accept our Privacy Policy. \n\n" + PrivacyPolicy);
            continueButton.SetButtonText("Accept");
            continueButton.interactable = false;

            unityAction = delegate ()
            {
                Display_TermsofService();
            };
            continueButton.onClick.AddListener(unityAction);

            // Back now reads Decline but still just calls backButtonPressed.
            backButton.SetButtonText("Decline");
        }

        private void Display_TermsofService()
        {
            continueButton.onClick.RemoveListener(unityAction);
            _textPageScrollView.SetText("In order to continue, you must read and accept our Terms of Service. \n\n" + TermsOfService);
            continueButton.SetButtonText("Accept");
            continueButton.interactable = false;

            unityAction = delegate ()
            {
                Display_EndUserLicenseAgreement();
            };
            continueButton.onClick.AddListener(unityAction);
        }

        private void Display_EndUserLicenseAgreement()
        {
            continueButton.onClick.RemoveListener(unityAction);
            _textPageScrollView.SetText("In order to continue, you must read and accept our End User License Agreement. \n\n" + EndUserLicenseAgreement);
            continueButton.SetButtonText("Accept");
            continueButton.interactable = false;

            // The final step closes this view first, then builds a fresh custom menu with a new
            // sign-up view controller and presents it.
            unityAction = delegate ()
            {
                Console.WriteLine("Successfully accepted agreements!");
                backButtonPressed();

                customMenu = BeatSaberUI.CreateCustomMenu<CustomMenu>("Create BELRORIA Account");
                BELRORIASignupViewController BELRORIASignupView = BeatSaberUI.CreateViewController<BELRORIASignupViewController>();
                customMenu.SetMainViewController(BELRORIASignupView, false, null, null);
                customMenu.Present();
            };
            continueButton.onClick.AddListener(unityAction);
        }
    }
}
