/*
 * Drives the sign-up form in two steps: request an emailed verification code, then register with
 * email, code and password. SendCode and Signup each validate input, set a busy flag and spinner,
 * await AccountManager, and map ApiException error codes to localized dialogs. A successful code
 * request starts a 60-second DispatcherTimer countdown that blocks further requests. A
 * registration that fails because the account already exists falls back to TryToLogin with the
 * same credentials. Both operations check IsLoaded after awaiting, so a page that has been left
 * gets no dialogs or navigation.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VPN.Core;
using VPN.Resources;

namespace VPN.SharedUI
{
    public sealed partial class SignupScreen : Page
    {
        /// <summary>
        /// Seconds left before another code may be requested. It is set to 60 on success and
        /// counted down by SendCodeTimer_Tick; any value above zero blocks SendCode.
        /// </summary>
        int SendCodeCooldownInSec = 0;
        DispatcherTimer SendCodeTimer;
        /// <summary>
        /// Set while a request is in flight, so Enter presses and clicks during the await are
        /// ignored.
        /// </summary>
        bool IsSendingCode = false;
        bool IsRegistering = false;

        public SignupScreen()
        {
            InitializeComponent();

            this.Loaded += SignupScreen_Loaded;

            // Enter in the code box requests a code, and Enter in the confirm-password box submits
            // the form.
            VerificationCodeBox.KeyDown += VerificationCodeBox_KeyDown;
            ConfirmPasswordBox.KeyDown += SignupForm_KeyDown;
        }

        void VerificationCodeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SendCode();
            }
        }

        void SignupForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Signup();
            }
        }

        void SignupScreen_Loaded(object sender, RoutedEventArgs e)
        {
            // RemoveBackEntry returns null once the journal is empty, which ends the loop below.
            // After that, GoBack has nothing to return to from here.
            EmailBox.Focus();

            // Remove all back navigation entries when reaching signup screen
            while (NavigationService.RemoveBackEntry() != null) ;
        }

        void SendCodeButton_Click(object sender, RoutedEventArgs e)
        {
            SendCode();
        }

        async void SendCode()
        {
            if (IsSendingCode) return;

            // The finally block re-enables the button after a successful send. This check, not the
            // button state, is what keeps codes from being resent during the cooldown.
            if (SendCodeCooldownInSec > 0) return;

            var email = EmailBox.Text.Trim();
            // An empty or overlong email only moves focus to the box; no dialog is shown for this
            // case.
            if (string.IsNullOrEmpty(email) || email.Length > 256)
            {
                EmailBox.Focus();
                return;
            }

            if (!InputValidator.IsValidEmail(email))
            {
                VPNApp.ShowErrorDialog(Strings.CommonEmailIsInvalidErrorDialogText);
                EmailBox.Focus();
                return;
            }

            IsSendingCode = true;
            SendCodeButton.IsEnabled = false;
            SendCodeButtonLabel.Visibility = Visibility.Collapsed;
            SendCodeButtonLoadingIndicator.Visibility = Visibility.Visible;
            VerificationCodeBox.IsEnabled = false;

            try
            {
                var succeeded = await VPNApp.AccountManager.SendRegistrationCode(email);

                // If the page was unloaded during the await, the result is dropped. The finally
                // block still resets the busy state.
                if (!IsLoaded) return;

                if (succeeded)
                {
                    // The timer's first tick, one second later, disables the button again and
                    // shows the countdown.
                    StartSendCodeTimer();
                    VPNApp.ShowSuccessDialog(Strings.CommonVerificationCodeSentDialogText);

                    return;
                }
            }
            catch (API.ApiException ex)
            {
                ExceptionManager.CaptureExceptionWithExtraData(ex, new { email });

                // The exact server message is checked before the error code, so it wins even when
                // ErrorCode holds something else.
                if (ex.Message == "Users with such emails are not allowed to register")
                {
                    VPNApp.ShowErrorDialog(Strings.SignupScreenUsersWithSuchEmailsAreNotAllowedToRegister);

                    return;
                }

                switch (ex.ErrorCode)
                {
                    // This code and EmailAlreadyTaken show the same dialog and both move focus
                    // back to the email box.
                    case "AccountAlreadyRegistered":
                        VPNApp.ShowErrorDialog(Strings.SignupScreenFailedToSendVerificationCodeAccountAlreadyRegisteredDialogText);
                        EmailBox.Focus();
                        break;
                    case "EmailAlreadyTaken":
                        VPNApp.ShowErrorDialog(Strings.SignupScreenFailedToSendVerificationCodeAccountAlreadyRegisteredDialogText);
                        EmailBox.Focus();
                        break;
                    case "TooManyRequests":
                        VPNApp.ShowErrorDialog(Strings.CommonFailedToSendVerificationCodeNeedToWaitDialogText);
                        break;
                    case "NotAllowedToRegisterWithSuchEmails":
                        VPNApp.ShowErrorDialog(Strings.SignupScreenUsersWithSuchEmailsAreNotAllowedToRegister);
                        break;
                    default:
                        // An unrecognized API error shows the server's own message text.
                        VPNApp.ShowErrorDialog(ex.Message);
                        break;
                }

                return;
            }
            catch (Exception ex)
            {
                // A non-API exception is only recorded here. Control then leaves the try statement
                // and reaches the generic failure dialog at the end.
                ExceptionManager.CaptureExceptionWithExtraData(ex, new { email });
            }
            finally
            {
                // Runs on every exit path, including the early returns above, so the spinner never
                // stays visible.
                IsSendingCode = false;
                SendCodeButton.IsEnabled = true;
                SendCodeButtonLabel.Visibility = Visibility.Visible;
                SendCodeButtonLoadingIndicator.Visibility = Visibility.Collapsed;
                VerificationCodeBox.IsEnabled = true;
            }

            // Reached only when the call returned false or threw a non-API exception.
            VPNApp.ShowErrorDialog(Strings.CommonFailedToSendVerificationCodeDialogText);
        }

        void StartSendCodeTimer()
        {
            // Countdown trace: ticks 1 through 60 lower the count from 60 to 0, showing 59 down to
            // 0. Tick 61 sees 0, restores the plain label, re-enables the button and stops the
            // timer.
            SendCodeCooldownInSec = 60;

            // Each call creates a new timer, so one still running from the last cooldown is stopped
            // first.
            SendCodeTimer?.Stop();
            SendCodeTimer = new DispatcherTimer();
            SendCodeTimer.Tick += SendCodeTimer_Tick;
            SendCodeTimer.Interval = new TimeSpan(0, 0, 1);
            SendCodeTimer.Start();
        }

        void SendCodeTimer_Tick(object sender, EventArgs e)
        {
            // A count below 1 means the cooldown is over: the label and button are restored and
            // the timer is dropped.
            if (SendCodeCooldownInSec < 1)
            {
                SendCodeCooldownInSec = 0;

                SendCodeButtonLabel.Text = Strings.CommonSendVerificationCodeButtonTitle;

                StopSendCodeTimer();

                SendCodeButton.IsEnabled = true;
                return;
            }

            SendCodeCooldownInSec--;

            SendCodeButtonLabel.Text = string.Format(Strings.CommonSendVerificationCodeButtonTitleTemplate, SendCodeCooldownInSec);

            // Keeps the button disabled on every tick, overriding SendCode's finally block, which
            // re-enabled it.
            SendCodeButton.IsEnabled = false;
        }

        void StopSendCodeTimer()
        {
            // The field is nulled after stopping, so the ?.Stop call in StartSendCodeTimer has
            // nothing left to stop.
            SendCodeTimer.Stop();
            SendCodeTimer = null;
        }

        void SignupButton_Click(object sender, RoutedEventArgs e)
        {
            Signup();
        }

        async void Signup()
        {
            // Checks run in form order, and the first bad field gets focus. Empty or overlong
            // fields fail silently; content errors show a dialog.
            if (IsRegistering) return;

            var email = EmailBox.Text.Trim();
            if (string.IsNullOrEmpty(email) || email.Length > 256)
            {
                EmailBox.Focus();
                return;
            }
            if (!InputValidator.IsValidEmail(email))
            {
                VPNApp.ShowErrorDialog(Strings.CommonEmailIsInvalidErrorDialogText);
                EmailBox.Focus();
                return;
            }

            var code = VerificationCodeBox.Text.Trim();
            if (string.IsNullOrEmpty(code) || code.Length > 256)
            {
                VerificationCodeBox.Focus();
                return;
            }

            // Both passwords are trimmed before comparing, so leading and trailing spaces never
            // count toward the password. A 6-character minimum and a 256-character maximum apply.
            var password = PasswordBox.Password.Trim();
            if (string.IsNullOrEmpty(password) || password.Length > 256)
            {
                PasswordBox.Focus();
                return;
            }
            if (password.Length < 6)
            {
                VPNApp.ShowErrorDialog(Strings.CommonMinimumPasswordLengthErrorDialogText);
                PasswordBox.Focus();
                return;
            }

            var confirmPassword = ConfirmPasswordBox.Password.Trim();
            if (string.IsNullOrEmpty(confirmPassword))
            {
                ConfirmPasswordBox.Focus();
                return;
            }

            // Focus isn't moved on a mismatch, so the user chooses which box to fix.
            if (password != confirmPassword)
            {
                VPNApp.ShowErrorDialog(Strings.CommonPasswordsDoNotMatchErrorDialogText);
                return;
            }

            IsRegistering = true;
            SignupButton.IsEnabled = false;
            SignupButtonLabel.Visibility = Visibility.Collapsed;
            SignupButtonLoadingIndicator.Visibility = Visibility.Visible;

            try
            {
                // The verification code goes in last, after the password.
                var succeeded = await VPNApp.AccountManager.Register(email, password, code);

                // If the page was unloaded during the await, it returns without navigating.
                if (!IsLoaded) return;

                if (succeeded)
                {
                    NavigateToMainScreen();
                    return;
                }
            }
            catch (API.ApiException ex)
            {
                // UI state is reset at the start of each catch so the button is usable while
                // dialogs show or TryToLogin runs. The finally block resets it once more.
                SetEnabledState();

                ExceptionManager.CaptureExceptionWithExtraData(ex, new { email });

                // The exact server message takes precedence over ErrorCode, as in SendCode.
                if (ex.Message == "Users with such emails are not allowed to register")
                {
                    VPNApp.ShowErrorDialog(Strings.SignupScreenUsersWithSuchEmailsAreNotAllowedToRegister);

                    return;
                }

                switch (ex.ErrorCode)
                {
                    // An already existing account is treated as a possible returning user: a login
                    // is tried with the same email and password, and the given text is shown only
                    // if that fails.
                    case "UsernameAlreadyTaken":
                        await TryToLogin(email, password, Strings.CommonUsernameAlreadyTakenErrorDialogText);
                        break;
                    case "AccountAlreadyRegistered":
                        await TryToLogin(email, password, Strings.CommonEmailAlreadyTakenErrorDialogText);
                        break;
                    case "EmailAlreadyTaken":
                        await TryToLogin(email, password, Strings.CommonEmailAlreadyTakenErrorDialogText);
                        break;
                    case "InvalidVerificationCode":
                        VPNApp.ShowErrorDialog(Strings.CommonVerificationCodeIsInvalidErrorDialogText);
                        VerificationCodeBox.Focus();
                        break;
                    case "NotAllowedToRegisterWithSuchEmails":
                        VPNApp.ShowErrorDialog(Strings.SignupScreenUsersWithSuchEmailsAreNotAllowedToRegister);
                        break;
                    default:
                        // Unrecognized API errors go through the unexpected-error dialog with the
                        // server message.
                        VPNApp.ShowUnexpectedErrorDialog(ex.Message);
                        break;
                }

                return;
            }
            catch (Exception ex)
            {
                // A non-API exception returns after its own dialog, so the generic signup failure
                // text below isn't shown as well.
                SetEnabledState();
                ExceptionManager.CaptureExceptionWithExtraData(ex, new { email });
                VPNApp.ShowUnexpectedErrorDialog(ex.Message);

                return;
            }
            finally
            {
                SetEnabledState();
            }

            // Reached only when Register returned false.
            VPNApp.ShowErrorDialog(Strings.SignupScreenFailedToSignupErrorDialogText);
        }

        void SetEnabledState()
        {
            IsRegistering = false;
            SignupButton.IsEnabled = true;
            SignupButtonLabel.Visibility = Visibility.Visible;
            SignupButtonLoadingIndicator.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Any login exception is swallowed, so both a false result and an exception end in the
        /// same dialog with errorText and focus on the email box. A page that was unloaded during
        /// the await gets neither.
        /// </summary>
        async Task TryToLogin(string email, string password, string errorText)
        {
            try
            {
                var loggedIn = await VPNApp.AccountManager.Login(email, password);

                if (!IsLoaded) return;

                if (loggedIn)
                {
                    NavigateToMainScreen();
                    return;
                }
            }
            catch (Exception)
            {
                // Do nothing
            }

            VPNApp.ShowErrorDialog(errorText);
            EmailBox.Focus();
        }

        void LoginHyperlink_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Screens/LoginScreen.xaml", UriKind.Relative));
        }

        private void NavigateToMainScreen()
        {
            NavigationService.Navigate(new Uri("Screens/MainScreen.xaml", UriKind.Relative));
        }
    }
}
