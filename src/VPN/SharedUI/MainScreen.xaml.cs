/*
 * Main page of the VPN client, showing connection, account, update and selected-node state held by
 * the VPNApp managers. On load it empties the navigation back stack, subscribes to four manager
 * events and binds every section once; on unload it detaches the same four handlers. Each event
 * handler ignores notifications while the page is not loaded and refreshes only the section that
 * event concerns. Button handlers either navigate to other screens or toggle the connection and
 * then rebind the connect button at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using VPN.API;
using VPN.Core;
using VPN.Resources;
using VPN.UI;

namespace VPN.SharedUI
{
    public sealed partial class MainScreen
    {
        #region Screen

        public MainScreen()
        {
            InitializeComponent();

            // Manager subscriptions are made in Loaded, not here, so a page that leaves the visual
            // tree and returns subscribes again; Unloaded removes them so the managers stop
            // holding references to this page.
            Loaded += MainScreen_Loaded;
            Unloaded += MainScreen_Unloaded;
        }

        #endregion

        #region Events

        private void MainScreen_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs before binding, so the main screen becomes the root of the journal each time it
            // loads and Back cannot return to earlier screens.
            ClearNavigationHistory();

            VPNApp.AccountManager.AccountChanged += AccountManager_AccountChanged;
            VPNApp.AccountManager.NewVersionAvailable += AccountManager_NewVersionAvailable;
            VPNApp.ConnectionManager.ConnectionStateChanged += ConnectionManager_ConnectionStateChanged;
            VPNApp.ConnectionManager.ConnectionTimeChanged += ConnectionManager_ConnectionTimeChanged;

            // Initial full refresh; after this, updates arrive only through the four handlers
            // attached above.
            BindData();
        }

        private void MainScreen_Unloaded(object sender, RoutedEventArgs e)
        {
            // Must mirror the four subscriptions in MainScreen_Loaded exactly, or a handler stays
            // attached after the page is gone.
            VPNApp.AccountManager.AccountChanged -= AccountManager_AccountChanged;
            VPNApp.AccountManager.NewVersionAvailable -= AccountManager_NewVersionAvailable;
            VPNApp.ConnectionManager.ConnectionStateChanged -= ConnectionManager_ConnectionStateChanged;
            VPNApp.ConnectionManager.ConnectionTimeChanged -= ConnectionManager_ConnectionTimeChanged;
        }

        /// <summary>
        /// The date argument is ignored; the elapsed time is recomputed from
        /// ConnectionManager.ConnectionStartDate on every notification.
        /// </summary>
        private void ConnectionManager_ConnectionTimeChanged(DateTime? date)
        {
            // Manager events can arrive while the page is not in the tree; controls are left
            // untouched then and are refreshed by BindData on the next load.
            if (!IsLoaded)
            {
                return;
            }

            BindConnectionData();
        }

        private void ConnectionManager_ConnectionStateChanged(ConnectionState state)
        {
            if (!IsLoaded)
            {
                return;
            }

            BindConnectionData();
        }

        private void AccountManager_AccountChanged(Account account)
        {
            if (!IsLoaded)
            {
                return;
            }

            BindAccountData();
        }

        private void AccountManager_NewVersionAvailable(AppUpdateData data)
        {
            if (!IsLoaded)
            {
                return;
            }

            BindUpdateData();
        }

        #endregion

        #region Binding

        private void ClearNavigationHistory()
        {
            // RemoveBackEntry returns null once the journal is empty, which ends this otherwise
            // empty loop.
            while (NavigationService.RemoveBackEntry() != null)
            {
            }
        }

        private void BindData()
        {
            BindConnectionData();
            BindAccountData();
            BindUpdateData();
            BindSelectedNodeData();
        }

        /// <summary>
        /// State priority is VPNApp.IsConnecting first, then IsConnected, then IsDisconnected; if
        /// none of the three holds, every control keeps its previous state.
        /// </summary>
        private void BindConnectionData()
        {
            if (VPNApp.IsConnecting)
            {
                ConnectButtonLabel.Visibility = Visibility.Collapsed;
                DisconnectButtonLabel.Visibility = Visibility.Collapsed;
                ConnectButtonLoadingIndicator.Visibility = Visibility.Visible;
                StatsPanel.Visibility = Visibility.Collapsed;
                ConnectionDateLabel.Text = "00:00:00";
            }
            else if (VPNApp.ConnectionManager.IsConnected)
            {
                ConnectButtonLabel.Visibility = Visibility.Collapsed;
                DisconnectButtonLabel.Visibility = Visibility.Visible;
                ConnectButtonLoadingIndicator.Visibility = Visibility.Collapsed;
                StatsPanel.Visibility = Visibility.Visible;
                // Only this branch derives the timer from the start date; the other two branches
                // reset it to zero.
                ConnectionDateLabel.Text = DateHelper.FormatDatesDifference(VPNApp.ConnectionManager.ConnectionStartDate, null);
            }
            else if (VPNApp.ConnectionManager.IsDisconnected)
            {
                ConnectButtonLabel.Visibility = Visibility.Visible;
                DisconnectButtonLabel.Visibility = Visibility.Collapsed;
                ConnectButtonLoadingIndicator.Visibility = Visibility.Collapsed;
                StatsPanel.Visibility = Visibility.Collapsed;
                ConnectionDateLabel.Text = "00:00:00";
            }
        }

        private void BindAccountData()
        {
            // With no account loaded, the connect button and both expiry labels keep whatever
            // state they had.
            if (VPNApp.AccountManager.Account != null)
            {
                var isPro = VPNApp.AccountManager.Account.isProExpired();
                var isTrial = VPNApp.AccountManager.Account.isTrialExpired();
                // The locals hold the results of the expiry checks, so the button is enabled only
                // when neither has expired; for example, an expired trial disables the button and
                // shows only the trial label.
                ConnectButton.IsEnabled = isPro == false && isTrial == false;
                ProAccountHasExpiredLabel.Visibility = isPro ? Visibility.Visible : Visibility.Collapsed;
                TrialAccountHasExpiredLabel.Visibility = isTrial ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void BindUpdateData()
        {
            UpdateButton.Visibility = VPNApp.AccountManager.HasAppUpdate() ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BindSelectedNodeData()
        {
            var node = VPNApp.ConnectionManager.SelectedNode;

            if (node != null)
            {
                SelectedNodeTitle.Visibility = Visibility.Visible;
                SelectedNodeTitle.Text = node.Name;
                // new Uri(string) requires an absolute URI and throws on a malformed or relative
                // FlagUrl; with no node, the old flag image is not cleared, only the title is
                // hidden.
                SelectedNodeFlag.Source = new BitmapImage(new Uri(node.FlagUrl));
                // Hidden rather than Collapsed keeps the space reserved, so switching between the
                // two titles does not shift the layout.
                SelectedNodeEmptyTitle.Visibility = Visibility.Hidden;
            }
            else
            {
                SelectedNodeTitle.Visibility = Visibility.Hidden;
                SelectedNodeEmptyTitle.Visibility = Visibility.Visible;
            }
        }

        #endregion

        #region Handling

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Screens/SettingsScreen.xaml", UriKind.Relative));
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Taps are ignored while a connection attempt is running, which is when the button
            // shows its loading indicator.
            if (VPNApp.IsConnecting)
            {
                return;
            }

            if (VPNApp.ConnectionManager.SelectedNode == null)
            {
                // Opened in connect-on-select mode, so picking a node there also starts the
                // connection before returning here.
                var screen = new NodeListScreen(true);
                NavigationService.Navigate(screen);
            }
            else
            {
                if (VPNApp.ConnectionManager.IsConnected)
                {
                    VPNApp.StopConnection();
                }
                else if (VPNApp.ConnectionManager.IsDisconnected)
                {
                    VPNApp.StartConnection();
                }

                // Refreshed immediately rather than waiting for ConnectionStateChanged, so the
                // button reflects whatever state StartConnection or StopConnection set
                // synchronously.
                BindConnectionData();
            }
        }

        private void PurchaseButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Screens/PurchaseScreen.xaml", UriKind.Relative));
        }

        private void SelectNodeButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the connect-button path, this uses the parameterless constructor, so choosing
            // a node there does not start a connection.
            NavigationService.Navigate(new Uri("Screens/NodeListScreen.xaml", UriKind.Relative));
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Screens/UpdateScreen.xaml", UriKind.Relative));
        }

        #endregion
    }
}
