/*
 * Builds a Beat Saber menu view for a BELRORIA account with four stacked buttons (view profile,
 * log in, create account, sign out) and a back button. Which account buttons can be clicked
 * depends on whether Plugin.loggedInUser reports an active session. On first activation the
 * controller clones the game's own PlayButton and QuitButton, places each one by anchor fractions,
 * and wires clicks to private sequences that each open their own CustomMenu. The button references
 * and menu controllers are static so the static Successful_Login can reach them, which means
 * DidActivate must have created the buttons before it runs.
 */
using CustomUI.BeatSaber;
using CustomUI.Utilities;
using HMUI;
using IPA.Utilities;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using IPALogger = IPA.Logging.Logger;
using UnityEngine.SceneManagement;
using CalviDor.Firebase;
using TMPro;

namespace CalviDor.YURfitUI
{
    public class YURmainMenu : CustomViewController
    {
        public static RectTransform rect = null;
        /// <summary>
        /// Created in DidActivate with empty text across the top band of the view, x 0.05–0.95 and
        /// y 0.85–1.0.
        /// </summary>
        public static TextMeshProUGUI login_status = null;
        public static bool delSafetyOn = true;
        private Button backButton;
        /// <summary>
        /// Static so Successful_Login, which has no instance, can switch their interactable state.
        /// </summary>
        private static Button BELRORIA_Profile;
        private static Button Login;
        private static Button Create_New_Account;
        private static Button Sign_Out;
        /// <summary>
        /// Shared by the login, sign-up and profile flows, and each of them overwrites it with a
        /// newly created menu.
        /// </summary>
        public static CustomMenu customMenu = null;
        public static BELRORIACentralViewController mainViewController = null;
        public static CustomViewController leftViewController = null;
        public static CustomViewController rightViewController = null;

        protected override void DidActivate(bool firstActivation, ActivationType type)
        {
            // Building the controls only on first activation keeps later activations from stacking
            // duplicate buttons, while base.DidActivate still runs in both branches.
            if (firstActivation == true)
            {
                base.DidActivate(firstActivation, type);

                // Anchors the element to a rectangle given as fractions of its parent and zeroes
                // sizeDelta and anchoredPosition, so the element fills that rectangle exactly.
                // Pivot y is 1, the top edge.
                Action<RectTransform, float, float, float, float, float> assign = delegate (RectTransform rt, float x, float y, float w, float h, float pivotx)
                {
                    rt.anchorMin = new Vector2(x, y);
                    rt.anchorMax = new Vector2(x + w, y + h);
                    rt.pivot = new Vector2(pivotx, 1);
                    rt.sizeDelta = Vector2.zero;
                    rt.anchoredPosition = Vector2.zero;
                };

                login_status = BeatSaberUI.CreateText(rectTransform, "", Vector2.zero);
                login_status.fontSize = 6;
                login_status.alignment = TMPro.TextAlignmentOptions.Center;
                assign.Invoke(login_status.transform as RectTransform, 0.05f, 0.85f, 0.9f, 0.15f, 0f);

                // Clones the first loaded Button named PlayButton. First throws
                // InvalidOperationException if no such button exists. The background is replaced
                // with a sprite made from the black texture and an empty Rect.
                BELRORIA_Profile = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "PlayButton"), base.rectTransform, false);
                BELRORIA_Profile.SetButtonBackground(Sprite.Create(Texture2D.blackTexture, new Rect(), Vector2.zero ));
                // fieldColumnX 0.325 plus width 0.35 gives x 0.325–0.675, centred on 0.5. The rows sit
                // at y 0.75, 0.55, 0.35 and 0.05, each 0.15 high.
                assign.Invoke(BELRORIA_Profile.transform as RectTransform, fieldColumnX, 0.75f, 0.35f, 0.15f, 0);
                BELRORIA_Profile.SetButtonText("View BELRORIA Profile");
                BeatSaberUI.AddHintText(BELRORIA_Profile.transform as RectTransform, "View/ Edit BELRORIA profile");
                BELRORIA_Profile.onClick.AddListener(delegate ()
                {
                    Show_BELRORIA_Profile();

                }); 

