/*
 * Shows the current settings and lets the user change them: global routing, language, the local
 * SOCKS ports, the account email and expiry, and links to support, terms and privacy. BindData
 * copies current values from VPNApp's managers into the controls. It runs on Loaded, and again
 * when AccountManager raises AccountChanged while the page is loaded. The AccountChanged
 * subscription is added on Loaded and removed on Unloaded, so only a page on screen receives
 * updates. Most buttons either navigate to another screen or open a URL, with a copy-URL dialog as
 * the fallback when the URL can't be opened.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VPN.Core;
using VPN.Resources;

namespace VPN.SharedUI
{
    public sealed partial class SettingsScreen : Page
    {
        public SettingsScreen()
        {
            InitializeComponent();
            // Loaded and Unloaded can fire more than once as the page is navigated to and away
            // from, so subscription work lives in those handlers rather than in the constructor.
            this.Loaded += SettingsScreen_Loaded;
            this.Unloaded += SettingsScreen_Unloaded;
        }

        void SettingsScreen_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching here keeps the static AccountManager from holding a reference to a page
            // that has been navigated away from.
            VPNApp.AccountManager.AccountChanged -= AccountManager_AccountChanged;
        }

        void SettingsScreen_Loaded(object sender, RoutedEventArgs e)
        {
            VPNApp.AccountManager.AccountChanged += AccountManager_AccountChanged;

            BindData();
        }

        void AccountManager_AccountChanged(API.Account account)
        {
            // A change with no account, for example after logout, is ignored because BindData
            // reads account.Email without a null check.
            if (!IsLoaded || account == null || VPNApp.AccountManager.Account == null) return;

            BindData();
        }

        void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }

        void BindData()
        {
            // BindData only overwrites control values from the managers, so calling it again after
            // an account change refreshes the page in place.
            EnableGlobalRoutingSwitch.IsOn = VPNApp.ConnectionManager.IsGlobalRoutingEnabled;

            // Each known code is shown as a fixed English name. Any other value, including one
            // with no language chosen, falls through to the localized system-default text.
            switch (VPNApp.SettingsManager.LanguageCode)
            {
                case "zh-CN":
                    LanguageButton.Content = "Simplified Chinese";
                    break;
                case "zh-TW":
                    LanguageButton.Content = "Traditional Chinese";
                    break;
                case "ja-JP":
                    LanguageButton.Content = "Japanese";
                    break;
                case "ko-KR":
                    LanguageButton.Content = "Korean";
                    break;
                case "en-US":
                    LanguageButton.Content = "English";
                    break;
                case "ru-RU":
                    LanguageButton.Content = "Russian";
                    break;
                default:
                    LanguageButton.Content = Strings.SettingsScreenLanguageSystemDefault;
                    break;
            }

            // Shows SOCKS5 first and SOCKS4 second. For example, ports 1080 and 1081 display as
            // "1080 / 1081".
            LocalSOCKSButton.Content = string.Format("{0} / {1}", VPNApp.SettingsManager.LocalSOCKS5Port, VPNApp.SettingsManager.LocalSOCKS4Port);

            // BindData needs AccountManager.Account to be non-null here, because its fields are
            // read without a check.
            var account = VPNApp.AccountManager.Account;

            // Account email
            AccountEmailLabel.Text = account.Email;

            // Expiration date
            if (account.IsPro() && account.ExpirationDate != null)
            {
                // A pro expiry takes precedence over a trial expiry: the trial branch is reached
                // only when the account isn't pro or has no pro expiration date.
                ExpirationDateRow.Visibility = Visibility.Visible;
                ExpirationDateLabel.Text = account.ExpirationDate.Value.ToString();
                // The date turns red once the pro period has expired and stays black otherwise.
                ExpirationDateLabel.Foreground = new System.Windows.Media.SolidColorBrush(account.isProExpired() ? System.Windows.Media.Colors.Red : System.Windows.Media.Colors.Black);
            }
            else if (account.IsTrial() && account.TrialExpirationDate != null)
            {
                ExpirationDateRow.Visibility = Visibility.Visible;
                ExpirationDateLabel.Text = account.TrialExpirationDate.Value.ToString();
                ExpirationDateLabel.Foreground = new System.Windows.Media.SolidColorBrush(account.isTrialExpired() ? System.Windows.Media.Colors.Red : System.Windows.Media.Colors.Black);
            }
            else
            {
                // With no applicable date the whole row is hidden and the label is cleared, so a
                // previous binding's date can't linger.
                ExpirationDateRow.Visibility = Visibility.Collapsed;
                ExpirationDateLabel.Text = "";
            }

            // These buttons are only ever collapsed here, never made visible again, so an empty
            // URL hides them for the life of this page instance.
            if (string.IsNullOrEmpty(VPNApp.TermsOfServiceUrl))
            {
                TermsOfServiceButton.Visibility = Visibility.Collapsed;
            }
            if (string.IsNullOrEmpty(VPNApp.PrivacyPolicyUrl))
            {
                PrivacyPolicyButton.Visibility = Visibility.Collapsed;
            }
        }

        void EnableGlobalRoutingSwitch_Switched(object sender, EventArgs e)
        {
            // Passes the switch's new state straight to ConnectionManager. This page keeps no copy
            // of the setting.
            VPNApp.ConnectionManager.EnableGlobalRouting(EnableGlobalRoutingSwitch.IsOn);
        }

        void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Screens/AccountScreen.xaml", UriKind.Relative));
        }

        void CustomerSupportButton_Click(object sender, RoutedEventArgs e)
        {
            // OpenWebPageUrl reports failure through its return value rather than an exception.
            var succeeded = VPNApp.OpenWebPageUrl(VPNApp.AccountManager.Account.SupportUrl);
            if (!succeeded)
            {
                // When no browser could be opened, the dialog shows the URL so the user can copy
                // it by hand.
                CopyURLDialog.Show(Application.Current.MainWindow, Strings.CommonErrorFailedToOpenUrlDialogText, VPNApp.AccountManager.Account.SupportUrl);
            }
        }

        void TermsOfServiceButton_Click(object sender, RoutedEventArgs e)
        {
            var succeeded = VPNApp.OpenWebPageUrl(VPNApp.TermsOfServiceUrl);
            if (!succeeded)
            {
                CopyURLDialog.Show(Application.Current.MainWindow, Strings.CommonErrorFailedToOpenUrlDialogText, VPNApp.TermsOfServiceUrl);
            }
        }

        void PrivacyPolicyButton_Click(object sender, RoutedEventArgs e)
        {
            var succeeded = VPNApp.OpenWebPageUrl(VPNApp.PrivacyPolicyUrl);
            if (!succeeded)
            {
                CopyURLDialog.Show(Application.Current.MainWindow, Strings.CommonErrorFailedToOpenUrlDialogText, VPNApp.PrivacyPolicyUrl);
            }
        }

        void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Screens/LanguageListScreen.xaml", UriKind.Relative));
        }

        void LocalSOCKSButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Screens/SocksPortScreen.xaml", UriKind.Relative));
        }

        void ChangeMyPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Screens/ChangeMyPasswordScreen.xaml", UriKind.Relative));
        }

        void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            var logoutButton = sender as Button;
            // The button is disabled before the modal confirmation, so repeated clicks can't start
            // a second logout.
            logoutButton.IsEnabled = false;

            var result = MessageBox.Show(Application.Current.MainWindow, Strings.SettingsScreenLogoutConfirmationDialogText, Strings.SettingsScreenLogoutConfirmationDialogHeaderTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Logout runs before navigating to signup. The signup screen then clears the back
                // stack, so this page can't be returned to.
                VPNApp.Logout();

                NavigationService.Navigate(new Uri("Screens/SignupScreen.xaml", UriKind.Relative));
            }
            else
            {
                // Cancelling only restores the button; nothing else has changed.
                logoutButton.IsEnabled = true;
            }
        }
    }
}
