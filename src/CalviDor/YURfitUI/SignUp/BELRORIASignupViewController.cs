/*
 * Builds a sign-up form of three fields and a submit button, then hands the values to
 * CreateBELRORIAAccount. Each field is a cloned button that opens an on-screen keyboard. Its
 * callback writes the entered text onto the button, stores it in email, password or firstLastName,
 * and enables Submit_Button once all three are non-empty. Submit checks the email, starts the
 * request on a new component and closes the view, so the outcome appears later in
 * YURmainMenu.login_status.
 */
using System;
using System.Linq;
using CustomUI.BeatSaber;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using CalviDor.YURfitUI;

namespace CalviDor.YURfitUI.SignUp
{
    public class BELRORIASignupViewController : CustomViewController
    {
        private TextMeshProUGUI label_email;
        private Button backButton;
        private Button Email_Button;

        private TextMeshProUGUI label_password;
        private Button Password_Button;

        private TextMeshProUGUI label_name;
        private Button Name_Button;

        private Button Submit_Button;

        /// <summary>
        /// This is the left anchor shared by every field and the submit button. With width 0.35 the
        /// column spans 0.325 to 0.675, which centers it on the parent.
        /// </summary>
        private float fieldColumnX = 0.325f;

        /// <summary>
        /// An empty string means nothing has been entered yet; the submit check compares each of
        /// these against string.Empty.
        /// </summary>
        protected string email = string.Empty;
        protected string password = string.Empty;
        protected string firstLastName = string.Empty;
        protected override void DidActivate(bool firstActivation, VRUI.VRUIViewController.ActivationType type)
        {
            // Controls are created only on the first activation; later activations just call the
            // base method and build nothing.
            if (firstActivation)
            {
                try
                {
                    base.DidActivate(firstActivation, type);

                    // Places a rect by anchors given as fractions of the parent, spanning x to x+w
                    // horizontally and y to y+h vertically. The size delta is zero, so the rect
                    // fills exactly that box, and the pivot sits at its top. The email label, for
                    // example, gets anchors (0.325, 0.8) to (0.675, 0.95).
                    Action < RectTransform, float, float, float, float, float> layoutAction = (RectTransform rt, float x, float y, float w, float h, float pivotx) =>
                    {
                        rt.anchorMin = new Vector2(x, y);
                        rt.anchorMax = new Vector2(x + w, y + h);
                        rt.pivot = new Vector2(pivotx, 1f);
                        rt.sizeDelta = Vector2.zero;
                        rt.anchoredPosition = Vector2.zero;
                    };

                    label_email = BeatSaberUI.CreateText(rectTransform, "Email", Vector2.zero);
                    label_email.fontSize = 6f;
                    label_email.alignment = TextAlignmentOptions.Center;

                    layoutAction(label_email.transform as RectTransform, fieldColumnX, 0.8f, 0.35f, 0.15f, 0);

                    // Clones the first loaded Button named "QuitButton" as a template. If none
                    // exists, First throws and the catch below logs it, leaving the form only
                    // partly built.
                    Email_Button = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "QuitButton"), this.rectTransform, false);

                    layoutAction(Email_Button.transform as RectTransform, fieldColumnX, 0.7f, 0.35f, 0.15f, 0);
                    Email_Button.SetButtonText("");
                    Email_Button.onClick.AddListener(delegate ()
                    {
                        YURfitUserUI.DisplayKeyboard("Enter BELRORIA Email", this.email, null, delegate (string email)
                        {
                            Email_Button.SetButtonText(email);
                            this.email = email;
                            // The same three-way check appears in each field callback, so Submit
                            // becomes usable after whichever field is filled last. These callbacks
                            // only ever set interactable to true; the false value comes from
                            // creation below.
                            if(this.email != string.Empty && this.password != string.Empty && firstLastName != string.Empty)
                            {
                                Submit_Button.interactable = true;
                            }
                        }, null, null, null, false, 6f);
                    });

                    label_password = BeatSaberUI.CreateText(rectTransform, "Password", Vector2.zero);
                    label_password.fontSize = 6f;
                    label_password.alignment = TextAlignmentOptions.Center;

                    layoutAction(label_password.transform as RectTransform, fieldColumnX, 0.55f, 0.35f, 0.15f, 0);

                    Password_Button = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "QuitButton"), this.rectTransform, false);

