/*
 * Runs the fee-payment desk window. The constructor reads the active academic cycle, selects the
 * matching term and fills the student list from the Students table. Any change of student or term
 * recomputes bill, paid and balance through FinanceService and reloads the history grid.
 * Processing a payment re-reads the totals, checks them, inserts a Payments row, texts the
 * receipt, refreshes the figures and then opens the receipt window. Every lookup and insert uses
 * the active cycle's year; only the term comes from the combo box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GaldeRio.Services;

namespace GaldeRio;

public partial class PaymentWindow : Window
{
    /// <summary>
    /// Read once in the constructor. Its Year is used everywhere; its Term only decides which term
    /// is selected when the window opens.
    /// </summary>
    private readonly AcademicCycle activeCycle;
    private readonly int preselectedStudentId;

    /// <summary>
    /// Passes 0, which LoadStudentsIntoDropdown treats as no preselection because it only looks up
    /// ids greater than zero.
    /// </summary>
    public PaymentWindow() : this(0)
    {
    }

    public PaymentWindow(int studentId)
    {
        // Order matters: controls exist only after InitializeComponent, and SelectActiveTerm
        // compares against activeCycle. Selecting the term fires UpdateBalanceDisplay while no
        // student is selected, so it returns early; the first real calculation comes from the
        // preselected student, if any.
        InitializeComponent();
        preselectedStudentId = studentId;
        activeCycle = DatabaseService.GetAcademicCycle();
        txtAcademicCycle.Text = $"Active cycle: {activeCycle.Year} / {activeCycle.Term}";
        // Hidden only when IsTeacher is true. With no signed-in user the comparison is false, so
        // the button stays visible, and editing still needs the password dialog.
        btnEditPayment.Visibility = AuthService.CurrentUser?.IsTeacher == true ? Visibility.Collapsed : Visibility.Visible;
        SelectActiveTerm();
        LoadStudentsIntoDropdown();
    }

    private void SelectActiveTerm()
    {
        // Matches the item text ignoring case, so a stored term "second-term" selects "Second-Term". If
        // nothing matches, no term is selected and the figures stay blank until staff pick one.
        foreach (var item in cmbTerm.Items)
        {
            if (item is ComboBoxItem cbi && string.Equals(cbi.Content.ToString(), activeCycle.Term, StringComparison.OrdinalIgnoreCase))
            {
                cbi.IsSelected = true;
                break;
            }
        }
    }

    /// <summary>
    /// Row shape for the student combo. DisplayName is what the combo shows, ParentPhone receives
    /// the text receipt and ClassLevel goes on the printed receipt.
    /// </summary>
    public class StudentItem
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
        public string ParentPhone { get; set; }
        public string StudentGroup { get; set; }
        public string EntryGroup { get; set; }
        public string EnrollmentAcademicYear { get; set; }
        public string EnrollmentTerm { get; set; }
        public string Department { get; set; }
        public string ClassLevel { get; set; }
    }

    private void LoadStudentsIntoDropdown()
    {
        var students = new List<StudentItem>();

        try
        {
            using var connection = DatabaseService.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                        SELECT Id, FirstName, MiddleName, LastName, FatherPhone, StudentGroup, EntryGroup, EnrollmentAcademicYear, EnrollmentTerm, Department, ClassLevel
                        FROM Students
                        ORDER BY LastName, FirstName";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // DBNull.ToString() returns an empty string, so null columns arrive as "" rather
                // than null. BuildFullName then drops an empty middle name.
                students.Add(new StudentItem
                {
                    Id = Convert.ToInt32(reader["Id"]),
                    DisplayName = BuildFullName(reader["FirstName"].ToString()!, reader["MiddleName"].ToString()!, reader["LastName"].ToString()!),
                    ParentPhone = reader["FatherPhone"].ToString()!,
                    StudentGroup = reader["StudentGroup"].ToString()!,
                    EntryGroup = reader["EntryGroup"].ToString()!,
                    EnrollmentAcademicYear = reader["EnrollmentAcademicYear"].ToString()!,
                    EnrollmentTerm = reader["EnrollmentTerm"].ToString()!,
                    Department = reader["Department"].ToString()!,
                    ClassLevel = reader["ClassLevel"].ToString()!
                });
            }

            cmbStudents.ItemsSource = students;

            if (preselectedStudentId > 0)
            {
                // An id not in the list gives null and leaves nothing selected. A match raises
                // SelectionChanged, which runs UpdateBalanceDisplay.
                cmbStudents.SelectedItem = students.FirstOrDefault(student => student.Id == preselectedStudentId);
            }
        }
        catch (Exception ex)
        {
            // On failure ItemsSource is never set, so the window stays open with no student to
            // choose.
            MessageBox.Show($"Students could not be loaded.\n\n{ex.Message}", "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shared by both combos and also called directly with null arguments after a payment or an
    /// edit. It reads only the controls, never its parameters, so the nulls are harmless.
    /// </summary>
    private void UpdateBalanceDisplay(object sender, SelectionChangedEventArgs e)
    {
        if (cmbStudents.SelectedItem == null || cmbTerm.SelectedItem == null)
        {
            return;
        }

        var selectedStudent = (StudentItem)cmbStudents.SelectedItem;
        var selectedTermName = ((ComboBoxItem)cmbTerm.SelectedItem).Content.ToString()!;

        try
        {
            // Scoped to the active year and the chosen term, so picking another term shows that
            // term's figures within the same year.
            var totals = FinanceService.GetStudentTotals(selectedStudent.Id, new AcademicCycle(activeCycle.Year, selectedTermName));
            var balanceValue = totals.BalancePesewas;

            txtTotalBill.Text = Money.Format(totals.TotalBillPesewas);
            txtTotalPaid.Text = Money.Format(totals.TotalCollectedPesewas);
            txtBalance.Text = Money.Format(balanceValue);
            // Zero or less shows green, for example a settled balance of 0. Anything still owing
            // shows crimson.
            txtBalance.Foreground = balanceValue <= 0 ? Brushes.MediumSeaGreen : Brushes.Crimson;
            LoadPaymentHistory(selectedStudent, selectedTermName);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Balance could not be calculated.\n\n{ex.Message}", "Ledger Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void btnProcessPayment_Click(object sender, RoutedEventArgs e)
    {
        if (cmbStudents.SelectedItem == null || cmbTerm.SelectedItem == null || cmbFeeType.SelectedItem == null || string.IsNullOrWhiteSpace(txtAmount.Text))
        {
            MessageBox.Show("Please fill out all fields.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var selectedStudent = (StudentItem)cmbStudents.SelectedItem;
        var selectedTerm = ((ComboBoxItem)cmbTerm.SelectedItem).Content.ToString()!;
        var selectedFeeType = ((ComboBoxItem)cmbFeeType.SelectedItem).Content.ToString()!;

        // Text that fails to parse, and amounts of zero or less, are rejected before any database
        // work.
        if (!Money.TryParsePesewas(txtAmount.Text, out long amountPesewas) || amountPesewas <= 0)
        {
            MessageBox.Show("Please enter a valid positive payment amount.", "Invalid Amount", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Totals are fetched again instead of reusing the on-screen figures, so the checks
            // below see the ledger as it stands now.
            var totals = FinanceService.GetStudentTotals(selectedStudent.Id, new AcademicCycle(activeCycle.Year, selectedTerm));
            var balanceValue = totals.BalancePesewas;

            // Checks run in order: missing bill, then nothing owed, then too much. With a balance
            // of 50000 pesewas, 60000 is refused, while 50000 is accepted and leaves newBalance at
            // 0.
            if (totals.TotalBillPesewas <= 0)
            {
                MessageBox.Show("No bill has been configured for this student up to the selected academic cycle.", "Missing Bill", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (balanceValue <= 0)
            {
                MessageBox.Show("This student is no longer owing for the selected term.", "No Balance Due", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (amountPesewas > balanceValue)
            {
                MessageBox.Show($"The payment is greater than the outstanding balance of {Money.Format(balanceValue)}.", "Overpayment Blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // One timestamp serves both the stored row and the receipt, so the two always agree.
            var paymentDate = DateTimeOffset.Now;
            // The returned row id becomes the receipt number. The row is written before the text
            // is attempted, so a failed text never removes a saved payment.
            long receiptNumber = SavePayment(selectedStudent.Id, selectedFeeType, amountPesewas, selectedTerm, paymentDate);
            // Derived from the balance read before saving rather than read back from the database.
            var newBalance = balanceValue - amountPesewas;

            // ProcessedBy uses FullName, then Username, then "Unknown" when no user is signed in.
            var receipt = new PaymentReceiptInfo
            {
                ReceiptNumber = receiptNumber,
                PaymentDate = paymentDate,
                StudentName = selectedStudent.DisplayName,
                ClassLevel = selectedStudent.ClassLevel,
                AcademicYear = activeCycle.Year,
                Term = selectedTerm,
                PaidFor = selectedFeeType,
                TotalBillPesewas = totals.TotalBillPesewas,
                AmountPaidPesewas = amountPesewas,
                BalancePesewas = newBalance,
                ProcessedBy = !string.IsNullOrWhiteSpace(AuthService.CurrentUser?.FullName) ? AuthService.CurrentUser!.FullName : AuthService.CurrentUser?.Username ?? "Unknown"
            };

            string message = $"Payment received: {Money.Format(amountPesewas)} for {selectedStudent.DisplayName} ({activeCycle.Year} - {selectedTerm}). Remaining balance: {Money.Format(newBalance)}. Thank you. - {SmsService.SenderId}";
            // A send failure is reported through smsResult. An exception here reaches the catch
            // below after the payment row already exists.
            var smsResult = await SmsService.SendPaymentReceiptAsync(selectedStudent.ParentPhone, message);

            // Re-reads totals and history so the screen reflects the payment just saved.
            UpdateBalanceDisplay(null!, null!);
            txtAmount.Clear();

            if (smsResult.Success)
            {
                MessageBox.Show($"Payment logged.\n\nAmount: {Money.Format(amountPesewas)}\nNew balance: {Money.Format(newBalance)}\n\nSMS receipt delivered.", "Ledger Updated", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"Payment logged.\n\nAmount: {Money.Format(amountPesewas)}\nNew balance: {Money.Format(newBalance)}\n\nSMS not sent: {smsResult.Message}", "Ledger Updated", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Opens modally only after staff dismiss the confirmation message.
            var receiptWindow = new PaymentReceiptWindow(receipt) { Owner = this };
            receiptWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Payment could not be processed.\n\n{ex.Message}", "Payment Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads the term rows the finance service returns up to the selected term of the active year.
    /// The grid shows only their year and term.
    /// </summary>
    private void LoadPaymentHistory(StudentItem student, string term)
    {
        try
        {
            var history = FinanceService.GetStudentTermHistory(student.Id, new AcademicCycle(activeCycle.Year, term));
            dgPaymentHistory.ItemsSource = history;
            txtHistoryStudent.Text = $"{student.DisplayName} - history from registration through {activeCycle.Year} / {term}";
        }
        catch (Exception ex)
        {
            // Clearing the source keeps a previous student's rows from staying on screen beside
            // the error text.
            dgPaymentHistory.ItemsSource = null;
            txtHistoryStudent.Text = "Payment history could not be loaded.";
            MessageBox.Show($"Payment history could not be loaded.\n\n{ex.Message}", "History Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens details for the highlighted history row; nothing happens without a selected student.
    /// </summary>
    private void dgPaymentHistory_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (cmbStudents.SelectedItem is not StudentItem student)
        {
            return;
        }

        if (dgPaymentHistory.SelectedItem is FinanceTermHistoryItem selectedTerm)
        {
            ShowPaymentHistoryDetails(student, selectedTerm);
        }
    }

    /// <summary>
    /// Takes the history row from the clicked element's Tag rather than from the grid selection.
    /// </summary>
    private void btnHistoryDetails_Click(object sender, RoutedEventArgs e)
    {
        if (cmbStudents.SelectedItem is not StudentItem student)
        {
            return;
        }

        if (sender is FrameworkElement { Tag: FinanceTermHistoryItem selectedTerm })
        {
            ShowPaymentHistoryDetails(student, selectedTerm);
        }
    }

    private void ShowPaymentHistoryDetails(StudentItem student, FinanceTermHistoryItem selectedTerm)
    {
        // This local activeCycle shadows the field: it keeps the field's year but uses the
        // currently selected term. History rows exist only after a term was selected, so the cast
        // has a term to read.
        var activeTerm = ((ComboBoxItem)cmbTerm.SelectedItem!).Content.ToString()!;
        var activeCycle = new AcademicCycle(this.activeCycle.Year, activeTerm);
        var detailsCycle = new AcademicCycle(selectedTerm.AcademicYear, selectedTerm.Term);
        var detailsWindow = new PaymentHistoryWindow(student.Id, student.DisplayName, activeCycle, detailsCycle)
        {
            Owner = this
        };
        detailsWindow.ShowDialog();
    }

    private void btnEditPayment_Click(object sender, RoutedEventArgs e)
    {
        // The edit window opens only when the password dialog reports Verified; otherwise the
        // click ends here.
        var pwWindow = new SystemAdminPasswordWindow() { Owner = this };
        pwWindow.ShowDialog();
        if (!pwWindow.Verified)
        {
            return;
        }

        var window = new PaymentEditStudentWindow() { Owner = this };
        window.ShowDialog();
        
        // Stored payments may have changed during the edit, so history and totals are reloaded for
        // the current selection.
        if (cmbStudents.SelectedItem is StudentItem student && cmbTerm.SelectedItem is ComboBoxItem termItem)
        {
            LoadPaymentHistory(student, termItem.Content.ToString()!);
            UpdateBalanceDisplay(null!, null!);
        }
    }

    /// <summary>
    /// Skips empty or whitespace parts, so "A", "", "B" becomes "A B" with no double space.
    /// </summary>
    private static string BuildFullName(string firstName, string middleName, string lastName)
    {
        return string.Join(" ", new[] { firstName, middleName, lastName }.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Stores the amount twice, as a decimal in Amount via Money.ToDecimal and as whole pesewas in
    /// AmountPesewas. The date is written as a round-trip "O" string that keeps its offset.
    /// last_insert_rowid() runs on the same connection, so it returns this insert's id.
    /// </summary>
    private long SavePayment(int studentId, string feeType, long amountPesewas, string term, DateTimeOffset paymentDate)
    {
        using var connection = DatabaseService.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
                    INSERT INTO Payments (StudentId, FeeType, Amount, AmountPesewas, PaymentDate, Term, AcademicYear)
                    VALUES (@studentId, @feeType, @legacyAmount, @amountPesewas, @paymentDate, @term, @year);
                    SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@studentId", studentId);
        cmd.Parameters.AddWithValue("@feeType", feeType);
        cmd.Parameters.AddWithValue("@legacyAmount", Money.ToDecimal(amountPesewas));
        cmd.Parameters.AddWithValue("@amountPesewas", amountPesewas);
        cmd.Parameters.AddWithValue("@paymentDate", paymentDate.ToString("O"));
        cmd.Parameters.AddWithValue("@term", term);
        cmd.Parameters.AddWithValue("@year", activeCycle.Year);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }
}
