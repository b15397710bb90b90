/*
 * WPF screens and one dialog for the account and settings flows: copying a URL, changing the
 * signed-in user's password, resetting a forgotten password with an emailed code, picking a
 * language, and logging in. The account pages share one pattern. A busy flag blocks a second
 * click. Input checks stop at the first failure and move focus to the bad field. The button is
 * swapped to a loading indicator around an awaited VPNApp.AccountManager call. IsLoaded is checked
 * after the await in case the page was left, and a finally block restores the button. Any failure
 * that does not return early falls through to a generic error dialog.
 */
namespace VPN.SharedUI
{
    using System;
    using VPN.API;
    using VPN.Core;
    using VPN.Resources;

    internal sealed partial class CopyURLDialog : System.Windows.Window
    {
        public string URL { get; set; }

        /// <summary>
        /// An empty or null message leaves the text block's XAML content in place, while the URL is
        /// always stored and shown.
        /// </summary>
        public CopyURLDialog(string message, string url)
        {
            this.InitializeComponent();

            if (!string.IsNullOrEmpty(message))
            {
                TextBlock_Message.Text = message;
            }

            // The copy handler reads the URL property, not the text block, so setting URL later
            // changes what is copied but not what is displayed.
            this.URL = url;
            TextBlock_URL.Text = URL;
        }

        private void Button_CopyURL_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Copies the URL without closing the dialog; only the cancel button closes it.
            System.Windows.Clipboard.SetText(this.URL);
        }

        private void Button_Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Setting Owner before ShowDialog ties the modal dialog to the given window, and
        /// ShowDialog blocks the caller until the dialog is closed.
        /// </summary>
        public static void Show(System.Windows.Window owner, string text, string url)
        {
            var dialog = new CopyURLDialog(text, url);
            dialog.Owner = owner;
            dialog.ShowDialog();
        }
    }
}

namespace VPN.SharedUI
{
    using System;
    using VPN.API;
    using VPN.Core;
    using VPN.Resources;

    /// <summary>
    /// Interaction logic for ChangeMyPasswordScreen.xaml
    /// </summary>
    public sealed partial class ChangeMyPasswordScreen : System.Windows.Controls.Page
    {
        /// <summary>
        /// True only while a password change request is in flight; it blocks re-entry from repeated
        /// clicks.
        /// </summary>
        bool isChanging = false;

        public ChangeMyPasswordScreen()
        {
            this.InitializeComponent();
            this.Loaded += this.ChangeMyPasswordScreen_Loaded;
        }

        private void ChangeMyPasswordScreen_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.PasswordBox.Focus();
        }

        private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.NavigationService.GoBack();
        }

        private async void ChangePasswordButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.isChanging) { return; }

            // Both fields are trimmed before checking, so the minimum length counts only the inner
            // characters; for example "  abc12  " becomes "abc12", whose length of 5 fails the
            // six-character check.
            var password = this.PasswordBox.Password.Trim();
            if (string.IsNullOrEmpty(password))
            {
                this.PasswordBox.Focus();
                return;
            }

            if (password.Length < 6)
            {
                VPNApp.ShowErrorDialog(Strings.CommonMinimumPasswordLengthErrorDialogText);
                this.PasswordBox.Focus();
                return;
            }

            var confirmPassword = this.ConfirmPasswordBox.Password.Trim();
            if (string.IsNullOrEmpty(confirmPassword))
            {
                this.ConfirmPasswordBox.Focus();
                return;
            }

            if (password != confirmPassword)
            {
                VPNApp.ShowErrorDialog(Strings.CommonPasswordsDoNotMatchErrorDialogText);
                return;
            }

            // From here until the finally block the page is in its busy state, and the button is
            // disabled as well as guarded by the flag.
            this.isChanging = true;
            this.ChangePasswordButton.IsEnabled = false;
            this.ChangePasswordButtonLabel.Visibility = System.Windows.Visibility.Hidden;
            this.ChangePasswordButtonLoadingIndicator.Visibility = System.Windows.Visibility.Visible;

            try
            {
                var success = await VPNApp.AccountManager.ChangeMyPassword(password);
                // A return inside the try still runs the finally block, so the flag and button are
                // reset even when the page is no longer loaded.
                if (this.IsLoaded == false) { return; } // check if user already leave this screen while we are calling the API

                // On success the page navigates back and returns. A false result skips this
                // branch, passes through finally, and reaches the generic failure dialog below, as
                // does any caught exception.
                if (success)
                {
                    this.NavigationService.GoBack();
                    return;
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
            finally
            {
                this.isChanging = false;
                this.ChangePasswordButton.IsEnabled = true;
                this.ChangePasswordButtonLabel.Visibility = System.Windows.Visibility.Visible;
                this.ChangePasswordButtonLoadingIndicator.Visibility = System.Windows.Visibility.Hidden;
            }

            // error found
            VPNApp.ShowErrorDialog(Strings.ForgotPasswordScreenFailedToChangeErrorDialogText);
        }
    }
}

