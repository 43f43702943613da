/*
 * Builds a login form the first time the view activates: email and password fields, a Submit
 * button and a Back button. Each field is a cloned button that opens the shared on-screen keyboard
 * from YURfitUserUI.DisplayKeyboard. The keyboard writes the typed text back into the email and
 * password fields. Submit stays disabled until both fields hold text. Pressing it starts a
 * Firebase InitialLogin with those two values and then leaves the view the same way Back does.
 */
using CustomUI.BeatSaber;
using CustomUI.Utilities;
using SimpleJSON;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using VRUI;

namespace CalviDor.YURfitUI.SignUp
{
    public class BELRORIALoginViewController : CustomViewController
    {
        public static RectTransform rect;
        private string TermsOfService = String.Empty;
        private string PrivacyPolicy = String.Empty;
        private string EndUserLicenseAgreement = String.Empty;

        TextMeshProUGUI email_label;

        TextMeshProUGUI password_labels;

        Button backButton;
        Button Email_Button;
        Button Password_Button;
        Button Submit_Button;

        /// <summary>
        /// Left anchor shared by the labels and field buttons. With their 0.35 width they span
        /// 0.325 to 0.675, which centres the column horizontally.
        /// </summary>
        float fieldColumnX = 0.325f;
        protected string email = String.Empty;
        protected string password = String.Empty;

        protected override void DidActivate(bool firstActivation, VRUI.VRUIViewController.ActivationType type)
        {
            if (firstActivation)
            {
                try
                {
                    // Base activation runs here only while PrivacyPolicy is still empty. The
                    // layout below is built during the first activation in either case.
                    if (PrivacyPolicy == string.Empty)
                        base.DidActivate(firstActivation, type);


                    // Places an element by anchors: it fills the box from (x, y) to (x + w, y + h)
                    // in parent fractions, pinned at pivot (pivotx, top). For the email label,
                    // 0.325, 0.68, 0.35, 0.15 gives anchors (0.325, 0.68) to (0.675, 0.83).
                    Action<RectTransform, float, float, float, float, float> RectangleSize = delegate (RectTransform rt, float x, float y, float w, float h, float pivotx)
                    {
                        rt.anchorMin = new Vector2(x, y);
                        rt.anchorMax = new Vector2(x + w, y + h);
                        rt.pivot = new Vector2(pivotx, 1f);
                        // Zero size delta and zero position make the element match its anchor box
                        // exactly, so only the anchors decide its size and place.
                        rt.sizeDelta = Vector2.zero;
                        rt.anchoredPosition = Vector2.zero;

                    };

                    email_label = BeatSaberUI.CreateText(rectTransform, "Email", Vector2.zero);
                    email_label.fontSize = 6f;
                    email_label.alignment = TextAlignmentOptions.Center;

                    RectangleSize(email_label.transform as RectTransform, fieldColumnX, .68f, 0.35f, 0.15f, 0f);

                    // Every button is a clone of the first loaded Button named QuitButton. If none
                    // exists, First throws and the catch below logs it, leaving the form partly
                    // built.
                    Email_Button = GameObject.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "QuitButton"), rectTransform, false);
                    RectangleSize((Email_Button).transform as RectTransform, fieldColumnX, .575f, 0.35f, 0.15f, 0f);

                    Email_Button.SetButtonText("");
                    Email_Button.onClick.AddListener(() =>
                    {
                        YURfitUserUI.DisplayKeyboard("Enter BELRORIA Email", this.email, null, (email) =>
                        {
                            Email_Button.SetButtonText(email);
                            this.email = email;
                            // Submit_Button is only assigned further down. That works because this
                            // callback runs after a keyboard entry, once activation has finished.
                            // Submit is enabled as soon as both values are non-empty.
                            if (this.email != string.Empty && this.password != string.Empty)
                            {
                                Submit_Button.interactable = true;
                            }
                        }, null, null, null, false);
                    });


                    password_labels = BeatSaberUI.CreateText(rectTransform, "Password", Vector2.zero);
                    password_labels.fontSize = 6f;
                    password_labels.alignment = TextAlignmentOptions.Center;
                    RectangleSize(password_labels.transform as RectTransform, fieldColumnX, .45f, 0.35f, 0.15f, 0f);

                    Password_Button = GameObject.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "QuitButton"), rectTransform, false);
                    RectangleSize(Password_Button.transform as RectTransform, fieldColumnX, .345f, 0.35f, 0.15f, 0f);

                    Password_Button.SetButtonText("");
                    Password_Button.onClick.AddListener(() =>
                    {
                        YURfitUserUI.DisplayKeyboard("Enter BELRORIA Password", this.password, null, (password) =>
                        {
                            // The button label shows only a mask of the password.
                            Password_Button.SetButtonText(new string('*', password.Length));
                            this.password = password;
                            if (this.email != string.Empty && this.password != string.Empty)
                            {
                                Submit_Button.interactable = true;
                            }
                        }, null, null, null, false);
                    });

                    Submit_Button = GameObject.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "QuitButton"), rectTransform, false);
                    Submit_Button.SetButtonBackground(Sprite.Create(Texture2D.blackTexture, new Rect(), new Vector2(0, 0)));
                    RectangleSize(Submit_Button.transform as RectTransform, fieldColumnX, .05f, 0.35f, 0.15f, 0f);
                    Submit_Button.SetButtonText("Submit");
                    // Starts disabled; only the email and password keyboard callbacks turn it on.
                    Submit_Button.interactable = false;

                    Submit_Button.onClick.AddListener(() =>
                    {
                        // Each submit creates a new InitialLogin object and stores it in
                        // Plugin.fireBase before the login call, so the plugin holds the latest
                        // attempt.
                        Plugin.fireBase = new GameObject("InitialLogin").AddComponent<CalviDor.Firebase.InitialLogin>();
                        Plugin.fireBase.Login(this.email, this.password);
                        YURmainMenu.login_status.text = "Logging in...";
                        this.backButtonPressed();

                    });

                    backButton = GameObject.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "QuitButton"), rectTransform, false);
                    RectangleSize(backButton.transform as RectTransform, .03f, .011f, 0.25f, 0.1f, 0f);
                    backButton.SetButtonText("Back");
                    backButton.interactable = true;

                    backButton.onClick.AddListener(() =>
                    {
                        this.backButtonPressed();

                    });
                }
                catch (Exception e) { Console.WriteLine("ERROR FOUND HERE: " + e); }
            }
            else
            {
                // Later activations only run the base activation; the controls built the first
                // time are kept.
                base.DidActivate(firstActivation, type);
            }
        }
  }

}
