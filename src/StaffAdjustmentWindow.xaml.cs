/*
 * Edits one staff member's salary deductions and additions for one month. It loads the stored
 * amounts, lets the user change them as decimal money, and saves all seven back as whole pesewas.
 * Nothing is saved unless every field parses. Saved turns true only after a successful save, so it
 * can be read once the window has closed.
 */
using GaldeRio.Services;
using System.Windows;

namespace GaldeRio;

public partial class StaffAdjustmentWindow : Window
{
    private readonly int staffId;
    private readonly string monthKey;
    public bool Saved { get; private set; }

    public StaffAdjustmentWindow(int staffId, string staffName, string monthKey)
    {
        InitializeComponent();
        this.staffId = staffId;
        this.monthKey = monthKey;
        txtStaff.Text = staffName + " - " + monthKey;
        LoadAdjustment();
    }

    private void LoadAdjustment()
    {
        var adjustment = StaffPayrollService.GetAdjustment(staffId, monthKey);
        // Stored amounts are long pesewas; each is shown as a decimal with two places.
        txtTax.Text = Money.ToDecimal(adjustment.TaxPesewas).ToString("0.00");
        txtLoan.Text = Money.ToDecimal(adjustment.LoanPesewas).ToString("0.00");
        txtSanction.Text = Money.ToDecimal(adjustment.SanctionPesewas).ToString("0.00");
        txtOverTime.Text = Money.ToDecimal(adjustment.OverTimePesewas).ToString("0.00");
        txtRefund.Text = Money.ToDecimal(adjustment.RefundPesewas).ToString("0.00");
        txtAllowance.Text = Money.ToDecimal(adjustment.AllowancePesewas).ToString("0.00");
        txtBonus.Text = Money.ToDecimal(adjustment.BonusPesewas).ToString("0.00");
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        // The chain stops at the first field that fails to parse, and nothing is saved in that
        // case.
        if (!TryReadAmount(txtTax.Text, out long tax) ||
            !TryReadAmount(txtLoan.Text, out long loan) ||
            !TryReadAmount(txtSanction.Text, out long sanction) ||
            !TryReadAmount(txtOverTime.Text, out long overTime) ||
            !TryReadAmount(txtRefund.Text, out long refund) ||
            !TryReadAmount(txtAllowance.Text, out long allowance) ||
            !TryReadAmount(txtBonus.Text, out long bonus))
        {
            MessageBox.Show("Please enter valid money amounts. Use 0.00 where nothing applies.",
                "Invalid Amount", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Exceptions from the save are not caught here, so Saved stays false if it throws.
        StaffPayrollService.SaveAdjustment(new StaffPayrollAdjustment
        {
            StaffId = staffId,
            MonthKey = monthKey,
            TaxPesewas = tax,
            LoanPesewas = loan,
            SanctionPesewas = sanction,
            OverTimePesewas = overTime,
            RefundPesewas = refund,
            AllowancePesewas = allowance,
            BonusPesewas = bonus
        });
        Saved = true;
        MessageBox.Show("Salary deductions and additions saved.", "Payroll", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }

    private static bool TryReadAmount(string? text, out long amountPesewas)
    {
        // Blank counts as 0, so empty fields are accepted. Text that Money.TryParsePesewas rejects
        // fails, as does a negative amount, so "-5" blocks the save.
        if (string.IsNullOrWhiteSpace(text))
        {
            amountPesewas = 0;
            return true;
        }

        return Money.TryParsePesewas(text, out amountPesewas) && amountPesewas >= 0;
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e) => Close();
}