namespace VPN.SharedUI
{
    using System;
    using VPN.API;
    using VPN.Core;
    using VPN.Resources;

    /// <summary>
    /// Interaction logic for ForgotPasswordScreen.xaml
    /// </summary>
    public sealed partial class ForgotPasswordScreen : System.Windows.Controls.Page
    {
        /// <summary>
        /// Seconds left before another code may be sent. It is zero when no cooldown is running,
        /// and the send handler refuses while it is above zero.
        /// </summary>
        int SendCodeCooldownInSec;
        /// <summary>
        /// Created fresh for each cooldown and set to null when the cooldown ends.
        /// </summary>
        System.Windows.Threading.DispatcherTimer SendCodeTimer;
        /// <summary>
        /// True only while the send request is in flight. It is separate from the cooldown, which
        /// starts only after a successful send.
        /// </summary>
        bool IsSendingCode = false;

        bool isChanging = false;

        public ForgotPasswordScreen()
        {
            this.InitializeComponent();
            this.Loaded += this.ForgotPasswordScreen_Loaded;
        }

        private void ForgotPasswordScreen_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.EmailBox.Focus();
        }

        private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.NavigationService.GoBack();
        }

        private async void SendCodeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (IsSendingCode) return;
            if (SendCodeCooldownInSec > 0) return;

            var email = this.EmailBox.Text.Trim();
            // Addresses longer than 256 characters are rejected silently by refocusing, with no
            // dialog, the same as an empty field.
            if (string.IsNullOrEmpty(email) || email.Length > 256)
            {
                this.EmailBox.Focus();
                return;
            }

            if (!InputValidator.IsValidEmail(email))
            {
                VPNApp.ShowErrorDialog(Strings.CommonEmailIsInvalidErrorDialogText);
                this.EmailBox.Focus();
                return;
            }

            this.IsSendingCode = true;
            this.SendCodeButtonLabel.Visibility = System.Windows.Visibility.Hidden;
            this.SendCodeButtonLoadingIndicator.Visibility = System.Windows.Visibility.Visible;
            // Any previously typed code is cleared before a new one is requested, so an old code
            // is not submitted with the new request.
            this.VerificationCodeBox.Text = "";

            try
            {
                var success = await VPNApp.AccountManager.SendPasswordResetCode(email);
                // Returning here still runs finally, but no cooldown starts and no dialog is
                // shown.
                if (this.IsLoaded == false) { return; } // check if user already leave this screen while we are calling the API

                if (success)
                {
                    StartSendCodeTimer();
                    VPNApp.ShowSuccessDialog(Strings.CommonVerificationCodeSentDialogText);
                    return;
                }
            }
            catch (ApiException ex)
            {
                // Every failure is logged with the email attached. Only the TooManyRequests code
                // gets its own dialog and returns; other API errors fall through to the generic
                // send failure dialog.
                ExceptionManager.CaptureExceptionWithExtraData(ex, new { Email = email });
                if (ex.ErrorCode == "TooManyRequests")
                {
                    VPNApp.ShowErrorDialog(Strings.CommonFailedToSendVerificationCodeNeedToWaitDialogText);
                    return;
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureExceptionWithExtraData(ex, new { Email = email });
            }
            finally
            {
                this.IsSendingCode = false;
                this.SendCodeButtonLabel.Visibility = System.Windows.Visibility.Visible;
                this.SendCodeButtonLoadingIndicator.Visibility = System.Windows.Visibility.Hidden;
            }

            // error found
            VPNApp.ShowErrorDialog(Strings.CommonFailedToSendVerificationCodeDialogText);
        }

        /// <summary>
        /// Starts a 60-second cooldown ticking once per second on the UI thread, so the tick
        /// handler can touch controls directly.
        /// </summary>
        private void StartSendCodeTimer()
        {
            SendCodeCooldownInSec = 60;

            SendCodeTimer = new System.Windows.Threading.DispatcherTimer();
            SendCodeTimer.Tick += SendCodeTimer_Tick;
            SendCodeTimer.Interval = new TimeSpan(0, 0, 1);
            SendCodeTimer.Start();
        }

        /// <summary>
        /// Trace from 60: the first tick, one second in, shows 59 and disables the button, and the
        /// sixtieth tick shows 0. The sixty-first tick sees a value below 1, restores the plain
        /// label, stops the timer and re-enables the button. The button stays enabled for the first
        /// second, but the cooldown check in the send handler already refuses clicks then.
        /// </summary>
        private void SendCodeTimer_Tick(object sender, EventArgs e)
        {
            if(SendCodeCooldownInSec < 1)
            {
                // Clamps to zero so the send handler's cooldown check passes again.
                SendCodeCooldownInSec = 0;
                this.SendCodeButtonLabel.Text = Strings.CommonSendVerificationCodeButtonTitle;
                StopSendCodeTimer();
                this.SendCodeButton.IsEnabled = true;
            }
            else
            {
                SendCodeCooldownInSec--;
                this.SendCodeButtonLabel.Text = string.Format(Strings.CommonSendVerificationCodeButtonTitleTemplate, SendCodeCooldownInSec);
                this.SendCodeButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Setting the field to null after stopping drops the only reference this page keeps to the
        /// finished timer; a new one is made by the next successful send.
        /// </summary>
        private void StopSendCodeTimer()
        {
            SendCodeTimer.Stop();
            SendCodeTimer = null;
        }

        /// <summary>
        /// Every step runs in order and each check stops at the first failure: email, code,
        /// password length, then confirmation. An ApiException with a known error code shows its own
        /// dialog and returns. Any other failure, thrown or not, reaches the end and gets the
        /// generic failure dialog.
        /// </summary>
        private async void ChangePasswordButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.isChanging) { return; }

            var email = this.EmailBox.Text.Trim();
            if (string.IsNullOrEmpty(email) || email.Length > 256)
            {
                this.EmailBox.Focus();
                return;
            }

            if (!InputValidator.IsValidEmail(email))
            {
                VPNApp.ShowErrorDialog(Strings.CommonEmailIsInvalidErrorDialogText);
                this.EmailBox.Focus();
                return;
            }

            var verificationCode = this.VerificationCodeBox.Text.Trim();
            if (string.IsNullOrEmpty(verificationCode))
            {
                this.VerificationCodeBox.Focus();
                return;
            }

            var password = this.PasswordBox.Password.Trim();
            if (string.IsNullOrEmpty(password))
            {
                this.PasswordBox.Focus();
                return;
            }

            if (password.Length < 6)
            {
                VPNApp.ShowErrorDialog(Strings.CommonMinimumPasswordLengthErrorDialogText);
                this.PasswordBox.Focus();
                return;
            }

            var confirmPassword = this.ConfirmPasswordBox.Password.Trim();
            if (string.IsNullOrEmpty(confirmPassword))
            {
                this.ConfirmPasswordBox.Focus();
                return;
            }

            if (password != confirmPassword)
            {
                VPNApp.ShowErrorDialog(Strings.CommonPasswordsDoNotMatchErrorDialogText);
                return;
            }

            this.isChanging = true;
            this.ChangePasswordButton.IsEnabled = false;
            this.ChangePasswordButtonLabel.Visibility = System.Windows.Visibility.Hidden;
            this.ChangePasswordButtonLoadingIndicator.Visibility = System.Windows.Visibility.Visible;

            try
            {
                // Sends the emailed code together with the new password; the email is trimmed and
                // format-checked above, like the other fields.
                var success = await VPNApp.AccountManager.ChangePassword(email, verificationCode, password);
                if (this.IsLoaded == false) { return; } // check if user already leave this screen while we are calling the API

                if (success)
                {
                    // After a successful reset the page logs in with the new password. Either
                    // result of that attempt ends the flow: the main screen on success, the login
                    // screen otherwise.
                    try
                    {
                        var loginSuccess = await VPNApp.AccountManager.Login(email, password);
                        if (this.IsLoaded == false) { return; } // check if user already leave this screen while we are calling the API

                        if (loginSuccess)
                        {
                            this.NavigationService.Navigate(new Uri("Screens/MainScreen.xaml", UriKind.Relative));
                            return;
                        }
                    }
                    catch (Exception)
                    {

                    }

                    NavigationService.Navigate(new Uri("Screens/LoginScreen.xaml", UriKind.Relative));
                    return;
                }
            }
            catch (ApiException ex)
            {
                ExceptionManager.CaptureException(ex);

                // Only these two codes focus a specific field and return. Any other API error code
                // leaves the switch and falls through to the generic failure dialog after finally.
                switch (ex.ErrorCode)
                {
                    case "AccountNotFound":
                        VPNApp.ShowErrorDialog(Strings.CommonAccountNotFoundErrorDialogText);
                        this.EmailBox.Focus();
                        return;

                    case "InvalidVerificationCode":
                        VPNApp.ShowErrorDialog(Strings.CommonVerificationCodeIsInvalidErrorDialogText);
                        this.VerificationCodeBox.Focus();
                        return;
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
            finally
            {
                this.isChanging = false;
                this.ChangePasswordButton.IsEnabled = true;
                this.ChangePasswordButtonLabel.Visibility = System.Windows.Visibility.Visible;
                this.ChangePasswordButtonLoadingIndicator.Visibility = System.Windows.Visibility.Hidden;
            }

            // error found
            VPNApp.ShowErrorDialog(Strings.ForgotPasswordScreenFailedToChangeErrorDialogText);
        }

        private void LoginHyperlink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Screens/LoginScreen.xaml", UriKind.Relative));
        }
    }
}

