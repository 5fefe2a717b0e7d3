/*
 * Shows one PaymentReceiptInfo supplied at construction in a fixed receipt layout and can print
 * that bordered panel. The constructor applies branding and stores the receipt, then LoadReceipt
 * copies its fields into named text blocks, passing pesewa amounts through Money.Format. Printing
 * resizes the panel to the printer's width for the duration of the job.
 */
using System;
using System.Windows;
using GaldeRio.Services;

namespace GaldeRio;

public partial class PaymentReceiptWindow : Window
{
    private readonly PaymentReceiptInfo receipt;

    public PaymentReceiptWindow(PaymentReceiptInfo receipt)
    {
        InitializeComponent();
        BrandingService.ApplyWindowBranding(this);
        this.receipt = receipt;
        LoadReceipt();
    }

    private void LoadReceipt()
    {
        ReportHeaderService.ApplyHeader(pnlSchoolHeader);
        txtReceiptNo.Text = $"Receipt #: {receipt.ReceiptNumber}";
        // Date and time both come from the offset converted to the machine's local zone, and the
        // time uses a 12-hour clock with AM/PM.
        txtDate.Text = receipt.PaymentDate.LocalDateTime.ToString("yyyy-MM-dd");
        txtTime.Text = receipt.PaymentDate.LocalDateTime.ToString("hh:mm tt");
        txtStudentName.Text = receipt.StudentName;
        txtClass.Text = receipt.ClassLevel;
        txtCycle.Text = receipt.AcademicYear + " / " + receipt.Term;
        txtPaidFor.Text = receipt.PaidFor;
        txtTotalBill.Text = Money.Format(receipt.TotalBillPesewas);
        txtAmountPaid.Text = Money.Format(receipt.AmountPaidPesewas);
        // A negative balance is shown as zero.
        txtBalance.Text = Money.Format(Math.Max(0, receipt.BalancePesewas));
        txtProcessedBy.Text = receipt.ProcessedBy;
    }

    private void btnPrint_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        // If the dialog is cancelled, nothing is printed and the layout is left as it is.
        if (dialog.ShowDialog() != true) return;

        double originalWidth = receiptPanel.Width;
        // The panel is never narrower than 220 units, even when the printer reports a smaller
        // area.
        double printWidth = Math.Max(220, dialog.PrintableAreaWidth);
        try
        {
            receiptPanel.Width = printWidth;
            // Height is unbounded so the whole receipt is laid out at the print width, then it is
            // arranged from the origin so it prints from the top-left.
            receiptPanel.Measure(new Size(printWidth, double.PositiveInfinity));
            receiptPanel.Arrange(new Rect(new Point(0, 0), receiptPanel.DesiredSize));
            receiptPanel.UpdateLayout();
            dialog.PrintVisual(receiptPanel, "ZENNEBEX Payment Receipt");
        }
        finally
        {
            // Runs even if printing throws, and clearing the local Width lets the on-screen layout
            // size the panel again.
            receiptPanel.Width = originalWidth;
            receiptPanel.ClearValue(WidthProperty);
        }
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
