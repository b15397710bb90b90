/*
 * Page that loads payment plans and methods from the API server, lets the user pick one of each,
 * and starts a purchase through AccountManager. A loader panel covers the page until both lists
 * have been bound, and the pay button text follows the selected plan's total price. A purchase
 * that returns a payment URL opens it in a browser, with a copy dialog as fallback, and then goes
 * back. Failures are reported to ExceptionManager and shown in an error dialog after the pay
 * button is restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using VPN.API;
using VPN.Core;
using VPN.Resources;
using VPN.UI;

namespace VPN.SharedUI
{
    public sealed partial class PurchaseScreen
    {
        #region Properties

        /// <summary>
        /// Guards that stop a second load or a second purchase from starting while one is pending.
        /// </summary>
        private bool IsLoading { get; set; }
        private bool IsPurchasing { get; set; }

        /// <summary>
        /// Kept parallel to the two list controls: their SelectedIndex values index straight into
        /// these lists.
        /// </summary>
        private List<PaymentPlan> PaymentPlans { get; set; }
        private List<PaymentMethod> PaymentMethods { get; set; }

        #endregion

        #region Screen

        public PurchaseScreen()
        {
            InitializeComponent();

            Loaded += PurchaseScreen_Loaded;

            // Attached before BindData runs, so setting SelectedIndex to 0 there already writes
            // the first plan's price onto the pay button.
            PaymentPlanList.SelectionChanged += PaymentPlanList_SelectionChanged;

            LoaderPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            PayButton.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Events

        private void PaymentPlanList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BindPayButtonText(PaymentPlanList.SelectedIndex);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }

        private void PurchaseScreen_Loaded(object sender, RoutedEventArgs e)
        {
            BindData();
        }

        private void BindPayButtonText(int index)
        {
            if (PaymentPlans != null)
            {
                // Skips the -1 index a list reports with no selection, and any index outside the
                // current plan list.
                if (index >= 0 && index < PaymentPlans.Count)
                {
                    var plan = PaymentPlans[index];
                    PayButtonLabel.Text = string.Format(Strings.PurchaseScreenPayButtonTitleTemplate, plan.TotalPrice);
                }
            }
        }

        private async void BindData()
        {
            if (IsLoading)
            {
                return;
            }

            IsLoading = true;

            // Plans are fetched before methods, one after the other; the content is revealed only
            // after both have been bound.
            PaymentPlans = await APIServer.GetPaymentPlans();
            PaymentPlanList.ItemsSource = PaymentPlans;
            // Preselects the first entry, giving Purchase an index to read if the user pays
            // without choosing.
            PaymentPlanList.SelectedIndex = 0;

            PaymentMethods = await APIServer.GetPaymentMethods();
            PaymentMethodList.ItemsSource = PaymentMethods;
            PaymentMethodList.SelectedIndex = 0;

            IsLoading = false;

            LoaderPanel.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Visible;
            PayButton.Visibility = Visibility.Visible;
        }

        private void PayButton_Click(object sender, RoutedEventArgs e)
        {
            Purchase();
        }

        #endregion

        #region Functions

        private async void Purchase()
        {
            if (IsPurchasing)
            {
                return;
            }

            // The button is disabled and replaced by a spinner for the whole request; the finally
            // block restores both whatever the outcome.
            IsPurchasing = true;
            PayButton.IsEnabled = false;
            PayButtonLabel.Visibility = Visibility.Collapsed;
            PayButtonLoadingIndicator.Visibility = Visibility.Visible;

            // Plan and method are read before the await, so changing the selection during the
            // request does not affect it.
            var plan = PaymentPlans[PaymentPlanList.SelectedIndex];
            var method = PaymentMethods[PaymentMethodList.SelectedIndex];

            var failed = false;

            try
            {
                var paymentData = await VPNApp.AccountManager.Purchase(plan, method);
                
                // If the page was left during the await, nothing more happens: the finally block
                // still resets the button, and failed stays false, so no dialog appears.
                if (IsLoaded == false)
                {
                    return;
                }

                // A response without a payment URL counts as a failure and is logged together with
                // the plan, method and response.
                if (paymentData != null && paymentData.HasPaymentUrl())
                {
                    // Try to finish the payment by this URL
                    var success = VPNApp.OpenWebPageUrl(paymentData.PaymentUrl);
                    if (!success)
                    {
                        // If the browser cannot be opened, the URL is shown so the user can copy
                        // it; the page goes back in either case.
                        CopyURLDialog.Show(Application.Current.MainWindow, Strings.PurchaseScreenFailedToOpenUrlErrorDialogText, paymentData.PaymentUrl);
                    }
                    NavigationService.GoBack();
                }
                else
                {
                    ExceptionManager.CaptureMessage("Failed to purchase a plan", new { plan, method, paymentData });
                    failed = true;
                }
            }
            catch (Exception e)
            {
                ExceptionManager.CaptureExceptionWithExtraData(e, new { plan, method });
                failed = true;
            }
            finally
            {
                IsPurchasing = false;
                PayButton.IsEnabled = true;
                PayButtonLabel.Visibility = Visibility.Visible;
                PayButtonLoadingIndicator.Visibility = Visibility.Collapsed;
            }

            // The dialog is shown after the finally block, so the pay button is already restored
            // when it appears.
            if (failed)
            {
                VPNApp.ShowUnexpectedErrorDialog(Strings.PurchaseScreenFailedToPurchaseErrorDialogText);
            }
        }

        #endregion
    }
}
