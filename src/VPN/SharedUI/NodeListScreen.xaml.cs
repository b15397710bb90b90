/*
 * Page that lists VPN nodes from LocationsManager, marks the currently selected one, and lets the
 * user pick a node with the mouse. Loading is asynchronous and guarded against overlapping runs.
 * Picking a node stores it in ConnectionManager, optionally starts a connection, then navigates
 * back. The mouse handlers select on release and swallow the extra presses of a double or triple
 * click.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VPN.API;
using VPN.Core;

namespace VPN.SharedUI
{
    public sealed partial class NodeListScreen
    {
        #region Node list view item

        /// <summary>
        /// Item data for the list view; the name and flag properties forward to Node and yield null
        /// when Node is null, and IsSelected is fixed when the item is built.
        /// </summary>
        public class VpnNodeListItem
        {
            public VpnNode Node { get; set; }
            public string IDName => Node?.IDName;
            public string Name => Node?.Name;
            public string FlagUrl => Node?.FlagUrl;
            public bool IsSelected { get; set; }


            public VpnNodeListItem(VpnNode node, bool isSelected)
            {
                Node = node;
                IsSelected = isSelected;
            }
        }

        #endregion

        #region Screen

        /// <summary>
        /// Set only through the bool constructor; when true, choosing a node also starts a
        /// connection.
        /// </summary>
        private bool ConnectOnSelect;

        private bool isLoading;
        /// <summary>
        /// Set on every mouse release and cleared on every press, so it is true only when a release
        /// came after the last press.
        /// </summary>
        private bool preventDoubleClick;

        public NodeListScreen()
        {
            InitializeComponent();
            Loaded += NodeListScreen_Loaded;
        }

        public NodeListScreen(bool connectOnSelect) : this()
        {
            this.ConnectOnSelect = connectOnSelect;
        }

        #endregion

        #region Events

        private void NodeListScreen_Loaded(object sender, RoutedEventArgs e)
        {
            BindNodes();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }

        #endregion 

        #region Binding

        /// <summary>
        /// isLoading stops a repeated Loaded event from starting a second fetch while one is
        /// pending.
        /// </summary>
        private async void BindNodes()
        {
            if (isLoading)
            {
                return;
            }

            isLoading = true;

            LoadingBar.Visibility = Visibility.Visible;

            try
            {
                var nodes = await VPNApp.LocationsManager.GetNodeList();

                // The page may have been left during the await; returning here still runs the
                // finally block, which resets the flag and hides the bar.
                if (IsLoaded == false || nodes == null)
                {
                    return;
                }

                var selectedNodeIDName = VPNApp.ConnectionManager.SelectedNode?.IDName;

                // Items are matched by IDName, not object identity; with no selected node the id
                // is null, so only a node whose IDName is null would be marked.
                var items = nodes.Select(node => new VpnNodeListItem(node, node.IDName == selectedNodeIDName)).ToList();

                NodeListView.ItemsSource = items;
            }
            catch (Exception e)
            {
                ExceptionManager.CaptureException(e);
            }
            finally
            {
                isLoading = false;
                LoadingBar.Visibility = Visibility.Hidden;
            }
        }

        #endregion

        #region Handling

        private void NodeListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectNode(e);
        }

        private void NodeListView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Example: a first press (ClickCount 1) passes, its release sets the flag, the second
            // press (ClickCount 2) is marked handled, and any press with ClickCount 3 or more is
            // always handled.
            if (((e.ClickCount >= 2) && preventDoubleClick) || (e.ClickCount > 2))
            {
                e.Handled = true;
            }

            preventDoubleClick = false;
        }

        private void NodeListView_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            preventDoubleClick = true;

            // Selection happens on the release of any click, so one click is enough; the
            // double-click handler runs the same selection.
            SelectNode(e);
        }

        private void SelectNode(RoutedEventArgs e)
        {
            // The element under the pointer, such as a text block in the item template, inherits
            // the item's DataContext, which is how the clicked VpnNodeListItem is found; clicks
            // elsewhere carry another DataContext and are ignored.
            if (e.OriginalSource != null)
            {
                var target = e.OriginalSource as FrameworkElement;
                if (target != null)
                {
                    var dataObject = target.DataContext as VpnNodeListItem;
                    if (dataObject != null && dataObject.Node != null)
                    {
                        // The node is stored before any connection is started, and the page goes
                        // back whether or not one was started.
                        VPNApp.ConnectionManager.SelectNode(dataObject.Node);

                        if (ConnectOnSelect)
                        {
                            VPNApp.StartConnection();
                        }

                        NavigationService.GoBack();
                    }
                }
            }
        }

        #endregion
    }
}