                // Same template and styling as the profile button, one row lower.
                Login = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "PlayButton"), base.rectTransform, false);
                Login.SetButtonBackground(Sprite.Create(Texture2D.blackTexture, new Rect(), Vector2.zero));
                assign.Invoke(Login.transform as RectTransform, fieldColumnX, 0.55f, 0.35f, 0.15f, 0);
                Login.SetButtonText("Login to BELRORIA Account");
                BeatSaberUI.AddHintText(Login.transform as RectTransform, "Enter BELRORIA email and password to login to BELRORIA");
                Login.onClick.AddListener(delegate ()
                {
                    Login_sequence();

                });

                Create_New_Account = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "PlayButton"), base.rectTransform, false);
                Create_New_Account.SetButtonBackground(Sprite.Create(Texture2D.blackTexture, new Rect(), Vector2.zero));
                assign.Invoke(Create_New_Account.transform as RectTransform, fieldColumnX, 0.35f, 0.35f, 0.15f, 0);
                Create_New_Account.SetButtonText("Create BELRORIA New Account");
                BeatSaberUI.AddHintText(Create_New_Account.transform as RectTransform, "Create a new BELRORIA account");
                Create_New_Account.onClick.AddListener(delegate ()
                {
                    SignUp_Sequence();

                }); 

                // Bottom row at y 0.05, leaving a gap where a row at 0.15 would sit.
                Sign_Out = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "PlayButton"), base.rectTransform, false);
                Sign_Out.SetButtonBackground(Sprite.Create(Texture2D.blackTexture, new Rect(), Vector2.zero));
                assign.Invoke(Sign_Out.transform as RectTransform, fieldColumnX, 0.05f, 0.35f, 0.15f, 0);
                Sign_Out.SetButtonText("Sign Out");
                BeatSaberUI.AddHintText(Sign_Out.transform as RectTransform, "Sign out of BELRORIA Account");
                Sign_Out.onClick.AddListener(delegate ()
                {
                    SignOut_Sequence();

                }); 
                
                // Runs after all four account buttons exist, so their initial clickable state
                // matches the current session.
                Successful_Login();

                // Cloned from QuitButton instead, and anchored in the bottom-right corner at x
                // 0.75–1.0, y 0.011–0.111.
                backButton = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Button>().First(x => x.name == "QuitButton"), base.rectTransform, false);
                assign.Invoke(backButton.transform as RectTransform, 0.75f, 0.011f, 0.25f, 0.1f, 0);
                backButton.SetButtonText("Back");
                backButton.interactable = true;
                backButton.onClick.AddListener(delegate ()
                {
                    // Invokes the backButtonPressed delegate when the button is clicked.
                    backButtonPressed();
                });

                // Subscribing an empty handler keeps backButtonPressed non-null, so the invocation
                // above cannot throw NullReferenceException when no other handler is attached.
                backButtonPressed += delegate
                {
                };
            }
            else
                base.DidActivate(firstActivation, type);
        }
        /// <summary>
        /// A field initializer runs at construction, so this value is already set when DidActivate
        /// reads it.
        /// </summary>
        private float fieldColumnX = .325f;

        public static void Successful_Login()
        {                
            // With an active session, profile and sign-out are enabled and login and
            // create-account are disabled. Without one, the reverse holds.
            if (Plugin.loggedInUser.isActive())
            {
                BELRORIA_Profile.interactable = true;
                Sign_Out.interactable = true;
                Create_New_Account.interactable = false;
                Login.interactable = false;
            }
            else
            {
                Login.interactable = true;
                Create_New_Account.interactable = true;
                BELRORIA_Profile.interactable = false;
                Sign_Out.interactable = false;
            }
        }

        protected override void DidDeactivate(DeactivationType type)
        {
            base.DidDeactivate(type);
        }

        private void AnonymousLogin_Sequence()
        {
        }

        private void SignOut_Sequence()
        {
            // After signing out, Login is enabled again and the profile button is disabled.
            Plugin.loggedInUser.SignOut();
            BELRORIA_Profile.interactable = false;
            Login.interactable = true;
        }
        private void Login_sequence()
        {
            // Each call builds a new menu and drops the reference to any earlier one held in
            // customMenu.
            customMenu = BeatSaberUI.CreateCustomMenu<CustomMenu>("Login to BELRORIA Account");
            SignUp.BELRORIALoginViewController loginPrompt = BeatSaberUI.CreateViewController<SignUp.BELRORIALoginViewController>();
            customMenu.SetMainViewController(loginPrompt, false);
            customMenu.Present();
        }

        private void LoginUsers(string[] credentials)
        {
            // A new GameObject carrying InitialLogin is created on every attempt and stored in
            // Plugin.fireBase. credentials[0] is passed as the email and credentials[1] as the
            // password, so an array shorter than two throws IndexOutOfRangeException.
            Plugin.fireBase = new GameObject("InitialLogin").AddComponent<InitialLogin>();
            Plugin.fireBase.Login(credentials[0], credentials[1]);
        }

        private void FireBase_LoginFailed()
        {
            // Two prompts, the email first and the password second, matching the indices
            // LoginUsers reads.
            string[] credKey = new string[] { "<size=85%>LOGIN FAILED!!<size=75%> \n Enter BELRORIA Email Again", "<size=85%>LOGIN FAILED!!<size=75%> \n Enter BELRORIA Password Again" };
            // LoginUsers is handed to the keyboard together with the prompts.
            YURfitUserUI.MultiEntryKeyboard(credKey, null, null, null, null, LoginUsers);
        }

        private void SignUp_Sequence()
        {
            // Same pattern as the login flow, but with the agreement view as the main controller.
            customMenu = BeatSaberUI.CreateCustomMenu<CustomMenu>("Sign Up");
            SignUp.YURagreementProgression signup = BeatSaberUI.CreateViewController<SignUp.YURagreementProgression>();
            customMenu.SetMainViewController(signup, false);
            customMenu.Present();
        }

        private void Show_BELRORIA_Profile()
        {
           // Only the static references are cleared here; nothing is destroyed. As a result, the
           // check below always finds customMenu null and a fresh menu is built.
           if(customMenu != null)
            {
                mainViewController = null;
                leftViewController = null;
                rightViewController = null;
                customMenu = null;
            }
           
           if(customMenu == null)
            {
                // If creation throws, the error is printed and customMenu may stay null or be only
                // partly set up.
                try
                {
                    customMenu = BeatSaberUI.CreateCustomMenu<CustomMenu>("<size=70%>BELRORIA <size=100%>Account Options");
                    mainViewController = BeatSaberUI.CreateViewController<BELRORIACentralViewController>();
        
                    leftViewController = BeatSaberUI.CreateViewController<BELRORIALeftViewController>();
        
                    customMenu.SetMainViewController(mainViewController, true);
                    // The left view receives BELRORIALeftViewController.DidActivateLeft as its
                    // activation callback.
                    customMenu.SetLeftViewController(leftViewController, false, BELRORIALeftViewController.DidActivateLeft);
                 
                }
                catch (Exception e)
                {
                    Console.WriteLine("QHAT!? :  " + e);
                }
            }

            try
            {
                // If customMenu is still null because creation failed, the NullReferenceException
                // raised here is caught and printed instead of escaping the click handler.
                customMenu.Present();
               
            } catch (Exception e)
            {
                Console.WriteLine("WOAHT: " + e);
            }
        }
    }
}
