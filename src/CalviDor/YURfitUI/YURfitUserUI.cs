/*
 * Keeps one object alive across scenes that adds a BELRORIA Fit menu button whenever MenuCore
 * loads. It owns one shared on-screen keyboard: DisplayKeyboard builds it once, then only swaps
 * the title, initial value and static callbacks, and refuses while it is open. MultiEntryKeyboard
 * chains that keyboard through several prompts and hands the collected strings to a finishing
 * callback. Login uses this to pass email and password to LoginUsers, which starts a Firebase
 * InitialLogin. A logged-in user instead gets a freshly rebuilt account menu from
 * LoadBELRORIAMenu.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using CalviDor.Firebase;
using CustomUI.BeatSaber;
using CustomUI.Extensions;
using CustomUI.MenuButton;
using CustomUI.Settings;
using TMPro;
using UnityEngine.UI.Extensions;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using VRUI;
using CalviDor.YURfitUI.SignUp;

namespace CalviDor.YURfitUI
{
    /// <summary>
    /// This file should handel the UI on whether or not to create a user account and create an account.
    /// </summary>

    class YURfitUserUI : MonoBehaviour
    {

        #region Variables

        /// <summary>
        /// Static menu and view controllers are shared by all callers. CreateUserAccount and the
        /// menu builders overwrite customMenu, and FireBase_LoggedIn only builds a menu when it is
        /// null.
        /// </summary>
        public static CustomMenu customMenu = null;
        public static BELRORIACentralViewController mainViewController = null;
        public static CustomViewController leftViewController = null;
        public static CustomViewController rightViewController = null;

        YURmainMenu YURmainMenu;

        /// <summary>
        /// Keyboard state is static and shared. The keyboard handlers read these fields when an
        /// event fires, so each DisplayKeyboard call rebinds the same handlers to new callbacks.
        /// </summary>
        private static string _initialValue;
        private static System.Action<string> _textChangedEvent;
        private static System.Action<string> _textEntrySuccessEvent = null;
        private static System.Action _textEntryCancelledEvent = null;
        private static System.Action<string> _successionEvent = null;
        private static System.Action _createBELRORIAAccountEvent;

        private static BELRORIACustomUIKeyboard _keyboard = null;
        private static TMPro.TextMeshProUGUI _inputText = null;
        /// <summary>
        /// True from Present until a button handler closes the keyboard; while it is set,
        /// DisplayKeyboard refuses to open another.
        /// </summary>
        private static bool _isKeyboardOpen = false;
        private static CustomMenu _keyboardMenu = null;

        #endregion

        private static YURfitUserUI _instance = null;

        /// <summary>
        /// Creates the component only once. Awake then records it in _instance, which makes later
        /// calls return early.
        /// </summary>
        internal static void OnLoad()
        {
            if (_instance != null)
            {
                return;
            }
            new GameObject("YURfitUserUI").AddComponent<YURfitUserUI>();
        }

        private void Awake()
        {
            _instance = this;
            Plugin.Log("BELRORIAFit UI Awoke");

            SceneManager.sceneLoaded += SceneManager_sceneLoaded;
            // Kept across scene loads so the sceneLoaded subscription keeps working; OnDestroy
            // removes that subscription.
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= SceneManager_sceneLoaded;
        }

        private void SceneManager_sceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!enabled)
            {
                return;
            }

            // The tutorial scene sets Plugin.safetyEnabled on its first load and returns early
            // while it is already set. Any other scene clears the flag.
            if (scene.name == "TutorialEnvironment")
            {
                if (Plugin.safetyEnabled)
                {
                    return;
                }
                Plugin.safetyEnabled = true;
            }
            else
            {
                Plugin.safetyEnabled = false;
                if (scene.name == "MenuCore" && !Plugin.safetyEnabled)
                {

                    Plugin.Log("Adding Menu Button");
                    // Runs on every MenuCore load, adding the button that opens
                    // BELRORIAMainScreen.
                    MenuButtonUI.AddButton("<size=110%>BELRORIA <size=70%>Fit", "Calorie Tracker settings. \n Check stats for BELRORIA account", BELRORIAMainScreen);
                }
            }

        }

        #region YURfit Settings Options
        /// <summary>
        /// Creates the MenuButton and associates with a menu.
        /// </summary>
        /// 

        private void BELRORIAMainScreen()
        {
            // Each press creates a new menu and YURmainMenu view and replaces the static
            // customMenu.
            customMenu = BeatSaberUI.CreateCustomMenu<CustomMenu>("BELRORIA");

            this.YURmainMenu = BeatSaberUI.CreateViewController<YURmainMenu>();
            customMenu.SetMainViewController(YURmainMenu, false);
            customMenu.Present();
        }


        private void LoadBELRORIAMenu()
        {
            if (Plugin.loggedInUser.isActive())
            {
                // A logged-in user whose user data check fails gets no menu at all.
                if (!Plugin.userData.UserDataCheck())
                {
                    return;
                }
                // Drops any previous menu and controllers, so the block below always builds fresh
                // ones for the current user.
                if (customMenu != null)
                {
                    mainViewController = null;
                    leftViewController = null;
                    rightViewController = null;
                    customMenu = null;
                }
                if (customMenu == null)
                {
                    

                    customMenu = BeatSaberUI.CreateCustomMenu<CustomMenu>("<size=70%>BELRORIA <size=100%>Account Options");
                    
                    mainViewController = BeatSaberUI.CreateViewController<BELRORIACentralViewController>();
                    leftViewController = BeatSaberUI.CreateViewController<BELRORIALeftViewController>();

                    // Errors while attaching the main view are only logged; building continues
                    // with the left view and presentation.
                    try {
                        customMenu.SetMainViewController(mainViewController, true);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("QHAT!? :  " + e);
                    }

                    customMenu.SetLeftViewController(leftViewController, false, BELRORIALeftViewController.DidActivateLeft, null);
                }
                try
                {  customMenu.Present(); }
                catch (Exception e)
                {
                    Console.WriteLine("WOAHT: " + e);
                }
      
            }
            else
            {
                // Not logged in: listens for a failed login so FireBase_LoginFailed can prompt
                // again, then asks for email and then password. The first prompt shows the extra
                // account-creation button.
                InitialLogin.Unsuccessful += FireBase_LoginFailed;

                string[] titles = { "Enter BELRORIA Email", "Enter BELRORIA Password" };
                bool[] extraButtons = { true, false };
                MultiEntryKeyboard(titles, extraButtons, null, null, null, LoginUsers, 6f);
            }
            
        }

        /// <summary>
        /// credentials comes from MultiEntryKeyboard in title order, so index 0 is the email and
        /// index 1 the password. A new InitialLogin object replaces Plugin.fireBase on each
        /// attempt.
        /// </summary>
        public void LoginUsers(string[] credentials)
        {
            Plugin.fireBase = new GameObject("InitialLogin").AddComponent<InitialLogin>();
            Plugin.fireBase.Login(credentials[0], credentials[1]);
        }

        #endregion

        #region Sign Up Account

        public static void CreateUserAccount()
        {

            try
            {
                // Replaces the static customMenu with a Sign Up menu showing
                // YURagreementProgression. Failures are logged and the method still returns
                // normally.
                customMenu = BeatSaberUI.CreateCustomMenu<CustomMenu>("Sign Up");
                var presentViewController = BeatSaberUI.CreateViewController<YURagreementProgression>();
                customMenu.SetMainViewController(presentViewController, false);
                customMenu.Present();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e);
            }

            Console.WriteLine("!!!!    Create New User Account");
            
        }
        public static void ValidateUserInfo(String[] array)
        {

            // A new CreateBELRORIAAccount object is made on every call, even when validation then
            // fails.
            CreateBELRORIAAccount AccountValidation = new GameObject("CreateBELRORIAAccount").AddComponent<CreateBELRORIAAccount>();

            // array[0] must pass IsValidEmail, otherwise nothing is created. All three entries go
            // to CreateNewAccount in order.
            bool validated = AccountValidation.IsValidEmail(array[0]);
            if (validated)
            {
                AccountValidation.CreateNewAccount(array[0], array[1], array[2]);
            }

        }
        public static void ChangedInput(string value)
        {
           Console.WriteLine("!!!!   Value being Altered: " + value);
        }

        #endregion

        #region UI Entry Methods




        /// <summary>
        /// Walks through titles one keyboard at a time, with the closure keeping entries and index.
        /// Index starts at -1, and each OK stores the entry at the current index and moves on. With
        /// two titles, the first call moves to 0 and shows title 0. OK stores entries[0] and shows
        /// title 1. The next OK stores entries[1], index becomes 2, FinishedSuccession gets the
        /// array and index resets to -1. displayExtraButton needs an entry per title.
        /// </summary>
        public static void MultiEntryKeyboard(String[] titles, bool[] displayExtraButton, System.Action<string> TextChangedResponseEvent = null, System.Action<string> SuccessResponseEvent = null, System.Action FailResponseEvent = null, System.Action<string[]> FinishedSuccession = null, float TitlefontSize = 6f)
        {
            string[] entries = null;
            int index = -1;
            System.Action<string> SendingNextEntryMethodCall = null;
            SendingNextEntryMethodCall = delegate (string entry)
            {
                
 

                // The guard skips storing on the starting call, when index is -1.
                if (index >= 0 && index < titles.Length)
                {
                    entries[index] = entry;
                }
                index++;


                if (index >= titles.Length)
                {
                    if (FinishedSuccession != null)
                    {
                        FinishedSuccession(entries);
                    }
                    index = -1;

                }
                else
                {

                    // The next prompt reuses this delegate as its succession callback and
                    // CreateUserAccount as the extra-button action. An index past the end of
                    // displayExtraButton throws and is only logged, which ends the chain.
                    try
                    {
                        
                        Console.WriteLine(displayExtraButton[index]);
                        //Passes the value back here between screens
                        YURfitUserUI.DisplayKeyboard(titles[index], String.Empty, null, null, null, SendingNextEntryMethodCall, YURfitUserUI.CreateUserAccount, displayExtraButton[index], TitlefontSize);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Exception Here: " + e);
                    }
                }
            };
            bool stater = true;
            entries = new string[titles.Length];

            index = -1;

            if (stater)
            {
                stater = false;
                // The starting call passes an empty string that is not stored; it only advances
                // index to 0 and opens the first prompt.
                SendingNextEntryMethodCall(String.Empty);
            }
        }
        /// <summary>
        /// Displays the keyboard.
        /// </summary>
        /// <param name="title">The title of the keyboard.</param>
        /// <param name="initialValue">The default prefilled text of the entry field.</param>
        /// <param name="TextChangedEvent">The event to call whenever the entry field text changes. (specifically, when the enter, delete, or any character key is pressed).</param>
        /// <param name="TextEntrySuccessEvent">The event to call when the OK button is pressed.</param>
        /// <param name="TextEntryCancelledEvent">The event to call when the cancel button is pressed.</param>
        /// <returns>true if the keyboard was displayed successfully.</returns>
        /// 
        public static bool DisplayKeyboard(string title, string initialValue, System.Action<string> TextChangedEvent = null,
                                       System.Action<string> TextEntrySuccessEvent = null, System.Action TextEntryCancelledEvent = null, System.Action<string> SuccessionEvent = null,
                                       System.Action CreateBELRORIAAccountEvent = null, bool extraButton=false, float fontSize = 6f)
        {
            // Only one keyboard at a time: returns false, without changing the stored callbacks,
            // while one is open.
            if (_isKeyboardOpen)
            {
                return false;
            }

            // The menu and keyboard are built once and then reused. The extraButton and fontSize
            // captured here come from the call that created the menu, so later calls cannot change
            // them.
            if (_keyboardMenu == null)
            {
                _keyboardMenu = BeatSaberUI.CreateCustomMenu<CustomMenu>(title);
                
                var mainViewController = BeatSaberUI.CreateViewController<CustomViewController>();
                _keyboardMenu.SetMainViewController(mainViewController, false, (firstActivation, type) =>
                {
                    if (firstActivation)
                    {
                        //This creates the keyboard
                        GameObject keyboardGo =
                            GameObject.Instantiate(
                                Resources.FindObjectsOfTypeAll<UIKeyboard>().First(x => x.name != "BELRORIACustomUIKeyboard"),
                                mainViewController.rectTransform, false).gameObject;
                        // The cloned keyboard loses its UIKeyboard component, and
                        // BELRORIACustomUIKeyboard is attached to the same object in its place.
                        GameObject.Destroy(keyboardGo.GetComponent<UIKeyboard>());

                        _keyboard = BELRORIACustomUIKeyboard.Attach(keyboardGo, true, true, true, null, extraButton, "Create BELRORIA Account", -17f, 30f, 14.5f, 2.8f);

                        _inputText = BeatSaberUI.CreateText(mainViewController.rectTransform, String.Empty, new Vector2(0f, 22f));
                        _inputText.alignment = TextAlignmentOptions.Center;
                        _inputText.fontSize = fontSize;

                        _keyboard.createBelroriaAccountPressedEvent += delegate
                        {
                            if (_createBELRORIAAccountEvent != null)

                            {
                                // The keyboard is marked closed and dismissed before the account
                                // callback runs; the text is cleared in either case.
                                _isKeyboardOpen = false;
                                _keyboardMenu.Dismiss(true);
                                _createBELRORIAAccountEvent();
                                _inputText.text = String.Empty;
                            }
                            _inputText.text = String.Empty;
                            _isKeyboardOpen = false;

                        };

                        //What to do whenever the Ok button is pressed (enter button).
                        _keyboard.okButtonWasPressedEvent += delegate
                        {
                            if (_textEntrySuccessEvent != null)
                            {
                                _textEntrySuccessEvent(_inputText.text);
                            }

                            // Turned off before any next prompt opens, so a reused keyboard starts
                            // with OK disabled until a key is typed or an initial value is loaded.
                            _keyboard.OkButtonInteractivity = false;

                            if (_successionEvent != null)
                            {
                                
                                // The flag is cleared before the succession callback runs. In
                                // MultiEntryKeyboard that callback opens the next prompt through
                                // DisplayKeyboard, which would refuse while the flag is set.
                                _keyboardMenu.Dismiss(true);
                                _isKeyboardOpen = false;
                                _successionEvent(_inputText.text);

                            }
                            else
                                _keyboardMenu.Dismiss();

                            _inputText.text = String.Empty;
                            _isKeyboardOpen = false;




                        };

                        //What to do whenever the Cancel button is pressed.
                        _keyboard.cancelButtonWasPressedEvent += delegate
                        {
                            if (_textEntryCancelledEvent != null)
                            {
                                _textEntryCancelledEvent();
                            }
                            // Cancel clears the text and closes without calling any succession
                            // callback, so a MultiEntryKeyboard chain stops at this prompt and its
                            // finishing callback never runs.
                            _inputText.text = String.Empty;
                            _keyboard.OkButtonInteractivity = false;

                            _keyboardMenu.Dismiss();
                            _isKeyboardOpen = false;
                            
                        };

                        //What to do whenever a text character key is pressed.
                        _keyboard.textKeyWasPressedEvent += delegate (char key)
                        {
                            //Where the string value is value is added to the input text
                            _inputText.text += key;

                            if (_textChangedEvent != null)
                            {
                                _textChangedEvent(_inputText.text);
                            }

                            // Any typed character makes the text non-empty, so OK is enabled after
                            // each key press.
                            if (_inputText.text.Length > 0)
                            {
                                //Activates the Enter Button OKButton, without it will always be disabled after beginning
                                _keyboard.OkButtonInteractivity = true;
                            }
                        };

                        //What to do whenever the Delete button is pressed.
                        _keyboard.deleteButtonWasPressedEvent += delegate
                        {
                            if (_inputText.text.Length > 0)
                            {
                                // Removes the last character, for example ab becomes a. On empty
                                // text nothing changes and no change callback runs.
                                _inputText.text = _inputText.text.Substring(0, _inputText.text.Length - 1);

                                if (_textChangedEvent != null)
                                {
                                    _textChangedEvent(_inputText.text);
                                }
                            }

                            //Disables the Enter button OKButton, without it will always be active after use
                            if (_inputText.text.Length == 0)
                            {
                                _keyboard.OkButtonInteractivity = false;
                            }
                        };

                    }
                    //Sets the input text to the initial value; the Ok button is enabled only if it is not empty
                    _inputText.text = _initialValue;
                    // The fields below are set before Present, so this activation code sees the
                    // current call's _initialValue.
                    _keyboard.OkButtonInteractivity = (_inputText.text.Length > 0);
                }, null);
            }

            //Entering title, and inializing the initial value. The system.Action<string>, are used for multitudinal keayboard entries
            _keyboardMenu.title = title ?? String.Empty;
            // A null title or initial value becomes an empty string. Every callback is replaced,
            // so nulls here clear callbacks left over from the previous prompt.
            _initialValue = initialValue ?? String.Empty;
            _textChangedEvent = TextChangedEvent;
            _textEntrySuccessEvent = TextEntrySuccessEvent;
            _textEntryCancelledEvent = TextEntryCancelledEvent;
            _successionEvent = SuccessionEvent;
            _createBELRORIAAccountEvent = CreateBELRORIAAccountEvent;

            _keyboardMenu.Present();
            _isKeyboardOpen = true;

            return true;
        }
        #endregion

        #region Local Methods

        /// <summary>
        /// Events for logging in or failing
        /// </summary>
        private void FireBase_LoggedIn()
        {
            // Builds the account menu only when no menu is stored; an existing customMenu, such as
            // the main BELRORIA one, prevents it.
            if (customMenu == null)
            {
                LoadBELRORIAMenu();
            }

        }
        private void FireBase_LoginFailed()
        {
            // Repeats the same two-prompt login with failure titles and routes the result to
            // LoginUsers again.
            string[] titles = { "<size=85%>LOGIN FAILED!!<size=75%> \n Enter BELRORIA Email Again", "<size=85%>LOGIN FAILED!!<size=75%> \n Enter BELRORIA Password Again" };
            bool[] extraButtons = { true, false };
            MultiEntryKeyboard(titles, extraButtons, null, null, null, LoginUsers, 6f);
        }
        #endregion

    }
}
