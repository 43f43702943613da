/*
 * Drives a BSML main-menu panel that does two jobs: it lets the player pick an overlay display
 * from a list and then move, rotate, reset or change the visibility of that display, and it
 * handles account login, password reset and external links. Picking a list row stores the chosen
 * group and type. Every adjustment method looks that item up again through OverlayDisplays,
 * changes it and saves its configuration. One increment value sets the step for both the move and
 * rotate buttons. Login runs through Auth with success and failure delegates that Initialize wires
 * up after parsing, and the login modal is opened and closed by emitting parser events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BeatSaberMarkupLanguage.Attributes;
using BeatSaberMarkupLanguage.Components;
using BeatSaberMarkupLanguage.Parser;
using BeatSaberMarkupLanguage.ViewControllers;
using HMUI;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using BELRORIA.Fit;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Unity;
using BELRORIA.UI.ViewControllers;
using static BELRORIA.Fit.Unity.Core;
using static BELRORIA.Fit.Unity.Core.Auth;
using Vector3 = UnityEngine.Vector3;
using TableView = HMUI.TableView;
using Button = UnityEngine.UI.Button;

namespace BELRORIA.UI.BSML
{

    public class BelroriaMainMenuViewController : BSMLViewController
    {
        /// <summary>
        /// Bound to the display list in the markup; Initialize fills it from DisplayItems, and the
        /// reset handlers reselect rows through its table view.
        /// </summary>
        [UIComponent("list2")] public CustomListTableData list;
        /// <summary>
        /// Index of the last selected row, kept so the reset handlers can reselect the same row.
        /// </summary>
        private int _selection;

        #region Movable Bits

        /// <summary>
        /// -1 marks no selection; every handler that needs a display item returns early while
        /// either of these two is negative.
        /// </summary>
        public DisplayItem.DisplayTypes SelectedDisplayType = (DisplayItem.DisplayTypes)(-1);
        public DisplayItem.DisplayGroups SelectedDisplayGroup = (DisplayItem.DisplayGroups)(-1);
        /// <summary>
        /// Rows shown in the list; a row index from SettingsClick is used directly as an index into
        /// this list.
        /// </summary>
        public List<DisplayItemInfo> DisplayItems = DisplayItemInfo.CreateList();

        /// <summary>
        /// Injected by BSML and used to emit the modal open and close events named in the markup.
        /// </summary>
        [UIParams]
        private BSMLParserParams parserParams;

        /// <summary>
        /// Order matters: VisibilityClick steps through these values by incrementing and wraps from
        /// Always back to Hidden.
        /// </summary>
        public enum eVisibility
        {
            Hidden,
            InGame,
            InMenu,
            Always
        }

        private eVisibility _visibilityType = eVisibility.Always;
        /// <summary>
        /// Display text for the visibility button; UpdateVisibleButton rewrites it with spaces, so
        /// it can differ from the enum name.
        /// </summary>
        private string _visibilityStr = eVisibility.Always.ToString();
        /// <summary>
        /// Step size shared by moving and rotating, kept between _minIncrement and _maxIncrement by
        /// the up and down buttons.
        /// </summary>
        private float _increment = 5;
        private float _minIncrement = 1;
        private float _maxIncrement = 25;

        [UIObject("login-container")]
        private GameObject _loginButtonContainer;

        [UIComponent("increment-down")]
        private Button _incrementDown;

        [UIComponent("increment-up")]
        private Button _incrementUp;

        [UIComponent("position-up")]
        private Button _positionUp;

        [UIComponent("position-left")]
        private Button _positionLeft;

        [UIComponent("position-right")]
        private Button _positionRight;

        [UIComponent("position-down")]
        private Button _positionDown;

        [UIComponent("position-forward")]
        private Button _positionForward;

        [UIComponent("position-backward")]
        private Button _positionBackward;

        [UIComponent("rotation-up")]
        private Button _rotationUp;

        [UIComponent("rotation-left")]
        private Button _rotationLeft;

        [UIComponent("rotation-right")]
        private Button _rotationRight;

        [UIComponent("rotation-down")]
        private Button _rotationDown;

        [UIComponent("visibility-button")]
        private Button _visibilityButton;

        [UIComponent("reset-position")]
        private Button _resetPosition;

        [UIComponent("reset-rotation")]
        private Button _resetRotation;

        [UIComponent("anchor-button")]
        private Button _anchorButton;

        [UIComponent("password-entry-button")]
        private Button _passwordEntryButton;

        public string ResourceName => "BELRORIA.UI.XML.MainMenu.bsml";
        public override string Content => BeatSaberMarkupLanguage.Utilities.GetResourceContent(System.Reflection.Assembly.GetExecutingAssembly(), ResourceName);

        [UIAction("disptype-click")]
        private void SettingsClick(TableView tableView, int index)
        {
            // Saved so ResetPosition and ResetRotation can reselect this row afterwards.
            _selection = index;
            Db.Info($"Settings Click index {index}. {DisplayItems.Count} DisplayItems.");

            // The row index maps straight into DisplayItems, so the list data must stay in the
            // same order as this list.
            SelectedDisplayType = DisplayItems[index].displayType;
            SelectedDisplayGroup = DisplayItems[index].displayGroup;
            // Refreshes the visibility label from the saved configuration for the newly chosen
            // item.
            UpdateVisibleButton();
        }


        [UIValue("visibility-type")]
        public string VisibilityType
        {
            get => _visibilityStr;
            set
            {
                this._visibilityStr = value;

               
                // Raises the change for this property so the bound label redraws.
                base.NotifyPropertyChanged();
            }
        }

        [UIValue("increment")]
        public float IncrementText
        {
            get => _increment;
            set
            {
                this._increment = value;
                base.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// The move step is a tenth of the increment: the default 5 moves 0.5 per press, and the
        /// maximum 25 moves 2.5.
        /// </summary>
        private float MoveBy => _increment / 10f;
        /// <summary>
        /// The rotation step uses the increment unchanged, so the default rotates by 5 per press.
        /// </summary>
        private float RotateBy => _increment;

        [UIAction("visibility-click")]
        private void VisibilityClick()
        {
            // Cycles Hidden, InGame, InMenu, Always and back; for example, incrementing from
            // Always leaves the range, so it is reset to Hidden.
            _visibilityType++;
            if (_visibilityType > eVisibility.Always)
            {
                _visibilityType = eVisibility.Hidden;
            }


            if (SelectedDisplayType < 0 || SelectedDisplayGroup < 0) return;

            Db.Info($"Toggle Visiblity for {SelectedDisplayGroup} {SelectedDisplayType} to {_visibilityType.ToString()}");
            var displayItem = OverlayDisplays.Displays.GetDisplayItem(SelectedDisplayGroup, SelectedDisplayType);

            var key = displayItem.GetKeyFromEnumCamel();

            // Stores the new visibility under the item's camel-case key, the same key
            // UpdateVisibleButton reads back.
            Plugin.config.displayTypes[key] = _visibilityType;
            // Shows the display only when the new mode fits the current scene: at the main menu
            // for Always or InMenu, in game for Always or InGame; Hidden matches neither.
            displayItem.Parent.SetActive((Plugin.atMainMenu && (_visibilityType == eVisibility.Always ||
                                                                _visibilityType == eVisibility.InMenu)) ||
                                         (!Plugin.atMainMenu && (_visibilityType == eVisibility.Always ||
                                                                 _visibilityType == eVisibility.InGame)));

            displayItem.SaveConfiguration();
            // Reloads _visibilityType from the config just written and rebuilds the label.
            UpdateVisibleButton();
        }

        [UIAction("reset-position-click")]
        private void ResetPosition()
        {
            if (SelectedDisplayType < 0 || SelectedDisplayGroup < 0 ) return;

            DisplayItem displayItem = OverlayDisplays.Displays.GetDisplayItem(SelectedDisplayGroup, SelectedDisplayType);
            // A fresh PluginConfig supplies the built-in defaults rather than the saved values;
            // the entry holds x, y and z in that order.
            float[] defaultPosition = new Configuration.PluginConfig().displayPositions[displayItem.GetKeyFromEnumCamel()];
            displayItem.SetPosition(new Vector3(defaultPosition[0], defaultPosition[1], defaultPosition[2]));
            displayItem.SaveConfiguration();
            //Reselect this cell to force a reload of the buttons
            list.tableView.SelectCellWithIdx(_selection, true);
        }

        [UIAction("reset-rotation-click")]
        private void ResetRotation()
        {
            if (SelectedDisplayType < 0 || SelectedDisplayGroup < 0 ) return;

            DisplayItem displayItem = OverlayDisplays.Displays.GetDisplayItem(SelectedDisplayGroup, SelectedDisplayType);
            // The default rotation holds four values, used as quaternion x, y, z and w.
            float[] defaultRotation = new Configuration.PluginConfig().displayRotations[displayItem.GetKeyFromEnumCamel()];
            displayItem.SetRotation(new Quaternion(defaultRotation[0], defaultRotation[1], defaultRotation[2], defaultRotation[3]));
            displayItem.SaveConfiguration();
            //Reselect this cell to force a reload of the buttons
            list.tableView.SelectCellWithIdx(_selection, true);
        }

        [UIAction("increment-down")]
        private void DecreaseIncrementValue()
        {
            // Keeps the value at or above the minimum: at 1, the check 1 - 1 = 0 falls below 1, so
            // nothing changes; at 2 it drops to 1.
            if (_increment - 1 >= _minIncrement)
            {
                // Goes through the property setter so the bound increment text updates.
                IncrementText--;
            }
        }

        [UIAction("increment-up")]
        private void IncreaseIncrementValue()
        {
            // Caps the value at the maximum: at 24 it rises to 25, and at 25 the check 26 <= 25
            // fails.
            if (_increment + 1 <= _maxIncrement)
            {
                IncrementText++;
            }
        }

        [UIValue("login-text")]
        public string LoginText => CoreServiceManager.IsLoggedIn ? "Logout" : "Login";

        private string _email = "";

        [UIValue("email")]
        public string Email
        {
            get => _email;
            set
            {
                _email = value;
                base.NotifyPropertyChanged();
            }
        }

        [UIAction("email-enter")]
        private void EmailEnter(string value)
        {
            Email = value;
            // A new email re-enables the reset button and restores its label, undoing the disabled
            // state left by an earlier reset attempt.
            ResetPasswordInteractable = true;
            PasswordResetText = _defaultPasswordResetText;
            // Brings the login form back up once the email has been typed.
            parserParams.EmitEvent("open-login");
        }

        private string _pass = "";

        [UIValue("password")]
        public string Password
        {
            get => _pass;
            set
            {
                _pass = value;
                // Keeps a masked copy of equal length for display; a seven-character password
                // shows as seven asterisks, while the plain value stays in _pass for login.
                CensoredPassword = new StringBuilder().Append('*', _pass.Length).ToString();
                base.NotifyPropertyChanged();
            }
        }

        private string _censoredPassword = "";

        [UIValue("censored-password")]
        public string CensoredPassword
        {
            get => _censoredPassword;
            set
            {
                _censoredPassword = value;
                base.NotifyPropertyChanged();
            }
        }

        [UIAction("password-enter")]
        private void PasswordEnter(string value)
        {
            Password = value;
            parserParams.EmitEvent("open-login");
        }


        /// <summary>
        /// False until the core service has been set up, whatever the manager's login state is.
        /// </summary>
        [UIValue("is-logged-in")] public bool IsLoggedIn => Fit.Unity.Services.UnityCoreService.isSetup && CoreServiceManager.IsLoggedIn;

        private void UpdateVisibleButton()
        {
            // With no selection there is no item whose visibility could be shown.
            if (SelectedDisplayType < 0 || SelectedDisplayGroup < 0) return;

            DisplayItem displayItem = OverlayDisplays.Displays.GetDisplayItem(SelectedDisplayGroup, SelectedDisplayType);
            if (displayItem == null)
            {
                Plugin.Log($"DisplayItem {SelectedDisplayGroup} with type {SelectedDisplayType} doesn't exist!");
                return;
            }

            string displayKey = displayItem.GetKeyFromEnumCamel();
            Plugin.Log($"DisplayItem: {displayKey}");

            // A display with no saved entry is treated as Hidden; this writes straight into
            // _visibilityType, so the next VisibilityClick steps from the loaded value.
            if (!Plugin.config.displayTypes.TryGetValue(displayKey, out _visibilityType))
                _visibilityType = eVisibility.Hidden;

            // Splits the enum name at each capital after the first letter: InGame becomes In Game
            // and InMenu becomes In Menu, while Always and Hidden stay as they are.
            string visibilityAsString = _visibilityType.ToString();
            StringBuilder visibilityWithSpaces = new StringBuilder();
            foreach (char c in visibilityAsString)
            {
                if (char.IsUpper(c) && visibilityWithSpaces.Length > 0)
                {
                    visibilityWithSpaces.Append(' ');
                }

                visibilityWithSpaces.Append(c);
            }

            VisibilityType = visibilityWithSpaces.ToString();
        }

        [UIAction("submit-login")]
        private void SubmitLogin()
        {
            // Auth reports back through the delegates Initialize attached, which run LoginSuccess
            // or LoginFailure.
            Auth.InitiateLogin(_email, _pass, LoginFailureEvent, LoginSuccessEvent);
        }

        [UIAction("login-button-clicked")]
        private void LoginButtonClicked()
        {
            // Compares against the label text: when logged out it opens the modal, and when logged
            // in it logs out.
            if (LoginText == "Login")
            {
                parserParams.EmitEvent("open-login");
            }
            else
            {
                CoreServiceManager.Logout();
                // Raises the change by name so the button label flips back to Login.
                NotifyPropertyChanged("LoginText");
            }
        }

        /// <summary>
        /// Delegates handed to Auth; Initialize attaches LoginSuccess and LoginFailure to them
        /// after each parse.
        /// </summary>
        private Action LoginSuccessEvent;
        private Action<LoginEvent<string>> LoginFailureEvent;
        private const string _defaultSteamText = "BELRORIA global calorie tracker on Steam";

        private string _steamText = _defaultSteamText;

        [UIValue("steam-text")]
        public string SteamText
        {
            get => _steamText;
            set
            {
                _steamText = value;
                base.NotifyPropertyChanged();
            }
        }

        [UIAction("steam-action")]
        private void SteamAction()
        {
            Process.Start("https://store.steampowered.com/app/1188920/BELRORIA/");
            // Swaps the label for five seconds as feedback while the browser starts.
            StartCoroutine(SteamTextCoroutine());
        }

        private IEnumerator SteamTextCoroutine()
        {
            SteamText = "Launching Default Browser";
            yield return new WaitForSeconds(5);
            SteamText = _defaultSteamText;
        }


        private const string _defaultRegistrationText = "Register/View BELRORIA Account";

        private string _registrationText = _defaultRegistrationText;

        [UIValue("registration-text")]
        public string RegistrationText
        {
            get => _registrationText;
            set
            {
                _registrationText = value;
                base.NotifyPropertyChanged();
            }
        }

        [UIAction("register-action")]
        private void RegisterAction()
        {
            Process.Start("https://account.example/");
            StartCoroutine(RegistrationTextCoroutine());
        }

        static string _defaultPasswordResetText = "Reset Password";

        [UIAction("reset-password-click")]
        private void ResetPasswordClick() => StartCoroutine(SendPasswordResetRequest());

        string _passwordResetText = _defaultPasswordResetText;

        [UIValue("password-reset-text")]
        public string PasswordResetText
        {
            get => _passwordResetText;
            set
            {
                _passwordResetText = value;
                base.NotifyPropertyChanged();
            }
        }

        bool _resetPasswordInteractable = true;

        [UIValue("reset-password-interactable")]
        public bool ResetPasswordInteractable
        {
            get => _resetPasswordInteractable;
            set
            {
                _resetPasswordInteractable = value;
                base.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Shape of the JSON error body returned by the identity toolkit endpoint; only
        /// error.message is read.
        /// </summary>
        private class GoogleErrorResponse
        {
            public GoogleError error;
        }

        private class GoogleError
        {
            public int code;
            public string message;
            public object[] errors;
        }
        /// <summary>
        /// Coroutine that asks the identity toolkit to email a password reset link to _email, then
        /// reports the outcome on the reset button.
        /// </summary>
        private IEnumerator SendPasswordResetRequest()
        {
            using UnityWebRequest req = UnityWebRequest.Put("https://www.googleapis.com/identitytoolkit/v3/relyingparty/getOobConfirmationCode?key=API_KEY_PLACEHOLDER", JsonConvert.SerializeObject(new { requestType = "PASSWORD_RESET", email = _email }));
            // UnityWebRequest.Put wraps the JSON body in an upload handler, and changing the
            // method afterwards sends that same body as a POST.
            req.method = "POST";
            req.SetRequestHeader("Content-Type", "application/json");

            // Suspends the coroutine until the request completes.
            yield return req.SendWebRequest();

            // Any status other than 200 is read as an error body, and its message is matched to a
            // short label.
            if (req.responseCode != 200)
            {
                GoogleErrorResponse res = JsonConvert.DeserializeObject<GoogleErrorResponse>(req.downloadHandler.text);
                switch (res.error.message)
                {
                    case "INVALID_EMAIL":
                        PasswordResetText = $"Email Is Invalid!";
                        break;
                    case "MISSING_EMAIL":
                        PasswordResetText = $"Enter An Email!";
                        break;
                    case "EMAIL_NOT_FOUND":
                        PasswordResetText = $"Email Not Found!";
                        break;
                    case "USER_DISABLED":
                        PasswordResetText = "User Disabled!";
                        break;
                    case "RESET_PASSWORD_EXCEED_LIMIT":
                        PasswordResetText = "Reset Limit Reached!";
                        break;
                    default:
                        // Unknown errors are only logged; leaving through yield break skips the
                        // disable step below, so the button stays usable with its old label.
                        Plugin.Log($"An unknown error occurred while sending password reset request! StatusCode: {req.responseCode}, Message: {res.error.message}");
                        yield break;
                }

                // Known errors disable the button until a new email is entered through EmailEnter.
                ResetPasswordInteractable = false;
            }
            else
            {
                Plugin.Log($"Password reset link sent successfully! Response: {req.downloadHandler.text}");
                // Success also disables the button, so repeated presses cannot send more links for
                // the same email.
                ResetPasswordInteractable = false;
                PasswordResetText = "Check BELRORIA Email!";
            }
        }

        private IEnumerator RegistrationTextCoroutine()
        {
            RegistrationText = "Launching Default Browser";
            yield return new WaitForSeconds(5);
            RegistrationText = _defaultRegistrationText;
        }

        private const string _defaultDiscordText = "Join Our Discord Community";

        private string _discordText = _defaultDiscordText;

        [UIValue("discord-text")]
        public string DiscordText
        {
            get => _discordText;
            set
            {
                _discordText = value;
                base.NotifyPropertyChanged();
            }
        }

        [UIAction("discord-action")]
        private void DiscordAction()
        {
            Process.Start("https://community.example/");
            StartCoroutine(DiscordTextCoroutine());
        }

        private IEnumerator DiscordTextCoroutine()
        {
            DiscordText = "Launching Default Browser";
            yield return new WaitForSeconds(5);
            DiscordText = _defaultDiscordText;
        }


        /// <summary>
        /// Logo image; Initialize gives it the texture loaded from embedded resources.
        /// </summary>
        [UIComponent("YURlines")] private RawImage BELRORIALogo;
        [UIComponent("uisettings")] private Button _uiSettings;
        [UIComponent("register")] private Button _register;
        [UIComponent("discord")] private Button _discord;
        [UIComponent("steam")] private Button _steam;

        /// <summary>
        /// Cached logo texture, loaded once and reused if the view is parsed again.
        /// </summary>
        private Texture2D _belroriaTex;

        /// <summary>
        /// Shared by the four rotate buttons: looks up the selected item, applies the euler offset
        /// through the item and saves its configuration.
        /// </summary>
        private void Rotate(Vector3 eulerDelta)
        {
            if (SelectedDisplayType < 0 || SelectedDisplayGroup < 0) return;

            Db.Info($"Rotating {SelectedDisplayGroup} {SelectedDisplayType}");

            DisplayItem displayItem = OverlayDisplays.Displays.GetDisplayItem(SelectedDisplayGroup, SelectedDisplayType);

            displayItem.Rotate(eulerDelta);

            displayItem.SaveConfiguration();
        }

        /// <summary>
        /// Shared by the six move buttons; follows the same lookup, change and save order as
        /// Rotate, with a translation instead.
        /// </summary>
        private void Position(Vector3 Translate)
        {
            if (SelectedDisplayType < 0 || SelectedDisplayGroup < 0) return;

            Db.Info($"Positioning {SelectedDisplayGroup} {SelectedDisplayType}");

            DisplayItem displayItem =
                OverlayDisplays.Displays.GetDisplayItem(SelectedDisplayGroup, SelectedDisplayType);

            displayItem.Translate(Translate);

            displayItem.SaveConfiguration();
        }

        [UIAction("mvup")]
        private void MoveUp()
        {
            // Each move button passes a one-axis offset of MoveBy; with increment 5, this moves up
            // by 0.5 on y.
            Position(new Vector3(0, MoveBy, 0));
        }

        [UIAction("mvdown")]
        private void MoveDown()
        {
            Position(new Vector3(0, -MoveBy, 0));
        }

        [UIAction("mvleft")]
        private void MoveLeft()
        {
            Position(new Vector3(-MoveBy, 0, 0));
        }

        [UIAction("mvright")]
        private void MoveRight()
        {
            Position(new Vector3(MoveBy, 0, 0));
        }

        [UIAction("mvforward")]
        private void MoveForward()
        {
            Position(new Vector3(0, 0, MoveBy));
        }

        [UIAction("mvbackward")]
        private void MoveBackward()
        {
            Position(new Vector3(0, 0, -MoveBy));
        }

        [UIAction("rtup")]
        private void RotateUp()
        {
            // Rotate up and down turn about x, and left and right turn about y; up uses +RotateBy
            // and down uses -RotateBy.
            Rotate(new Vector3(RotateBy, 0, 0));
        }

        [UIAction("rtleft")]
        private void RotateLeft()
        {
            Rotate(new Vector3(0, -RotateBy, 0));
        }

        [UIAction("rtright")]
        private void RotateRight()
        {
            Rotate(new Vector3(0, RotateBy, 0));
        }

        [UIAction("rtdown")]
        private void RotateDown()
        {
            Rotate(new Vector3(-RotateBy, 0, 0));
        }

        #endregion Movable Bits

        /// <summary>
        /// Refreshes only the login label; the passed auth data is not read here.
        /// </summary>
        internal void LoginWithUserAuth(UserAuth e)
        {
            base.NotifyPropertyChanged("LoginText");
        }

        private void LoginSuccess()
        {
            Db.Warning("Login success!");
            parserParams.EmitEvent("close-login");
            base.NotifyPropertyChanged("LoginText");
            // Starts a workout labelled Main Menu on a thread-pool task so login handling does not
            // wait for it.
            Task.Run(() => StartNewWorkout("Main Menu"));
            // Clears the credentials; setting Password through its setter also empties the masked
            // copy.
            Email = "";
            Password = "";
        }

        private void LoginFailure(LoginEvent<string> obj)
        {
            // Emits two events in one string, one to show the error modal and one to close the
            // login modal.
            parserParams.EmitEvent("open-login-error,close-login");
            Logger.log.Warn("Login failure");
            Logger.log.Warn(obj.Source + "\n" + obj.Result);
            base.NotifyPropertyChanged("LoginText");
        }

        /// <summary>
        /// Runs after BSML has parsed the markup, so the bound components and parserParams are
        /// filled in by this point.
        /// </summary>
        [UIAction("#post-parse")]
        public void Initialize()
        {
            #region Logo Stuff

            if (_belroriaTex == null)
            {
                _belroriaTex = Utilities.LoadTextureFromResources("BELRORIA.Resources.Logo.png");
            }

            // A square aspect fitted inside its parent keeps the logo from being stretched.
            var belroriaLogoAspectRatio = BELRORIALogo.gameObject.AddComponent<AspectRatioFitter>();
            belroriaLogoAspectRatio.aspectRatio = 1.0f;
            belroriaLogoAspectRatio.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            BELRORIALogo.texture = _belroriaTex;
            BELRORIALogo.texture.wrapMode = TextureWrapMode.Clamp;
            BELRORIALogo.rectTransform.sizeDelta = new Vector2(20f, 20f);

            #endregion Logo Stuff

            // Removing before adding keeps a single subscription even if Initialize runs again
            // after a re-parse.
            LoginSuccessEvent -= this.LoginSuccess;
            LoginSuccessEvent += this.LoginSuccess;

            LoginFailureEvent -= this.LoginFailure;
            LoginFailureEvent += this.LoginFailure;

            // Sets the horizontal padding inside each button: 4 for the increment buttons, 5 for
            // the two reset buttons and 6 for all others.
            var layoutGroup = _incrementUp.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(4, 4, 0, 0);

            layoutGroup = _incrementDown.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(4, 4, 0, 0);

            layoutGroup = _positionUp.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _positionLeft.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _positionRight.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _positionDown.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _positionForward.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _positionBackward.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _rotationUp.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _rotationLeft.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _rotationRight.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _rotationDown.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _resetPosition.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(5, 5, 0, 0);

            layoutGroup = _resetRotation.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(5, 5, 0, 0);

            layoutGroup = _visibilityButton.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _uiSettings.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _register.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _discord.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            layoutGroup = _steam.GetComponentInChildren<HorizontalLayoutGroup>();
            layoutGroup.padding = new RectOffset(6, 6, 0, 0);

            //Select top cell
            this._selection = 0;

            // Builds the rows from DisplayItems, reloads the table and selects row 0 with the
            // table callback requested, so the first display starts out selected.
            list.data = DisplayItems.ToCustomCellInfo();
            list.tableView.ReloadData();
            list.tableView.SelectCellWithIdx(0, true);
        }
    }
}
