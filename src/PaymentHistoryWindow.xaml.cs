/*
 * Shows a student's fee history up to a target term and the payments recorded for whichever term
 * row is selected. The constructor loads the term list once. LoadHistory preselects the requested
 * term, or falls back to the last row. Both that preselection and later row clicks go through
 * LoadPaymentDetails, which queries FinanceService again for the chosen term.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GaldeRio.Services;

namespace GaldeRio;

public partial class PaymentHistoryWindow : Window
{
    private readonly int studentId;
    private readonly string studentName;
    private readonly AcademicCycle targetCycle;
    private readonly AcademicCycle selectedCycle;

    /// <summary>
    /// Uses the target term as the preselected term as well.
    /// </summary>
    public PaymentHistoryWindow(int studentId, string studentName, AcademicCycle targetCycle)
        : this(studentId, studentName, targetCycle, targetCycle)
    {
    }

    public PaymentHistoryWindow(int studentId, string studentName, AcademicCycle targetCycle, AcademicCycle selectedCycle)
    {
        InitializeComponent();

        this.studentId = studentId;
        this.studentName = studentName;
        this.targetCycle = targetCycle;
        this.selectedCycle = selectedCycle;
        txtStudent.Text = $"{studentName} - history through {targetCycle.Year} / {targetCycle.Term}";

        LoadHistory();
    }

    private void LoadHistory()
    {
        var terms = FinanceService.GetStudentTermHistory(studentId, targetCycle);
        dgTerms.ItemsSource = terms;

        // If the requested year and term are not in the returned list, the last row returned is
        // selected instead.
        FinanceTermHistoryItem? selected = terms.FirstOrDefault(term => term.AcademicYear == selectedCycle.Year && term.Term == selectedCycle.Term)
                                           ?? terms.LastOrDefault();
        if (selected != null)
        {
            dgTerms.SelectedItem = selected;
            // Scrolls the preselected row into view so it stays visible in a long list.
            dgTerms.ScrollIntoView(selected);
            LoadPaymentDetails(selected);
        }
        else
        {
            // An empty history clears the details grid instead of leaving rows from an earlier
            // load.
            txtSelectedTerm.Text = "No payment history is available.";
            dgPaymentDetails.ItemsSource = null;
        }
    }

    private void dgTerms_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The type test skips events where the selection was cleared and SelectedItem is null.
        if (dgTerms.SelectedItem is FinanceTermHistoryItem selected)
        {
            LoadPaymentDetails(selected);
        }
    }

    private void LoadPaymentDetails(FinanceTermHistoryItem selected)
    {
        // Rebuilds the cycle from the row's own year and term to use as the query key.
        var cycle = new AcademicCycle(selected.AcademicYear, selected.Term);
        var rows = FinanceService.GetPaymentDetails(studentId, cycle);
        txtSelectedTerm.Text = rows.Count == 0
            ? $"{selected.AcademicYear} / {selected.Term}: no payment has been recorded for this term."
            : $"{selected.AcademicYear} / {selected.Term}: {rows.Count} payment record(s).";
        dgPaymentDetails.ItemsSource = rows;
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