namespace VPN.SharedUI
{
    using System;
    using System.Collections.Generic;
    using VPN.Core;
    using VPN.Resources;

    /// <summary>
    /// Interaction logic for LanguageListScreen.xaml
    /// </summary>
    public sealed partial class LanguageListScreen : System.Windows.Controls.Page
    {
        /// <summary>
        /// Set on mouse-up after a selection and cleared on the next mouse-down, so it marks a
        /// press that directly follows a handled click.
        /// </summary>
        bool preventDoubleClick = false;

        public LanguageListScreen()
        {
            this.InitializeComponent();
            this.Loaded += this.LanguageListScreen_Loaded;
        }

        private void LanguageListScreen_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            BindItems();
        }

        private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.NavigationService.GoBack();
        }

        /// <summary>
        /// Rebuilt on every Loaded event from the stored language code, so the checked row always
        /// reflects the current setting.
        /// </summary>
        void BindItems()
        {
            var languageCode = VPNApp.SettingsManager.LanguageCode;

            // The system default row has a null country code, which gives it the none.png flag,
            // and an empty language code. It is selected when the stored code is null or empty, so
            // picking it passes an empty code to SelectLanguage.
            var items = new List<LanguageListItem>()
            {
                new LanguageListItem("Windows display language", "System Default", null, "", string.IsNullOrEmpty(languageCode)),
                new LanguageListItem("Simplified Chinese", "简体中文", "cn", "zh-CN", (languageCode == "zh-CN")),
                new LanguageListItem("Traditional Chinese", "繁體中文", "cn", "zh-TW", (languageCode == "zh-TW")),
                new LanguageListItem("Japanese", "にほんご", "jp", "ja-JP", (languageCode == "ja-JP")),
                new LanguageListItem("Korean", "한국어", "kr", "ko-KR", (languageCode == "ko-KR")),
                new LanguageListItem("English", "English", "us", "en-US", (languageCode == "en-US")),
                new LanguageListItem("Russian", "Русский", "ru", "ru-RU", (languageCode == "ru-RU")),
            };

            this.ItemListView.ItemsSource = items;
        }

        public class LanguageListItem
        {
            public string EnglishName { get; set; }
            public string NativeName { get; set; }
            public string CountryCode { get; set; }
            public string LanguageCode { get; set; }
            public bool IsSelected { get; set; }
            /// <summary>
            /// Builds a pack URI into the VPN.Resources assembly's Countries folder; for example,
            /// country code "jp" gives ".../Countries/jp.png", and a null or empty code gives
            /// ".../Countries/none.png".
            /// </summary>
            public string FlagUrl
            {
                get
                {
                    string flagFileName;
                    if (string.IsNullOrEmpty(this.CountryCode))
                    {
                        flagFileName = "none.png";
                    }
                    else
                    {
                        flagFileName = string.Format("{0}.png", this.CountryCode);
                    }

                    return string.Format("pack://application:,,,/VPN.Resources;component/Countries/{0}", flagFileName);
                }
            }

            public LanguageListItem(string englishName, string nativeName, string countryCode, string languageCode, bool isSelected)
            {
                this.EnglishName = englishName;
                this.NativeName = nativeName;
                this.CountryCode = countryCode;
                this.LanguageCode = languageCode;
                this.IsSelected = isSelected;
            }
        }

        private void ItemListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SelectItem(e);
        }

        private void ItemListView_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marks the press handled when it is the second press of a double click that follows a
            // mouse-up, or any third or later press. The flag is then cleared for the next press
            // either way.
            if ((this.preventDoubleClick && e.ClickCount >= 2) || e.ClickCount > 2)
            {
                e.Handled = true;
            }

            this.preventDoubleClick = false;
        }

        private void ItemListView_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Selection happens on mouse-up, so a single click chooses a language; the flag then
            // lets the following mouse-down suppress a double-click press.
            this.preventDoubleClick = true;
            SelectItem(e);
        }

        /// <summary>
        /// Finds the clicked row through the DataContext of the element that received the mouse
        /// event. Clicks that land on nothing bound to a LanguageListItem do nothing.
        /// </summary>
        void SelectItem(System.Windows.RoutedEventArgs e)
        {
            if (e != null && e.OriginalSource != null)
            {
                var fe = e.OriginalSource as System.Windows.FrameworkElement;
                if (fe != null)
                {
                    var item = fe.DataContext as LanguageListItem;
                    if (item != null)
                    {
                        // Applies the choice and leaves the page at once. The list is not rebound
                        // here, because the page reloads when it is shown again.
                        VPNApp.SelectLanguage(item.LanguageCode);

                        NavigationService.GoBack();
                    }
                }
            }
        }
    }
}

