/*
 * Runs the login screen. Two buttons open an on-screen keyboard, and what the user types is kept
 * in private fields. A submit button passes both values to Auth.InitiateLogin, along with a
 * failure callback and a success callback. Each button's child image named "Glow" shows the state:
 * white after entry, green on submit, and red when a failure is tied to that field. On success, or
 * from the back button, DidFinishEvent dismisses this view through the mod settings flow
 * coordinator.
 */
using BeatSaberMarkupLanguage;
using BeatSaberMarkupLanguage.ViewControllers;
using BS_Utils.Utilities;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BeatSaberMarkupLanguage.Attributes;
using TMPro;
using UnityEngine.Networking;
using static BELRORIA.Fit.Unity.Core;
using CustomKeyboard = CustomUI.BeatSaber.BeatSaberUI;
using static BELRORIA.Fit.Unity.Core.Auth;
using UnityEngine.Events;

namespace BELRORIA.UI.ViewControllers
{
    public class BelroriaLoginViewController : BSMLResourceViewController
    {
        public override string ResourceName => "BELRORIA.UI.XML.LoginView.bsml";

        private UnityEngine.UI.Button BackButton;
        public event Action DidFinishEvent;
        /// <summary>
        /// BSML binds these to the elements with matching ids in the layout resource.
        /// </summary>
        [UIComponent("email_in")] UnityEngine.UI.Button BTN_Email;
        [UIComponent("pass_in")] UnityEngine.UI.Button BTN_Pass;
        [UIComponent("submit")] UnityEngine.UI.Button BTN_Submit;
        [UIComponent("create")] UnityEngine.UI.Button BTN_CreateAccount;

        /// <summary>
        /// These hold the latest keyboard input. Both start empty, so submitting before typing
        /// sends two empty strings.
        /// </summary>
        private string EMAIL = "";
        private string PASS = "";

        protected override void DidActivate(bool firstActivation, VRUI.VRUIViewController.ActivationType type)
        {
                base.DidActivate(firstActivation, type);
                // Wiring happens only on first activation, so listeners are not added again each
                // time the view reopens.
                if (firstActivation)
                {

                    // Dismissal searches all loaded FlowCoordinator objects for one with this type
                    // name and calls its DismissViewController by reflection. First requires at
                    // least one match.
                    DidFinishEvent += () =>
                    {
                        ReflectionUtil.InvokeMethod(Resources.FindObjectsOfTypeAll<VRUI.FlowCoordinator>().First(x => x.GetType().Name == "ModSettingsFlowCoordinator"),
                            "DismissViewController",
                            new object[] { this, null, false });
                    };
                    
                    // This must follow the subscription above. DidFinishEvent.Invoke is evaluated
                    // here, so a null event would throw. The back button also keeps the delegate
                    // as it stands now, so handlers added later are not part of it.
                    BackButton = CustomUI.BeatSaber.BeatSaberUI.CreateBackButton(rectTransform, DidFinishEvent.Invoke);

                    BTN_Email.gameObject.GetComponentInChildren<TMP_Text>().fontStyle = FontStyles.Normal;
                    BTN_Email.onClick.AddListener(() =>
                    {
                        CustomKeyboard.DisplayKeyboard("BELRORIA - Email", EMAIL, null, (email) =>
                        {
                            EMAIL = email;
                            // White marks the field as edited and clears any green or red left
                            // from an earlier submit or failure.
                            BTN_Email.gameObject.GetComponentsInChildren<Image>().FirstOrDefault(x => x.gameObject.name == "Glow").color = Color.white;
                            BTN_Email.SetButtonText(EMAIL);
                        }, null);
                    });

                    BTN_Pass.gameObject.GetComponentInChildren<TMP_Text>().fontStyle = FontStyles.Normal;
                    BTN_Pass.onClick.AddListener(() =>
                    {
                        CustomKeyboard.DisplayKeyboard("BELRORIA - Password", PASS, null, (pass) =>
                        {
                            PASS = pass;
                            BTN_Pass.gameObject.GetComponentsInChildren<Image>().FirstOrDefault(x => x.gameObject.name == "Glow").color = Color.white;
                            // The button shows one asterisk per character, so a 6-character
                            // password appears as six asterisks. The real value stays in PASS.
                            BTN_Pass.SetButtonText(new string('*', PASS.Length));
                        }, null);
                    });

                    BTN_Submit.onClick.AddListener(() =>
                    {
                        Db.Log("Submit login button clicked");
                        // Green marks both fields as sent while the login is pending. A later
                        // failure may turn one of them red.
                        BTN_Email.gameObject.GetComponentsInChildren<Image>().FirstOrDefault(x => x.gameObject.name == "Glow").color = Color.green;
                        BTN_Pass.gameObject.GetComponentsInChildren<Image>().FirstOrDefault(x => x.gameObject.name == "Glow").color = Color.green;
                        Auth.InitiateLogin(EMAIL, PASS, LoginFailure, LoginSuccess);
                    });

                    BTN_CreateAccount.onClick.AddListener(() =>
                    {
                        Application.OpenURL("https://signup.example/");
                    });
                }
        }

        void LoginSuccess()
        {
            Db.Warning("Login success!");
            DidFinishEvent?.Invoke();
        }

        /// <summary>
        /// Only the Email, Password and BadRequest sources change the UI, and BadRequest also marks
        /// the password field. Unauthorized, Connection and any other source are only logged.
        /// </summary>
        void LoginFailure(LoginEvent<string> obj)
        {
            Logger.log.Warn("Login failure");
            Logger.log.Warn($"{obj.Source}\n{obj.Result}");
            switch (obj.Source)
            {
                case LoginEvent<string>.Sources.Email:
                    BTN_Email.gameObject.GetComponentsInChildren<Image>().FirstOrDefault(x => x.gameObject.name == "Glow").color = Color.red;
                    break;
                case LoginEvent<string>.Sources.Password:
                    BTN_Pass.gameObject.GetComponentsInChildren<Image>().FirstOrDefault(x => x.gameObject.name == "Glow").color = Color.red;
                    break;
                case LoginEvent<string>.Sources.BadRequest:
                    BTN_Pass.gameObject.GetComponentsInChildren<Image>().FirstOrDefault(x => x.gameObject.name == "Glow").color = Color.red;
                    break;
                case LoginEvent<string>.Sources.Unauthorized:
                case LoginEvent<string>.Sources.Connection:
                default:
                    break;
            }
        }
    }
}