                    layoutAction(Password_Button.transform as RectTransform, fieldColumnX, 0.45f, 0.35f, 0.15f, 0);
                    Password_Button.SetButtonText("");
                    Password_Button.onClick.AddListener(delegate ()
                    {
                        YURfitUserUI.DisplayKeyboard("Enter BELRORIA Password", this.password, null, delegate (string password)
                        {
                            // The password is shown masked on the button.
                            Password_Button.SetButtonText(new string('*', password.Length));
                            this.password = password;
                            if (this.email != string.Empty && this.password != string.Empty && firstLastName != string.Empty)
                            {
                                Submit_Button.interactable = true;
                            }
                        }, null, null, null, false, 6f);
                    });

                    // The label says Username, but the value is kept in firstLastName and sent as
                    // the account's displayName.
                    label_name = BeatSaberUI.CreateText(rectTransform, "Username", Vector2.zero);
                    label_name.fontSize = 6f;
                    label_name.alignment = TextAlignmentOptions.Center;

                    layoutAction(label_name.transform as RectTransform, fieldColumnX, 0.3f, 0.35f, 0.15f, 0);

                    Name_Button = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "QuitButton"), this.rectTransform, false);

                    layoutAction(Name_Button.transform as RectTransform, fieldColumnX, 0.2f, 0.35f, 0.15f, 0);
                    Name_Button.SetButtonText("");
                    Name_Button.onClick.AddListener(delegate ()
                    {
                        YURfitUserUI.DisplayKeyboard("Enter BELRORIA Name", firstLastName, null, delegate (string name)
                        {
                            Name_Button.SetButtonText(name);
                            firstLastName = name;
                            if (this.email != string.Empty && this.password != string.Empty && firstLastName != string.Empty)
                            {
                                Submit_Button.interactable = true;
                            }
                        }, null, null, null, false, 6f);
                    });

                    // Cloned from "PlayButton" rather than "QuitButton". It stays non-interactable
                    // until all three fields hold text.
                    Submit_Button = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "PlayButton"), this.rectTransform, false);
                    Submit_Button.SetButtonBackground(Sprite.Create(Texture2D.blackTexture, new Rect(), Vector2.zero));
                    layoutAction(Submit_Button.transform as RectTransform, fieldColumnX, 0.05f, 0.35f, 0.15f, 0);
                    Submit_Button.SetButtonText("Create Account");
                    Submit_Button.interactable = false;

                    Submit_Button.onClick.AddListener(delegate ()
                    {
                        // Each press creates a new GameObject with its own CreateBELRORIAAccount
                        // component, and that component runs the request coroutine.
                        var CreateBELRORIAAccount = new UnityEngine.GameObject("CreateBELRORIAAccount").AddComponent<CalviDor.Firebase.CreateBELRORIAAccount>();
                        var email_good = CreateBELRORIAAccount.IsValidEmail(this.email);
                        if (email_good)
                        {
                            CreateBELRORIAAccount.CreateNewAccount(this.email, this.password, firstLastName);
                            YURmainMenu.login_status.text = "Atempting to Create BELRORIA Account...";
                        } else
                        {
                            // No request is sent when IsValidEmail rejects the address; only the
                            // status text changes, and the view still closes below.
                            YURmainMenu.login_status.text = "Invalid Email. If this is a mistake, visit https://support.example";
                        }
                        // Runs right after the request coroutine starts, so the view can close
                        // before the response arrives. The status text is updated later by
                        // CreateBELRORIAAccount.
                        backButtonPressed();
                    });


                    // Back sits at the bottom-left, outside the field column, with anchors (0.03,
                    // 0.011) to (0.28, 0.111).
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
                    // Any failure while building, such as a missing template button, is only
                    // logged. base.DidActivate has already run, so the view shows whatever
                    // controls were made before the error.
                    Console.WriteLine("ERROR FOUND HERE: " + e);
                }
            }
            else
            {
                base.DidActivate(firstActivation, type);
            }
        }


        /// <summary>
        /// Adds nothing to the base deactivation, and the stored field values are not cleared here.
        /// </summary>
        protected override void DidDeactivate(VRUI.VRUIViewController.DeactivationType type)
        {
            base.DidDeactivate(type);
        }
    }
}