namespace VPN.SharedUI
{
    using System;
    using VPN.API;
    using VPN.Core;
    using VPN.Resources;

    /// <summary>
    /// Interaction logic for LoginScreen.xaml
    /// </summary>
    public sealed partial class LoginScreen : System.Windows.Controls.Page
    {
        /// <summary>
        /// True while a login is in progress. It is set and cleared only through SetDisabledState
        /// and SetEnabledState.
        /// </summary>
        bool isLogging = false;

        public LoginScreen()
        {
            this.InitializeComponent();
            this.Loaded += this.LoginScreen_Loaded;
            this.KeyDown += this.LoginScreen_KeyDown;
        }

        private void LoginScreen_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.EmailBox.Focus();
        }

        private void LoginScreen_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key.Enter and Key.Return share one enum value in WPF, so this amounts to a single
            // key check. Pressing Enter anywhere on the page submits the form.
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                Login();
            }
        }

        private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.NavigationService.GoBack();
        }

        private void ForgotPasswordButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Screens/ForgotPasswordScreen.xaml", UriKind.Relative));
        }

        private void LoginButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Login();
        }

        private void SignupHyperlink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Screens/SignupScreen.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Unlike the reset flow, the email has no length cap here, and the password is only
        /// checked for being empty, not for its length.
        /// </summary>
        private async void Login()
        {
            if(this.isLogging) { return; }

            var email = this.EmailBox.Text.Trim();
            var password = this.PasswordBox.Password.Trim();

            if (string.IsNullOrEmpty(email))
            {
                this.EmailBox.Focus();
                return;
            }

            if (!InputValidator.IsValidEmail(email))
            {
                VPNApp.ShowErrorDialog(Strings.CommonEmailIsInvalidErrorDialogText);
                this.EmailBox.Focus();
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                this.PasswordBox.Focus();
                return;
            }

            // Disables both inputs and the button as well as setting the flag, so nothing can be
            // edited during the request.
            SetDisabledState();
            try
            {
                bool success = await VPNApp.AccountManager.Login(email, password);
                // Returning here still runs finally, which re-enables the controls on the page
                // that was left.
                if (this.IsLoaded == false) { return; } // check if user already leave this screen while we are calling the API

                if (success)
                {
                    NavigateToMainScreen();
                }
                else
                {
                    // A false result with no exception is logged as an unknown failure with the
                    // email in the message, and the user sees the generic unexpected error text.
                    ExceptionManager.CaptureException(new Exception($"Failed to login for unknown reason for user {email}"));

                    System.Windows.MessageBox.Show(
                       System.Windows.Application.Current.MainWindow,
                       Strings.CommonErrorDialogUnexpectedErrorText, Strings.CommonErrorDialogHeaderTitle,
                       System.Windows.MessageBoxButton.OK,
                       System.Windows.MessageBoxImage.Error);
                }
            }
            catch (ApiException ex)
            {
                ExceptionManager.CaptureExceptionWithExtraData(ex, new { Email = email });
                // Controls are re-enabled before the modal message box, so the form is usable as
                // soon as the box closes. Focus then returns to the email field with the caret at
                // the end of its text.
                SetEnabledState();

                System.Windows.MessageBox.Show(
                       System.Windows.Application.Current.MainWindow,
                       Strings.LoginScreenFailedLoginErrorDialogText, Strings.CommonErrorDialogHeaderTitle,
                       System.Windows.MessageBoxButton.OK,
                       System.Windows.MessageBoxImage.Error);

                this.EmailBox.Focus();
                this.EmailBox.CaretIndex = int.MaxValue;
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureExceptionWithExtraData(ex, new { Email = email });
                SetEnabledState();

                // Only this branch appends the exception's message to the dialog text; the API
                // error branch shows a fixed login failure text instead.
                System.Windows.MessageBox.Show(
                   System.Windows.Application.Current.MainWindow,
                   Strings.CommonErrorDialogUnexpectedErrorText + " " + ex.Message, Strings.CommonErrorDialogHeaderTitle,
                   System.Windows.MessageBoxButton.OK,
                   System.Windows.MessageBoxImage.Error);

                this.EmailBox.Focus();
                this.EmailBox.CaretIndex = int.MaxValue;
            }
            finally
            {
                // Runs on every exit, including after navigating to the main screen, so the busy
                // flag is never left set.
                SetEnabledState();
            }
        }

        private void SetDisabledState()
        {
            this.isLogging = true;
            this.EmailBox.IsEnabled = false;
            this.PasswordBox.IsEnabled = false;
            this.LoginButton.IsEnabled = false;
            this.LoginButtonNormalText.Visibility = System.Windows.Visibility.Hidden;
            this.LoginButtonLoadingIndicator.Visibility = System.Windows.Visibility.Visible;
        }

        private void SetEnabledState()
        {
            this.isLogging = false;
            this.EmailBox.IsEnabled = true;
            this.PasswordBox.IsEnabled = true;
            this.LoginButton.IsEnabled = true;
            this.LoginButtonNormalText.Visibility = System.Windows.Visibility.Visible;
            this.LoginButtonLoadingIndicator.Visibility = System.Windows.Visibility.Hidden;
        }

        private void NavigateToMainScreen()
        {
            NavigationService.Navigate(new Uri("Screens/MainScreen.xaml", UriKind.Relative));
        }
    }
}
