/*
 * Backs a settings screen whose layout comes from an embedded BSML resource: properties tagged
 * UIValue are read and written by that layout, and each setter raises a change notification so
 * bound widgets refresh. Overlay options are written straight into the shared plugin
 * configuration, saved, and then pushed to the activity overlays. Account handling goes through
 * CoreServiceManager: once the layout is parsed, the controller subscribes to its login-state and
 * user-list events, rebuilds the user table in a coroutine and reshapes the login panel's text and
 * icon. Each login flow (email, browser, shortcode) is handed success and error callbacks that
 * switch modals by emitting parser events. A static pair of methods presents this screen's flow
 * coordinator over whichever coordinator is active and later dismisses it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using BeatSaberMarkupLanguage;
using BeatSaberMarkupLanguage.Attributes;
using BeatSaberMarkupLanguage.Components;
using BeatSaberMarkupLanguage.Parser;
using BeatSaberMarkupLanguage.ViewControllers;
using BS_Utils.Utilities;
using HMUI;
using IPA.Utilities;
using UnityEngine;
using UnityEngine.Networking;
using BELRORIA.Configuration;
using BELRORIA.FlowCoordinators;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using Vector3 = UnityEngine.Vector3;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.Unity;
using BELRORIA.Fit.Unity.Models;
using BELRORIA.Fit.Unity.Utilities;
using FlowCoordinator = HMUI.FlowCoordinator;

namespace BELRORIA.ViewControllers {
	/// <summary>
	/// The one instance is taken from a persistent singleton, and the static presentation and
	/// dismissal methods reach it the same way, so all instance state here lives on that single
	/// object.
	/// </summary>
	public class BELRORIASettingsViewController : BSMLViewController {
		/// <summary>
		/// Filled in by the BSML parser; EmitEvent on it shows and hides the layout's modals, so
		/// every method that emits events depends on parsing having happened first.
		/// </summary>
		[UIParams] internal BSMLParserParams parserParams;

		internal static BELRORIASettingsViewController instance => PersistentSingletonWithRaycast<BELRORIASettingsViewController>.instance;

		/// <summary>
		/// Used only to read the error body of a failed password-reset request.
		/// </summary>
		private static IJsonSerializer _json = new NewtonsoftSerializer();
		/// <summary>
		/// Kept apart from the field so EmailEnter can restore the button label after a reset
		/// attempt has replaced it.
		/// </summary>
		private static string _defaultPasswordResetText = "Reset Password";

		/// <summary>
		/// Choices for the three visibility dropdowns; the enum's Default member is left out, so it
		/// cannot be picked here.
		/// </summary>
		[UIValue("visibility-options")]
		private List<object> _visibilityOptions = new List<object> {
			OverlayVisibilityStates.Always,
			OverlayVisibilityStates.InMenu,
			OverlayVisibilityStates.InGame,
			OverlayVisibilityStates.Never
		};

		/// <summary>
		/// Local record of the last show or hide request; it starts true, so the first toggle hides
		/// the system overlay.
		/// </summary>
		private bool _overlayShown = true;

		private string _selectedUser = "";

		/// <summary>
		/// The layout is read from the assembly's embedded resources each time Content is read.
		/// </summary>
		public override string Content =>
			BeatSaberMarkupLanguage.Utilities.GetResourceContent(Assembly.GetExecutingAssembly(), "BELRORIA.Resources.BSML.Settings.bsml");

		private bool _isLoggedIn;
		private bool _showLoginProviders = true;
		private string _email = "";
		private string _pass = "";
		/// <summary>
		/// Rebuilt by the Password setter as one asterisk per password character.
		/// </summary>
		private string _censoredPassword = "";
		private string _loginIcon = "BELRORIA.fit-BeatSaber-Mod:BELRORIA.Resources.Login.png";
		private string _loginText = "";
		private string _loginHeaderText = "";
		private string _loginDescription = "";
		private string _switchUserText = "";
		private string _passwordResetText = _defaultPasswordResetText;
		private bool _resetPasswordInteractable = true;
		private string _googleLoginText;
		private string _googleLoginButtonText;
		private string _shortcodeLoginText = "Requesting BELRORIA login code...";

		private string _googleUserCode = "";

		/// <summary>
		/// -1 means no row is chosen; SwitchUserClick does nothing while it holds that value.
		/// </summary>
		private int _selectedUserCellIndex = -1;
		/// <summary>
		/// Starts as an empty array, not null, so the Length checks in the derived flags work
		/// before the first user-list update.
		/// </summary>
		private User[] _availableUserList = new User[0];

		/// <summary>
		/// Static so it outlives a single presentation; OnMenuButtonClicked creates it only on
		/// first use.
		/// </summary>
		private static BELRORIASettingsFlowCoordinator _flowCoordinator = null;
		/// <summary>
		/// Remembered so Dismiss returns to the coordinator that this screen was presented from.
		/// </summary>
		private static FlowCoordinator _parentFlowCoordinator = null;

		public void OnAwake() {
		}

		[UIAction("steam-click")]
		void SteamClick() {
			Application.OpenURL("https://links.example/steam");
		}

		[UIAction("google-play-click")]
		void GooglePlayClick() {
			Application.OpenURL("https://play.google.com/store/apps/details?id=com.example.app");
		}

		[UIAction("app-store-click")]
		void AppStoreClick() {
			Application.OpenURL("https://testflight.apple.com/join/TESTFLIGHT_CODE");
		}

		[UIAction("discord-click")]
		void DiscordClick() {
			Application.OpenURL("https://chat.example/");
		}

		[UIAction("sidequest-click")]
		void SideQuestClick() {
			Application.OpenURL("https://links.example/quest");
		}

		[UIAction("webapp-click")]
		void WebAppClick() {
			Application.OpenURL("https://app.fitness.example/");
		}

		[UIAction("toggle-overlay-visibility")]
		void ToggleOverlay() {
			// The local flag is flipped after the call, so it always describes the request just
			// made.
			if (_overlayShown) {
				CoreServiceManager.HideSystemOverlay();
			} else {
				CoreServiceManager.ShowSystemOverlay();
			}

			_overlayShown = !_overlayShown;
		}

		[UIAction("format-visibility")]
		private string FormatVisibility(OverlayVisibilityStates vis) {
			switch (vis) {
				case OverlayVisibilityStates.Always:
				case OverlayVisibilityStates.Never:
					return vis.ToString();
				case OverlayVisibilityStates.InGame:
					return "In Game";
				case OverlayVisibilityStates.InMenu:
					return "In Menu";
				default:
					return "Unknown";
			}
		}

		[UIValue("current-visibility")]
		public OverlayVisibilityStates CurrentVisibility {
			// The getter reads the live configuration so the dropdown shows the saved value; the
			// setter saves to disk before asking the current-activity overlay to reapply its
			// settings.
			get => PluginConfig.Instance.CurrentActivityOverlay.Visibility;
			set {
				PluginConfig.Instance.CurrentActivityOverlay.Visibility = value;
				PluginConfig.Instance.Save();

				ActivityViewController.OnCurrentActivityConfigUpdated();
				NotifyPropertyChanged();
			}
		}

		[UIValue("daily-visibility")]
		public OverlayVisibilityStates DailyVisibility {
			// Same save-then-notify order as CurrentVisibility, but only the daily overlay is
			// told.
			get => PluginConfig.Instance.DailyActivityOverlay.Visibility;
			set {
				PluginConfig.Instance.DailyActivityOverlay.Visibility = value;
				PluginConfig.Instance.Save();

				ActivityViewController.OnDailyActivityConfigUpdated();
				NotifyPropertyChanged();
			}
		}

		[UIValue("level-visibility")]
		public OverlayVisibilityStates LevelVisibility {
			// Same order again; only the level overlay reapplies.
			get => PluginConfig.Instance.LevelOverlay.Visibility;
			set {
				PluginConfig.Instance.LevelOverlay.Visibility = value;
				PluginConfig.Instance.Save();

				ActivityViewController.OnLevelConfigUpdated();
				NotifyPropertyChanged();
			}
		}

		[UIValue("allow-movement-current")]
		public bool AllowMovementCurrent {
			// Options for one overlay always notify that overlay's own hook, so a change here does
			// not touch the daily or level overlays.
			get => PluginConfig.Instance.CurrentActivityOverlay.AllowMovement;
			set {
				PluginConfig.Instance.CurrentActivityOverlay.AllowMovement = value;
				PluginConfig.Instance.Save();

				ActivityViewController.OnCurrentActivityConfigUpdated();
				NotifyPropertyChanged();
			}
		}

		[UIValue("show-time-current")]
		public bool ShowTimeCurrent {
			get => PluginConfig.Instance.CurrentActivityOverlay.ShowTime;
			set {
				PluginConfig.Instance.CurrentActivityOverlay.ShowTime = value;
				PluginConfig.Instance.Save();

				ActivityViewController.OnCurrentActivityConfigUpdated();
				NotifyPropertyChanged();
			}
		}

		[UIValue("allow-movement-daily")]
		public bool AllowMovementDaily {
			get => PluginConfig.Instance.DailyActivityOverlay.AllowMovement;
			set {
				PluginConfig.Instance.DailyActivityOverlay.AllowMovement = value;
				PluginConfig.Instance.Save();

				ActivityViewController.OnDailyActivityConfigUpdated();
				NotifyPropertyChanged();
			}
		}

		[UIValue("allow-movement-level")]
		public bool AllowMovementLevel {
			get => PluginConfig.Instance.LevelOverlay.AllowMovement;
			set {
				PluginConfig.Instance.LevelOverlay.AllowMovement = value;
				PluginConfig.Instance.Save();

				ActivityViewController.OnLevelConfigUpdated();
				NotifyPropertyChanged();
			}
		}

		[UIValue("show-overlay")]
		public bool ShowOverlay {
			// Unlike the per-overlay options, this notifies through the general OnConfigUpdated
			// rather than one overlay's hook.
			get => PluginConfig.Instance.ShowOverlay;
			set {
				PluginConfig.Instance.ShowOverlay = value;
				PluginConfig.Instance.Save();

				ActivityViewController.OnConfigUpdated();
				NotifyPropertyChanged();
			}
		}

		[UIValue("selected-user")]
		public string SelectedUser {
			get => _selectedUser;
			set {
				_selectedUser = value;
				NotifyPropertyChanged();
			}
		}

		[UIAction("format-bool")]
		private string FormatBool(bool value) => value ? "Yes" : "No";

		[UIAction("#post-parse")]
		void PostParse() {
			LoginPostParse();
		}

		[UIValue("is-logged-in")]
		public bool IsLoggedIn {
			get => _isLoggedIn;
			set {
				_isLoggedIn = value;
				NotifyPropertyChanged();
				// NotLoggedIn is derived from the same field and has no setter, so its change is
				// raised here as well.
				NotifyPropertyChanged("NotLoggedIn");
			}
		}

		[UIValue("not-logged-in")]
		public bool NotLoggedIn => !_isLoggedIn;

		[UIValue("user-list-populated")]
		public bool UserListPopulated => _availableUserList.Length != 0;

		[UIValue("user-list-empty")]
		public bool UserListEmpty => _availableUserList.Length == 0;

		[UIValue("multiple-users-logged-in")]
		public bool MultipleUsersLoggedIn => _isLoggedIn && _availableUserList.Length > 1;

		[UIValue("show-login-providers")]
		public bool ShowLoginProviders {
			get => _showLoginProviders;
			set {
				_showLoginProviders = value;
				NotifyPropertyChanged();
				// ShowUserList is the inverse of this flag, so one value decides which of the two
				// panels the layout shows.
				NotifyPropertyChanged("ShowUserList");
			}
		}

		[UIValue("show-user-list")]
		public bool ShowUserList => !_showLoginProviders;

		[UIValue("email")]
		public string Email {
			get => _email;
			set {
				_email = value;
				NotifyPropertyChanged();
			}
		}

		[UIValue("password")]
		public string Password {
			get => _pass;
			set {
				_pass = value;
				// For example, "abc" gives "***"; the censored copy is the one bound for display.
				CensoredPassword = new StringBuilder().Append('*', _pass.Length).ToString();
				NotifyPropertyChanged();
			}
		}

		[UIValue("censored-password")]
		public string CensoredPassword {
			get => _censoredPassword;
			set {
				_censoredPassword = value;
				NotifyPropertyChanged();
			}
		}

		[UIValue("login-icon")]
		public string LoginIcon {
			get => _loginIcon;
			set {
				_loginIcon = value;
				NotifyPropertyChanged();
			}
		}

		[UIValue("login-text")]
		public string LoginText {
			get => _loginText;
			set {
				_loginText = value;
				NotifyPropertyChanged();
			}
		}

		[UIValue("login-header-text")]
		public string LoginHeaderText {
			get => _loginHeaderText;
			set {
				_loginHeaderText = value;
				NotifyPropertyChanged();
			}
		}

		[UIValue("login-description")]
		public string LoginDescription {
			get => _loginDescription;
			set {
				_loginDescription = value;
				NotifyPropertyChanged();
			}
		}

		private int _loginHeight;

		[UIValue("login-height")]
		public int LoginHeight {
			get => _loginHeight;
			set {
				_loginHeight = value;
				NotifyPropertyChanged();
			}
		}

		[UIValue("switch-user-text")]
		public string SwitchUserText {
			get => _switchUserText;
			set {
				_switchUserText = value;
				NotifyPropertyChanged();
			}
		}

		[UIAction("reset-password-click")]
		private void ResetPasswordClick() {
			// The request is a coroutine, so it is run on the shared coroutine starter rather than
			// on this controller.
			PersistentSingleton<SharedCoroutineStarter>.instance.StartCoroutine(SendPasswordResetRequest());
		}

		[UIValue("password-reset-text")]
		public string PasswordResetText {
			get => _passwordResetText;
			set {
				_passwordResetText = value;
				NotifyPropertyChanged();
			}
		}

		[UIValue("reset-password-interactable")]
		public bool ResetPasswordInteractable {
			get => _resetPasswordInteractable;
			set {
				_resetPasswordInteractable = value;
				NotifyPropertyChanged();
			}
		}

		[UIValue("google-login-text")]
		public string GoogleLoginText {
			get => _googleLoginText;
			set {
				_googleLoginText = value;
				NotifyPropertyChanged();
			}
		}

		[UIValue("shortcode-login-text")]
		public string ShortcodeLoginText {
			get => _shortcodeLoginText;
			set {
				_shortcodeLoginText = value;
				NotifyPropertyChanged();
			}
		}

		[UIValue("google-login-button-text")]
		public string GoogleLoginButtonText {
			get => _googleLoginButtonText;
			set {
				_googleLoginButtonText = value;
				NotifyPropertyChanged();
			}
		}

		/// <summary>
		/// Shape of the service's JSON error body; only error.message is read.
		/// </summary>
		private class GoogleErrorResponse {
			public GoogleError error;
		}

		/// <summary>
		/// Sends the entered email to the identity service's password-reset endpoint as a JSON
		/// body. Any status other than 200 counts as failure: known error messages become short
		/// button labels, and any other message is logged with the status code. Both failure and
		/// success disable the button, and only EmailEnter enables it again.
		/// </summary>
		private IEnumerator SendPasswordResetRequest() {
			using (var req = UnityWebRequest.Put(
				       UnityConfig.Resolve("https://www.googleapis.com/identitytoolkit/v3/relyingparty/getOobConfirmationCode?" +
				       "key=API_KEY_PLACEHOLDER"),
				       "{\"requestType\":\"PASSWORD_RESET\",\"email\":\"" + _email + "\"}")) {
				// Put is used because it attaches the string as upload data; switching the method
				// to POST keeps that body.
				req.method = "POST";
				req.SetRequestHeader("Content-Type", "application/json");

				yield return req.SendWebRequest();

				if (req.responseCode != 200) {
					var errResp = _json.DeserializeObject<GoogleErrorResponse>(req.downloadHandler.text);
					// The null-conditional chain lets a body without an error object fall through
					// to the default "Unknown Error" label.
					switch (errResp?.error?.message) {
						case "INVALID_EMAIL":
							PasswordResetText = "Email Is Invalid!";
							break;
						case "MISSING_EMAIL":
							PasswordResetText = "Enter An Email!";
							break;
						case "EMAIL_NOT_FOUND":
							PasswordResetText = "Email Not Found!";
							break;
						case "USER_DISABLED":
							PasswordResetText = "User Disabled!";
							break;
						case "RESET_PASSWORD_EXCEED_LIMIT":
							PasswordResetText = "Reset Limit Reached!";
							break;
						default:
							PasswordResetText = "Unknown Error";
							Plugin.Log("An unknown error occurred while sending password reset request! " +
							           $"StatusCode: {req.responseCode}, Message: {errResp?.error?.message}");

							break;
					}

					// Disabled so the same request is not resent until a new email is entered.
					ResetPasswordInteractable = false;
					yield break;
				}

				Plugin.Log("Password reset link sent successfully! " +
				           $"Response: { req.downloadHandler.text}");

				ResetPasswordInteractable = false;
				PasswordResetText = "Check BELRORIA Email!";
			}
		}

		[UIAction("email-enter")]
		void EmailEnter(string value) {
			Email = value;
			ResetPasswordInteractable = true;
			PasswordResetText = _defaultPasswordResetText;
			parserParams.EmitEvent("show-email-login");
		}

		[UIAction("password-enter")]
		void PasswordEnter(string value) {
			Password = value;
			parserParams.EmitEvent("show-email-login");
		}

		[UIAction("switch-user-click")]
		void SwitchUserClick() {
			if (_selectedUserCellIndex != -1) {
				var user = _availableUserList[_selectedUserCellIndex];
				// Users are matched by LocalId, not by object reference.
				if (user.LocalId == CoreServiceManager.CurrentUser.LocalId) {
					// Toggle logout user
					if (user != User.None && !string.IsNullOrEmpty(user.LocalId)) {
						CoreServiceManager.Logout();
						_selectedUserCellIndex = -1;
					}
				} else {
					CoreServiceManager.SwitchToUser(user);
				}
			}
		}

		[UIAction("email-login-click")]
		void EmailLoginClick() {
			// Sends the stored email and password; LoginSuccess and LoginFailure are run with the
			// result.
			CoreServiceManager.EmailLogin(_email, _pass, LoginSuccess, LoginFailure);
		}

		[UIValue("google-user-code")]
		public string GoogleUserCode {
			get => _googleUserCode;
			set {
				_googleUserCode = value;
				NotifyPropertyChanged();
			}
		}

		[UIAction("hide-google-login")]
		void HideGoogleLogin() {
			if (CoreServiceManager.LoginCancellationToken != null &&
			    !CoreServiceManager.LoginCancellationToken.IsCancellationRequested) {
				Plugin.Log("Cancelling Google login task!");
				CoreServiceManager.LoginCancellationToken.Cancel();
			}

			// Comma-separated names are emitted one after another: every modal is closed first,
			// then the login modal is shown.
			parserParams.EmitEvent("hide-all-modals,show-login");
		}

		/// <summary>
		/// Passed to CoreServiceManager.GoogleLogin as its success callback, alongside
		/// GoogleLoginError.
		/// </summary>
		void GoogleLoginSuccess() {
			Plugin.Log("Success!");
			parserParams.EmitEvent("hide-all-modals,open-google-login-success");
		}

		void GoogleLoginError(string resp) {
			Plugin.Log("Error Resp: " + resp);
			// The message is bound into the error modal before that modal is opened.
			LoginErrorReason = resp;
			parserParams.EmitEvent("hide-all-modals,open-login-error");
		}

		[UIAction("google-login-click")]
		void GoogleLoginClick() {
			CoreServiceManager.GoogleLogin(GoogleLoginSuccess, GoogleLoginError);
		}

		[UIAction("hide-shortcode-login")]
		void HideShortcodeLogin() {
			if (CoreServiceManager.LoginCancellationToken != null &&
			    !CoreServiceManager.LoginCancellationToken.IsCancellationRequested) {
				Plugin.Log("Cancelling Shortcode login task!");
				CoreServiceManager.LoginCancellationToken.Cancel();
			}

			parserParams.EmitEvent("hide-all-modals,show-login");
		}

		void ShortcodeLoginSuccess() {
			Plugin.Log("Success!");
			parserParams.EmitEvent("hide-all-modals,open-shortcode-login-success");
			// Restores the waiting message so the next shortcode attempt starts from it.
			ShortcodeLoginText = "Requesting BELRORIA login code...";
		}

		void ShortcodeLoginError(string resp) {
			Plugin.Log("Error Resp: " + resp);
			LoginErrorReason = resp;
			parserParams.EmitEvent("hide-all-modals,open-login-error");
			ShortcodeLoginText = "Requesting BELRORIA login code...";
		}

		/// <summary>
		/// First callback of the shortcode flow: it shows the verification address and code, then
		/// opens a browser page carrying the code in its query string, resolved through
		/// UnityConfig. The flow then ends in ShortcodeLoginSuccess or ShortcodeLoginError.
		/// </summary>
		void ShortcodeReceived(BELRORIAShortcodeResponse resp) {
			Plugin.Log("Received shortcode resp! " + resp.ShortCode);
			ShortcodeLoginText = "Your Default Web Browser has been launched\n" +
			                     "Once logged in, return to the game\n\n" +
			                     $"Waiting for Login...\n{resp.VerificationURL} | Code: {resp.ShortCode}";
			Application.OpenURL(UnityConfig.Resolve($"https://app.fitness.example/login?switch=1&code={resp.ShortCode}"));
		}

		[UIAction("shortcode-login-click")]
		void ShortcodeLoginClick() {
			CoreServiceManager.ShortcodeLogin(ShortcodeReceived, ShortcodeLoginSuccess, ShortcodeLoginError);
		}

		[UIAction("login-button-click")]
		void LoginButtonClick() {
			if (Plugin.servicesDisabled) {
				parserParams.EmitEvent("hide-all-modals,show-unsupported-error");
				return;
			}
			
			ShowLoginProviders = UserListEmpty;
			// ToggleLoginText is derived from ShowLoginProviders, whose setter does not notify it,
			// so it is raised here.
			NotifyPropertyChanged(nameof(ToggleLoginText));
			parserParams.EmitEvent("hide-all-modals,show-login");
		}

		[UIAction("toggle-switch-users-view")]
		void ToggleSwitchUsersView() {
			ShowLoginProviders = !ShowLoginProviders;
			NotifyPropertyChanged(nameof(ToggleLoginText));
		}

		[UIValue("toggle-login-text")]
		public string ToggleLoginText => ShowLoginProviders ? "Switch User" : "New User";

		void LoginSuccess() {
			// Clearing Password also clears the censored copy through its setter.
			parserParams.EmitEvent("hide-all-modals,show-login");
			Email = "";
			Password = "";
		}

		void LoginFailure(string message) {
			LoginErrorReason = message;
			parserParams.EmitEvent("hide-all-modals,open-login-error");
			Logger.log.Warn("Login failed with error " + message);
		}

		private string _loginErrorReason;

		[UIValue("login-error-reason")]
		public string LoginErrorReason {
			get => _loginErrorReason;
			set {
				_loginErrorReason = value;
				NotifyPropertyChanged();
			}
		}

		/// <summary>
		/// The panel is forced only in two cases: logged out with no accounts shows the providers,
		/// and logged in with accounts shows the user list. Other cases, such as logged out with
		/// accounts still listed, keep the panel already shown. Icon and labels depend only on
		/// whether any account is listed, and SwitchUserText is set only when one is.
		/// </summary>
		private void UpdateLoginUI(bool loggedIn) {
			if (!loggedIn && _availableUserList.Length < 1) {
				ShowLoginProviders = true;
			} else if (loggedIn && _availableUserList.Length >= 1) {
				ShowLoginProviders = false;
			}

			if (UserListPopulated) {
				LoginIcon = "BELRORIA.fit-BeatSaber-Mod:BELRORIA.Resources.Logout.png";
				LoginText = "Switch Users";
				LoginDescription = "Select a user";
				LoginHeight = 60;
				SwitchUserText = "Logout";
			} else {
				LoginIcon = "BELRORIA.fit-BeatSaber-Mod:BELRORIA.Resources.Login.png";
				LoginText = "Login";
				LoginDescription = "Login to BELRORIA account to continue!";
				LoginHeight = 60;
			}

			LoginHeaderText = "BELRORIA Login";
			GoogleLoginText = "A browser window has been launched in your default browser. " +
			                  "After logging in there, return to the game and you will be logged in!\n\n" +
			                  "Don't close this dialog until you have logged in!";
			GoogleLoginButtonText = "Cancel";
			NotifyPropertyChanged(nameof(ToggleLoginText));
		}

		[UIComponent("user-list")]
		CustomListTableData _userList;

		/// <summary>
		/// Fallback avatar, loaded once in LoginPostParse, for rows whose user has no profile
		/// image.
		/// </summary>
		private Texture2D _defaultUserTex;

		/// <summary>
		/// Builds one cell per account, waiting on each profile-image load in turn, so images are
		/// fetched one after another. After the table is reloaded, the visible cells' images are
		/// rescaled, and the current user's row is scrolled to, selected and stored as the chosen
		/// index.
		/// </summary>
		private IEnumerator UpdateUserList() {
			if (UserListEmpty) {
				Plugin.Log("No user is logged in!");
				yield break;
			}

			var currentUserIndex = -1;

			var cells = new List<CustomListTableData.CustomCellInfo>();
			for (var i = 0; i < _availableUserList.Length; i++) {
				var user = _availableUserList[i];
				if (user.LocalId == CoreServiceManager.CurrentUser.LocalId) {
					currentUserIndex = i;
				}

				var texture = _defaultUserTex;
				if (!string.IsNullOrEmpty(user.ProfileImage)) {
					// The texture keeps the default avatar unless the callback assigns a loaded
					// one.
					yield return Utilities.LoadTextureFromUriCached(user.ProfileImage, tex => { texture = tex; });
				}

				// Only the row matched in this same iteration is marked "Logged In"; if the
				// current user is row 1, rows 0 and 2 both read "Not Logged In".
				cells.Add(new CustomListTableData.CustomCellInfo(user.DisplayName,
					currentUserIndex == i ? "Logged In" : "Not Logged In",
					BeatSaberMarkupLanguage.Utilities.LoadSpriteFromTexture(texture, 100f)));
			}

			_userList.data = cells;
			_userList.tableView.ReloadData();

			// Only cells visible after the reload are changed, and their image fields are read by
			// private field name, so this depends on the cell type keeping those names.
			foreach (BSMLBoxTableCell cell in _userList.tableView.visibleCells) {
				var coverImage = cell.GetField<ImageView, BSMLBoxTableCell>("_coverImage");
				coverImage.rectTransform.localScale = new Vector3(0.62f, 0.62f, 0.62f);
				var selectionImage = cell.GetField<ImageView, BSMLBoxTableCell>("_selectionImage");
				selectionImage.rectTransform.localScale = new Vector3(0.62f, 0.62f, 0.62f);
				selectionImage.rectTransform.localPosition = new Vector3(0, 11.7f, 0);
			}

			// When no account matches the current user, nothing is selected and the chosen index
			// keeps its previous value.
			if (currentUserIndex != -1) {
				_userList.tableView.ScrollToCellWithIdx(currentUserIndex, TableView.ScrollPositionType.Center, true);

				_userList.tableView.SelectCellWithIdx(currentUserIndex);
				_selectedUserCellIndex = currentUserIndex;
			}
		}

		private void TableView_cellWasPressedEvent(TableView table, TableCell cell) {
			_selectedUserCellIndex = cell.idx;

			var user = _availableUserList[cell.idx];
			SwitchUserText = user.LocalId == CoreServiceManager.CurrentUser.LocalId ? "Logout" : "Switch";
			_userList.tableView.RefreshCellsContent();
		}

		/// <summary>
		/// Records the chosen row and labels the button "Logout" for the current user and "Switch"
		/// otherwise, matching SwitchUserClick's two branches.
		/// </summary>
		private void TableView_didSelectCellWithIdxEvent(TableView table, int idx) {
			Logger.log.Debug("Table View Did Select Cell With IdxEvent");
			_selectedUserCellIndex = idx;

			var user = _availableUserList[idx];
			SwitchUserText = user.LocalId == CoreServiceManager.CurrentUser.LocalId ? "Logout" : "Switch";
			_userList.tableView.RefreshCellsContent();
		}

		/// <summary>
		/// Replaces the account array, reads the login state again and raises the hand-derived
		/// flags. The table rebuild runs as a coroutine and may finish after UpdateLoginUI has
		/// already set the labels.
		/// </summary>
		void OnUserListUpdated(User[] users) {
			Plugin.Log("OnUserListUpdated!");
			_availableUserList = users;
			IsLoggedIn = CoreServiceManager.IsLoggedIn;

			NotifyPropertyChanged(nameof(MultipleUsersLoggedIn));
			NotifyPropertyChanged(nameof(UserListEmpty));
			NotifyPropertyChanged(nameof(UserListPopulated));

			PersistentSingleton<SharedCoroutineStarter>.instance.StartCoroutine(UpdateUserList());
			UpdateLoginUI(IsLoggedIn);
			// Logs the account count and every account id from CoreServiceManager, not from the
			// array passed in.
			Logger.log.Warn($"{CoreServiceManager.UserAccountList.Length} users are logged in!");
			foreach (var userAccount in CoreServiceManager.UserAccountList) {
				Logger.log.Warn("User: " + userAccount.LocalId);
			}
		}

		/// <summary>
		/// Uses the state passed by the event instead of querying it, and leaves the account array
		/// and table untouched.
		/// </summary>
		void OnLoginStateChanged(bool loggedIn) {
			Plugin.Log("OnLoginStateChanged!");
			IsLoggedIn = loggedIn;
			UpdateLoginUI(loggedIn);
			NotifyPropertyChanged(nameof(MultipleUsersLoggedIn));
		}

		/// <summary>
		/// The null check loads the fallback avatar only once, even if the layout is parsed again.
		/// Removing each handler before adding it keeps a single subscription to the login-state
		/// and user-list events across repeated parses.
		/// </summary>
		void LoginPostParse() {
			if (_defaultUserTex == null) {
				_defaultUserTex = Utilities.LoadTextureFromResources("BELRORIA.Resources.User.png");
			}

			OnUserListUpdated(CoreServiceManager.UserAccountList);
			// Sets the reuse identifier on the list component before the table rebuild started
			// below runs.
			_userList.reuseIdentifier = "BELRORIALevelPackTableCell";
			_userList.tableView.didSelectCellWithIdxEvent += TableView_didSelectCellWithIdxEvent;
			CoreServiceManager.OnLoginStateChanged -= OnLoginStateChanged;
			CoreServiceManager.OnLoginStateChanged += OnLoginStateChanged;
			CoreServiceManager.OnUserListUpdated -= OnUserListUpdated;
			CoreServiceManager.OnUserListUpdated += OnUserListUpdated;
			PersistentSingleton<SharedCoroutineStarter>.instance.StartCoroutine(UpdateUserList());
		}

		/// <summary>
		/// Creates the coordinator on first use only, then presents it over the first activated
		/// FlowCoordinator found; if none is active, nothing is presented and the stored parent is
		/// left unchanged.
		/// </summary>
		public static void OnMenuButtonClicked() {
			if (_flowCoordinator == null) {
				_flowCoordinator = BeatSaberUI.CreateFlowCoordinator<BELRORIASettingsFlowCoordinator>();
				_flowCoordinator.SetMainViewController(PersistentSingletonWithRaycast<BELRORIASettingsViewController>
					.instance);
			}

			// Unity's implicit bool conversion is false both for null and for a destroyed object.
			var activeFlowCoordinator = Resources.FindObjectsOfTypeAll<FlowCoordinator>().Where(f => f.isActivated).FirstOrDefault();
			if (activeFlowCoordinator) {
				_parentFlowCoordinator = activeFlowCoordinator;
				BeatSaberUI.PresentFlowCoordinator(activeFlowCoordinator, _flowCoordinator, null);
			}
		}

		[UIAction("dismiss")]
		public static void Dismiss() {
			if (_flowCoordinator != null) {
				var settingsVC = PersistentSingletonWithRaycast<BELRORIASettingsViewController>.instance;
				if (settingsVC != null) {
					CoreServiceManager.LoginCancellationToken?.Cancel();
					settingsVC.parserParams.EmitEvent("hide-all-modals");
				}

				BeatSaberUI.DismissFlowCoordinator(_parentFlowCoordinator, _flowCoordinator, null);
			}
		}

		/// <summary>
		/// Default is left out of the dropdown options, and FormatVisibility shows "Unknown" for
		/// it.
		/// </summary>
		public enum OverlayVisibilityStates {
			Always,
			InMenu,
			InGame,
			Never,
			Default
		}
	}
}
