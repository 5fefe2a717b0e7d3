/*
 * Lists parent phone contacts for students that match a scope filter and texts each one a message
 * built from a shared template. The filter controls feed BuildRecipients. It queries students,
 * looks up each student's fee totals for the active cycle, and adds up to two deduplicated parent
 * rows per student to the observable collection bound to the grid. Sending walks a snapshot of
 * that collection, fills in placeholders for each recipient and updates each row's Status as
 * results come back. The cycle is read once at construction, so balances and term placeholders use
 * it for the window's whole lifetime.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using GaldeRio.Services;

namespace GaldeRio;

public partial class BulkParentSmsWindow : Window
{
    /// <summary>
    /// The grid is bound to this one instance, so reloads clear and refill it rather than assigning
    /// a new collection.
    /// </summary>
    private readonly ObservableCollection<ParentSmsRecipient> recipients = new();
    private readonly AcademicCycle activeCycle;

    /// <summary>
    /// One row per parent contact. Only Status raises PropertyChanged, because it is the only value
    /// changed after the row is created, while sending.
    /// </summary>
    public sealed class ParentSmsRecipient : INotifyPropertyChanged
    {
        private string status = string.Empty;

        public int StudentId { get; set; }
        public string ParentName { get; set; } = string.Empty;
        public string WardName { get; set; } = string.Empty;
        public string ClassLevel { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public long TotalBillPesewas { get; set; }
        public long BalancePesewas { get; set; }
        /// <summary>
        /// Computed on each read from BalancePesewas, which is already clamped to zero or more when
        /// rows are built.
        /// </summary>
        public string BalanceText => Money.Format(BalancePesewas);
        public string Status
        {
            get => status;
            set { status = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// activeCycle must be set before LoadFilterOptions. Selecting the first department there
    /// raises Filter_Changed, which already loads recipients and needs the cycle.
    /// </summary>
    public BulkParentSmsWindow()
    {
        InitializeComponent();
        BrandingService.ApplyWindowBranding(this);
        activeCycle = DatabaseService.GetAcademicCycle();
        dgRecipients.ItemsSource = recipients;
        LoadFilterOptions();
        LoadRecipients();
    }

    private void LoadFilterOptions()
    {
        cmbDepartment.Items.Clear();
        foreach (var department in SchoolCatalog.Departments.Keys)
            cmbDepartment.Items.Add(department);

        // Picks the first department so the class list has something to derive from. The index is
        // -1 when the catalog has no departments.
        cmbDepartment.SelectedIndex = cmbDepartment.Items.Count > 0 ? 0 : -1;
        LoadClassOptions();
        ApplyFilterControlState();
    }

    /// <summary>
    /// Shows only the selected department's classes. It falls back to every class when no
    /// department is selected or the selected name is not in the catalog.
    /// </summary>
    private void LoadClassOptions()
    {
        var department = cmbDepartment.SelectedItem?.ToString();
        cmbClass.Items.Clear();
        if (!string.IsNullOrWhiteSpace(department) &&
            SchoolCatalog.Departments.TryGetValue(department, out var departmentClasses))
        {
            foreach (var className in departmentClasses)
                cmbClass.Items.Add(className);
        }
        else
        {
            foreach (var className in SchoolCatalog.AllClasses)
                cmbClass.Items.Add(className);
        }

        cmbClass.SelectedIndex = cmbClass.Items.Count > 0 ? 0 : -1;
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // SelectionChanged and Checked can fire during InitializeComponent, for example for the
        // pre-selected Entire School item, before the later controls are assigned. Returning then
        // avoids touching null fields.
        if (cmbScope == null || cmbDepartment == null || cmbClass == null) return;
        // Only a department change rebuilds the class list. The new class selection raises this
        // handler again with cmbClass as the sender.
        if (sender == cmbDepartment) LoadClassOptions();
        ApplyFilterControlState();
        LoadRecipients();
    }

    private void ApplyFilterControlState()
    {
        var scope = GetSelectedScope();
        // Department scope enables only the department box. Class scope enables both so the
        // department can narrow the class list, though the query filters on class alone.
        cmbDepartment.IsEnabled = scope == "Department" || scope == "Class";
        cmbClass.IsEnabled = scope == "Class";
    }

    private void LoadRecipients()
    {
        // Guards calls that arrive during InitializeComponent, before the grid exists.
        if (dgRecipients == null) return;
        recipients.Clear();
        // A failed query leaves the list empty and reports the error instead of letting it escape
        // the event handler.
        try
        {
            foreach (var recipient in BuildRecipients())
                recipients.Add(recipient);
            txtPreview.Text = $"{recipients.Count} parent message{(recipients.Count == 1 ? "" : "s")} ready.";
        }
        catch (Exception ex)
        {
            txtPreview.Text = "Recipients could not be loaded.";
            MessageBox.Show("Recipients could not be loaded.\n\n" + ex.Message, "SMS Recipients",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private List<ParentSmsRecipient> BuildRecipients()
    {
        var scope = GetSelectedScope();
        var department = cmbDepartment.SelectedItem?.ToString() ?? string.Empty;
        var className = cmbClass.SelectedItem?.ToString() ?? string.Empty;
        var outstandingOnly = chkOutstandingOnly.IsChecked == true;
        var results = new List<ParentSmsRecipient>();
        var seenStudentPhones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        // WHERE 1 = 1 lets each scope append " AND ..." without tracking whether a condition came
        // first. Entire School appends nothing, so the department and class selections are
        // ignored.
        var sql = @"
                    SELECT Id, FirstName, MiddleName, LastName, Department, ClassLevel,
                           FatherName, FatherPhone, MotherName, MotherPhone
                    FROM Students
                    WHERE 1 = 1";

        if (scope == "Department")
        {
            sql += " AND Department = @department";
            command.Parameters.AddWithValue("@department", department);
        }
        else if (scope == "Class")
        {
            sql += " AND ClassLevel = @classLevel";
            command.Parameters.AddWithValue("@classLevel", className);
        }
        sql += " ORDER BY Department, ClassLevel, LastName, FirstName";
        command.CommandText = sql;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var studentId = Convert.ToInt32(reader["Id"]);
            // Totals are fetched per student while the reader is still open. A negative balance
            // counts as zero, so with the outstanding filter on, such students are skipped.
            var totals = FinanceService.GetStudentTotals(studentId, activeCycle);
            var balance = Math.Max(0L, totals.BalancePesewas);
            if (outstandingOnly && balance <= 0L) continue;

            var wardName = BuildFullName(
                reader["FirstName"].ToString() ?? string.Empty,
                reader["MiddleName"].ToString() ?? string.Empty,
                reader["LastName"].ToString() ?? string.Empty);

            // Father and mother are each offered. The shared set drops the second when both phones
            // normalize to the same digits for this student.
            AddParentRecipient(results, seenStudentPhones, studentId, wardName,
                reader["ClassLevel"].ToString() ?? string.Empty,
                reader["FatherName"].ToString() ?? string.Empty,
                reader["FatherPhone"].ToString() ?? string.Empty, totals);

            AddParentRecipient(results, seenStudentPhones, studentId, wardName,
                reader["ClassLevel"].ToString() ?? string.Empty,
                reader["MotherName"].ToString() ?? string.Empty,
                reader["MotherPhone"].ToString() ?? string.Empty, totals);
        }

        return results;
    }

    /// <summary>
    /// Skips contacts whose phone normalizes to empty. Duplicates are keyed by student and phone,
    /// so student 7 with both parents on one number gives key "7:digits" once. A number shared by
    /// two siblings still gets one message per child. Phone keeps the original text, and only
    /// deduplication uses the digits.
    /// </summary>
    private static void AddParentRecipient(List<ParentSmsRecipient> results,
        HashSet<string> seenStudentPhones, int studentId, string wardName, string classLevel,
        string parentName, string phone, FinanceTotals totals)
    {
        var normalizedPhone = NormalizePhoneForDeduplication(phone);
        if (string.IsNullOrWhiteSpace(normalizedPhone)) return;
        var key = $"{studentId}:{normalizedPhone}";
        if (!seenStudentPhones.Add(key)) return;

        results.Add(new ParentSmsRecipient
        {
            StudentId = studentId,
            ParentName = string.IsNullOrWhiteSpace(parentName) ? "Parent" : parentName.Trim(),
            WardName = wardName,
            ClassLevel = classLevel,
            Phone = phone,
            TotalBillPesewas = totals.TotalBillPesewas,
            BalancePesewas = Math.Max(0L, totals.BalancePesewas),
            Status = "Ready"
        });
    }

    private void btnInsertTag_Click(object sender, RoutedEventArgs e)
    {
        // The XAML uses {} escaping, so Tag holds a literal placeholder such as {ParentName}. The
        // tag is inserted at the caret, the caret moves past it, and focus goes back from the
        // clicked button.
        if (sender is FrameworkElement element && element.Tag?.ToString() is string tag)
        {
            var caret = txtMessage.CaretIndex;
            txtMessage.Text = txtMessage.Text.Insert(caret, tag);
            txtMessage.CaretIndex = caret + tag.Length;
            txtMessage.Focus();
        }
    }

    private async void btnSend_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order: empty template, no recipients, SMS not configured, then user
        // confirmation. Any of them returns before anything is sent.
        var template = txtMessage.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(template))
        {
            MessageBox.Show("Please type a message before sending.", "Message Required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (recipients.Count == 0)
        {
            MessageBox.Show("No parent recipients match the selected filter.", "No Recipients",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!SmsService.IsConfigured)
        {
            MessageBox.Show("SMS is not configured. Set ZENNEBEX_MNOTIFY_API_KEY first.",
                "SMS Not Configured", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var confirm = MessageBox.Show(
            $"Send this message to {recipients.Count} parent contact{(recipients.Count == 1 ? "" : "s")}?",
            "Confirm Bulk SMS", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        // Disabling the button blocks a second run while the awaits keep the UI responsive. The
        // finally block re-enables it even if a send throws.
        btnSend.IsEnabled = false;
        var sent = 0;
        var failed = 0;
        try
        {
            // Iterates a copy because changing a filter during an await clears and refills
            // recipients, which would otherwise break enumeration of the live collection. Messages
            // go out one at a time, each awaited before the next.
            foreach (var recipient in recipients.ToList())
            {
                recipient.Status = "Sending...";
                var message = RenderMessage(template, recipient);
                var result = await SmsService.SendSmsAsync(recipient.Phone, message);
                if (result.Success) { sent++; recipient.Status = "Sent"; }
                else { failed++; recipient.Status = result.Message; }
                txtPreview.Text = $"Sending complete so far: {sent} sent, {failed} failed.";
            }
            MessageBox.Show($"Bulk SMS complete.\n\nSent: {sent}\nFailed: {failed}",
                "Bulk SMS Result", MessageBoxButton.OK, failed == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            btnSend.IsEnabled = true;
        }
    }

    /// <summary>
    /// Placeholders are replaced only on exact, case-sensitive matches. {StudentName} and {Balance}
    /// are aliases for {WardName} and {LeftToPay}, and any other braces stay as typed. For example,
    /// "Dear {ParentName}" with a blank father name renders "Dear Parent".
    /// </summary>
    private string RenderMessage(string template, ParentSmsRecipient recipient)
    {
        var leftToPay = Money.Format(recipient.BalancePesewas);
        return (template ?? string.Empty)
            .Replace("{ParentName}", recipient.ParentName)
            .Replace("{WardName}", recipient.WardName)
            .Replace("{StudentName}", recipient.WardName)
            .Replace("{Class}", recipient.ClassLevel)
            .Replace("{Balance}", leftToPay)
            .Replace("{LeftToPay}", leftToPay)
            .Replace("{AcademicYear}", activeCycle.Year)
            .Replace("{Term}", activeCycle.Term)
            .Replace("{TotalBill}", Money.Format(recipient.TotalBillPesewas));
    }

    private string GetSelectedScope()
    {
        // Returns the item's display text, so the "Department" and "Class" comparisons depend on
        // the XAML Content strings matching exactly. No selection means Entire School.
        if (cmbScope.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            return item.Content?.ToString() ?? "Entire School";
        return "Entire School";
    }

    /// <summary>
    /// Blank parts are dropped, so a missing middle name leaves a single space: First, "", Last
    /// gives "First Last".
    /// </summary>
    private static string BuildFullName(string firstName, string middleName, string lastName) =>
        string.Join(" ", new[] { firstName, middleName, lastName }
            .Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// Keeps digits only and drops a 0 that follows a leading 233, so "+233 024 123 4567" becomes
    /// 233241234567, the same key as "233241234567". Fewer than 8 digits returns empty, so the
    /// contact is skipped.
    /// </summary>
    private static string NormalizePhoneForDeduplication(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return string.Empty;
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.StartsWith("2330", StringComparison.Ordinal)) digits = "233" + digits[4..];
        return digits.Length >= 8 ? digits : string.Empty;
    }

    private void btnClose_Click(object sender, RoutedEventArgs e) => Close();
}
