/*
 * Lists every saved payment for one student in a grid, and selecting a row copies its fee type,
 * amount, year and term into the edit fields. Save validates those fields, asks for confirmation
 * and updates the selected payment by Id, while Delete confirms and removes it. After either, the
 * grid is reloaded from PaymentMaintenanceService and the form is cleared, so no row stays
 * selected. Amounts are handled as whole pesewas and shown as decimals.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GaldeRio.Services;

namespace GaldeRio
{
    /// <summary>
    /// Owner-only: view and edit/delete all payment records for a student.
    /// Shows complete history across all years and terms.
    /// </summary>
    public partial class PaymentEditHistoryWindow : Window
    {
        private readonly int studentId;
        private readonly string studentName;

        /// <summary>
        /// Re-read from the grid on every use; null when no row is selected.
        /// </summary>
        private PaymentMaintenanceService.EditablePayment SelectedPayment =>
            dgPayments.SelectedItem as PaymentMaintenanceService.EditablePayment;

        public PaymentEditHistoryWindow(int studentId, string studentName)
        {
            InitializeComponent();
            BrandingService.ApplyWindowBranding(this);
            this.studentId = studentId;
            this.studentName = studentName;
            txtTitle.Text = "Edit Payment History - " + studentName;
            LoadPayments();
        }

        private void LoadPayments()
        {
            dgPayments.ItemsSource = PaymentMaintenanceService.GetPayments(studentId);
            // Replacing the grid's source drops the selection, and the form is emptied to match.
            ClearForm();
        }

        private void dgPayments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var payment = SelectedPayment;
            // Runs when a reload clears the selection, leaving blank fields rather than stale
            // values.
            if (payment == null) { ClearForm(); return; }

            // Populate edit fields from selected row
            foreach (ComboBoxItem item in cmbFeeType.Items)
                item.IsSelected = item.Content.ToString() == payment.FeeType;

            // The stored pesewa amount is converted by Money.ToDecimal and shown with two decimal
            // places.
            txtAmount.Text = Money.ToDecimal(payment.AmountPesewas).ToString("0.00");
            txtAcademicYear.Text = payment.AcademicYear;

            // Fee type and term match item text exactly and case-sensitively, and an unmatched
            // value leaves that combo empty, so Save refuses until one is picked.
            foreach (ComboBoxItem item in cmbTerm.Items)
                item.IsSelected = item.Content.ToString() == payment.Term;
        }

        private void btnSaveEdit_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPayment == null)
            {
                MessageBox.Show("Please select a payment first.", "Edit Payment", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var feeTypeItem = cmbFeeType.SelectedItem as ComboBoxItem;
            var termItem = cmbTerm.SelectedItem as ComboBoxItem;
            string feeType = feeTypeItem?.Content?.ToString();
            string term = termItem?.Content?.ToString();

            // The amount must parse to pesewas and be above zero, so a zero, negative or
            // non-numeric amount is rejected.
            if (string.IsNullOrWhiteSpace(feeType) ||
                string.IsNullOrWhiteSpace(term) ||
                string.IsNullOrWhiteSpace(txtAcademicYear.Text) ||
                !Money.TryParsePesewas(txtAmount.Text, out long amount) ||
                amount <= 0)
            {
                MessageBox.Show("Please enter a valid payment type, amount, academic year and term.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show($"Update this saved payment for {studentName}?", "Confirm Payment Edit", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The update targets the selected row's Id and uses the combo texts with a trimmed
            // year.
            PaymentMaintenanceService.UpdatePayment(
                SelectedPayment.Id, feeType, amount, txtAcademicYear.Text.Trim(), term);

            MessageBox.Show("Payment updated.", "Edit Payment", MessageBoxButton.OK, MessageBoxImage.Information);
            LoadPayments();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPayment == null)
            {
                MessageBox.Show("Please select a payment first.", "Delete Payment", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The prompt shows the row's Amount property, not the edited text box value.
            if (MessageBox.Show(
                $"Delete {SelectedPayment.Amount} payment for {studentName}?\n\nThis cannot be undone inside the app.",
                "Confirm Payment Delete", MessageBoxButton.YesNo, MessageBoxImage.Error) != MessageBoxResult.Yes)
                return;

            PaymentMaintenanceService.DeletePayment(SelectedPayment.Id);
            MessageBox.Show("Payment deleted.", "Delete Payment", MessageBoxButton.OK, MessageBoxImage.Information);
            LoadPayments();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Removes the selection from both combos and empties the text fields.
        /// </summary>
        private void ClearForm()
        {
            cmbFeeType.SelectedItem = null;
            cmbTerm.SelectedItem = null;
            txtAmount.Clear();
            txtAcademicYear.Clear();
        }
    }
}
