/*
 * Edits the local SOCKS5 and SOCKS4 port numbers. Loaded fills both boxes from SettingsManager.
 * ChangeButton_Click strips non-digits and checks each port in turn: not empty, parses as int,
 * within range, and the two ports different. It then awaits ConnectionManager.SetSOCKSPorts, goes
 * back on success, and shows a failure dialog otherwise.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VPN.Core;
using VPN.Resources;

namespace VPN.SharedUI
{
    public sealed partial class SocksPortScreen : Page
    {
        /// <summary>
        /// Checked on entry to ChangeButton_Click to refuse a click while a change is in progress.
        /// </summary>
        bool isChanging = false;

        public SocksPortScreen()
        {
            InitializeComponent();

            this.Loaded += SocksPortScreen_Loaded;
        }

        void SocksPortScreen_Loaded(object sender, RoutedEventArgs e)
        {
            // The boxes are refilled from saved settings on every Loaded, which discards unsaved
            // edits.
            SOCKS5Box.Text = VPNApp.SettingsManager.LocalSOCKS5Port.ToString();
            SOCKS4Box.Text = VPNApp.SettingsManager.LocalSOCKS4Port.ToString();
        }

        void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }

        /// <summary>
        /// Non-digit characters are removed before parsing, so "10 80" becomes 1080 and "-1"
        /// becomes 1. The accepted range is 1080 to 65535.
        /// </summary>
        async void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            if (isChanging) return;

            var socks5Value = new string(SOCKS5Box.Text.Trim().Where(c => Char.IsDigit(c)).ToArray());
            var socks4Value = new string(SOCKS4Box.Text.Trim().Where(c => Char.IsDigit(c)).ToArray());

            if (string.IsNullOrEmpty(socks5Value))
            {
                VPNApp.ShowErrorDialog(Strings.SocksPortScreenInvalidSOCKS5PortDialogErrorText);
                SOCKS5Box.Focus();
                return;
            }

            int socks5Port;
            // Digits alone can still overflow int. For example, "99999999999" fails TryParse and
            // shows the invalid-port dialog.
            if (!int.TryParse(socks5Value, out socks5Port))
            {
                VPNApp.ShowErrorDialog(Strings.SocksPortScreenInvalidSOCKS5PortDialogErrorText);
                SOCKS5Box.Focus();
                return;
            }
            // Both ports use the same range. Values like 80 or 1079 pass parsing but are rejected
            // here.
            if (socks5Port < 1080 || socks5Port > 65535)
            {
                VPNApp.ShowErrorDialog(Strings.SocksPortScreenInvalidSOCKS5PortDialogErrorText);
                SOCKS5Box.Focus();
                return;
            }

            if (string.IsNullOrEmpty(socks4Value))
            {
                VPNApp.ShowErrorDialog(Strings.SocksPortScreenInvalidSOCKS4PortDialogErrorText);
                SOCKS4Box.Focus();
                return;
            }

            int socks4Port;
            if (!int.TryParse(socks4Value, out socks4Port))
            {
                VPNApp.ShowErrorDialog(Strings.SocksPortScreenInvalidSOCKS4PortDialogErrorText);
                SOCKS4Box.Focus();
                return;
            }
            if (socks4Port < 1080 || socks4Port > 65535)
            {
                VPNApp.ShowErrorDialog(Strings.SocksPortScreenInvalidSOCKS4PortDialogErrorText);
                SOCKS4Box.Focus();
                return;
            }

            // Equal ports are reported against the SOCKS4 box, which receives focus.
            if(socks4Port == socks5Port)
            {
                VPNApp.ShowErrorDialog(Strings.SocksPortScreenChooseDifferentPortDialogErrorText);
                SOCKS4Box.Focus();
                return;
            }

            // Disabling the button and showing the spinner blocks further clicks until the finally
            // block restores them.
            ChangeButton.IsEnabled = false;
            ChangeButtonLabel.Visibility = Visibility.Collapsed;
            ChangeButtonLoadingIndicator.Visibility = Visibility.Visible;

            try
            {
                var succeeded = await VPNApp.ConnectionManager.SetSOCKSPorts(socks5Port, socks4Port);

                // A page unloaded during the await skips both navigation and the failure dialog.
                if (!IsLoaded) return;

                if (succeeded)
                {
                    NavigationService.GoBack();
                    return;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with both port values, then control continues to the
                // failure dialog below.
                ExceptionManager.CaptureExceptionWithExtraData(ex, new { socks5Port, socks4Port });
            }
            finally
            {
                ChangeButton.IsEnabled = true;
                ChangeButtonLabel.Visibility = Visibility.Visible;
                ChangeButtonLoadingIndicator.Visibility = Visibility.Collapsed;
            }

            // Shown when SetSOCKSPorts returned false or threw. The button state has already been
            // restored by then.
            VPNApp.ShowErrorDialog(Strings.SocksPortScreenFailedToChangePortsDialogErrorText);
        }
    }
}
