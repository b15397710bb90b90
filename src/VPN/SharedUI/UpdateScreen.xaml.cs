using System.Windows;
using System.Windows.Controls;
using VPN.Core;
using VPN.Resources;

namespace VPN.SharedUI
{
    /// <summary>
    /// Shows the newer version that AccountManager found, and opens its download URL.
    /// </summary>
    public sealed partial class UpdateScreen : Page
    {
        public UpdateScreen()
        {
            InitializeComponent();
            // AppUpdate is read once, when the page is built, so open this page only after
            // AccountManager has set AppUpdate.
            VersionLabel.Text = VPNApp.AccountManager.AppUpdate.VersionName;
        }

        void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }

        void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var url = VPNApp.AccountManager.AppUpdate.DownloadUrl;
            // When no page can be opened, the dialog shows the URL so that it can be copied.
            if (!VPNApp.OpenWebPageUrl(url))
            {
                CopyURLDialog.Show(Application.Current.MainWindow, Strings.CommonErrorFailedToOpenUrlDialogText, url);
            }
        }
    }
}
