/*
 * Staff hiring and editing form with a staff grid that has per-row actions. The same form adds or
 * updates a Staff row depending on editingStaffId: edit buttons set it and ResetForm sets it back
 * to zero. Ticking a category rebuilds the section checkboxes, and ticking a section rebuilds the
 * subject checkboxes. Ticked labels are stored as comma-separated text, which SetCheckedItems
 * splits back into ticks. Row buttons carry the staff Id in their Tag, and the pay button runs
 * payroll for the current month, texts each person, then shows payslips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using GaldeRio.Services;

namespace GaldeRio;

public partial class StaffWindow : Window
{
    /// <summary>
    /// Zero means the form adds a new record. A positive value is the Id of the row being updated;
    /// btnEditStaff_Click sets it and ResetForm clears it.
    /// </summary>
    private int editingStaffId;

    /// <summary>
    /// Grid row built by LoadStaffData. FullName is composed there from the two name columns, and
    /// BaseSalary is only a formatted view of the pesewas amount.
    /// </summary>
    public sealed class StaffRecord
    {
        public int Id { get; set; }
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string FullName { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Category { get; set; } = "";
        public string Section { get; set; } = "";
        public string Subjects { get; set; } = "";
        public string AssignedClasses { get; set; } = "";
        public long BaseSalaryPesewas { get; set; }
        public string BaseSalary => Money.Format(BaseSalaryPesewas);
    }

    public StaffWindow()
    {
        InitializeComponent();
        LoadStaffData();
    }

    /// <summary>
    /// Rebuilds the section boxes from scratch on every category change, which also empties the
    /// subjects and discards any section ticks. Someone ticked as both teaching and non-teaching
    /// gets all six sections. With neither ticked, both panels show a placeholder instead.
    /// </summary>
    private void Category_Changed(object sender, RoutedEventArgs e)
    {
        pnlSections.Children.Clear();
        pnlSubjects.Children.Clear();

        var categories = GetCheckedItems(pnlCategories);

        bool isTeaching = categories.Contains("Teaching Staff");
        bool isNonTeaching = categories.Contains("Non-Teaching Staff");

        if (isNonTeaching)
        {
            AddDynamicCheckbox(pnlSections, "Canteen", Section_Changed);
            AddDynamicCheckbox(pnlSections, "Store", Section_Changed);
            AddDynamicCheckbox(pnlSections, "Security", Section_Changed);
        }

        if (isTeaching)
        {
            AddDynamicCheckbox(pnlSections, "Class Teacher", Section_Changed);
            AddDynamicCheckbox(pnlSections, "Subject Teacher", Section_Changed);
            AddDynamicCheckbox(pnlSections, "Teaching Assistant", Section_Changed);
        }

        if (pnlSections.Children.Count == 0)
        {
            pnlSections.Children.Add(new TextBlock { Text = "No section required.", FontStyle = FontStyles.Italic, Foreground = Brushes.Gray });
            pnlSubjects.Children.Add(new TextBlock { Text = "No specific subjects required.", FontStyle = FontStyles.Italic, Foreground = Brushes.Gray });
        }
    }

    /// <summary>
    /// Rebuilds the subject boxes whenever a section box is ticked or unticked, so subject ticks
    /// are lost on each change. Class Teacher adds one combined entry and Subject Teacher adds the
    /// full subject list; ticking both gives both.
    /// </summary>
    private void Section_Changed(object sender, RoutedEventArgs e)
    {
        pnlSubjects.Children.Clear();

        var sections = GetCheckedItems(pnlSections);

        if (sections.Contains("Class Teacher"))
        {
            AddDynamicCheckbox(pnlSubjects, "All core subjects");
        }

        if (sections.Contains("Subject Teacher"))
        {
            string[] allSubjects = ["English Language", "Mathematics", "Science", 
                                    "R.M.E", "Creative Arts", "Computing", "French", "History", 
                                    "Ghanaian Language", "O.W.O.P", "Career Technology", 
                                    "Social Studies", "Physical Education",
                                    "Literacy", "Numeracy", "Creative Arts and Design"];
            foreach (var subj in allSubjects) AddDynamicCheckbox(pnlSubjects, subj);
        }

        if (pnlSubjects.Children.Count == 0)
        {
            pnlSubjects.Children.Add(new TextBlock { Text = "No specific subjects required.", FontStyle = FontStyles.Italic, Foreground = Brushes.Gray });
        }
    }

    /// <summary>
    /// Only section boxes are given a handler. Wiring it to both Checked and Unchecked makes
    /// unticking rebuild the subjects, not just ticking.
    /// </summary>
    private void AddDynamicCheckbox(WrapPanel panel, string content, RoutedEventHandler? checkedEvent = null)
    {
        CheckBox box = new CheckBox
        {
            Content = content,
            Margin = new Thickness(0, 0, 15, 10),
            FontSize = 14
        };

        if (checkedEvent != null)
        {
            box.Checked += checkedEvent;
            box.Unchecked += checkedEvent;
        }
        
        panel.Children.Add(box);
    }

    /// <summary>
    /// Skips the placeholder TextBlocks, so a panel showing only a placeholder yields an empty list
    /// and an empty joined string on save.
    /// </summary>
    private List<string> GetCheckedItems(WrapPanel panel)
    {
        var items = new List<string>();
        foreach (var child in panel.Children)
        {
            if (child is CheckBox box && box.IsChecked == true)
            {
                items.Add(box.Content.ToString()!);
            }
        }
        return items;
    }

    /// <summary>
    /// Rows are collected into a new list and bound only after the reader finishes. A failure part
    /// way through leaves the grid showing its previous rows.
    /// </summary>
    private void LoadStaffData()
    {
        try
        {
            List<StaffRecord> rows = [];
            using (var connection = DatabaseService.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    @"
                        SELECT Id, FirstName, LastName, Phone, Category, Section, Subjects, AssignedClasses, BaseSalaryPesewas
                        FROM Staff
                        ORDER BY LastName, FirstName";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Section and Subjects are saved as NULL when empty. ToString on a DBNull
                    // value gives an empty string, so such rows load as blank text rather than
                    // failing.
                    string firstName = reader["FirstName"].ToString()!;
                    string lastName = reader["LastName"].ToString()!;
                    rows.Add(new StaffRecord
                    {
                        Id = Convert.ToInt32(reader["Id"]),
                        FirstName = firstName,
                        LastName = lastName,
                        FullName = $"{firstName} {lastName}",
                        Phone = reader["Phone"].ToString()!,
                        Category = reader["Category"].ToString()!,
                        Section = reader["Section"].ToString()!,
                        Subjects = reader["Subjects"].ToString()!,
                        AssignedClasses = reader["AssignedClasses"].ToString()!,
                        BaseSalaryPesewas = Convert.ToInt64(reader["BaseSalaryPesewas"])
                    });
                }
            }
            dgStaff.ItemsSource = rows;
        }
        catch (Exception exception)
        {
            MessageBox.Show("Staff records could not be loaded.\n\n" + exception.Message,
                "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Validates in a fixed order and stops at the first failure: required fields, then a section
    /// for either staff category, then a subject for Subject Teacher, then a positive salary. Only
    /// after that does it open a connection, reject duplicates, and run UPDATE or INSERT.
    /// </summary>
    private void btnSaveStaff_Click(object sender, RoutedEventArgs e)
    {
        string first = txtFirstName.Text.Trim();
        string last = txtLastName.Text.Trim();
        // A phone with fewer than eight digits normalizes to empty, so it fails the required-field
        // check below rather than a separate phone rule.
        string phone = NormalizePhone(txtPhone.Text);

        string categories = string.Join(", ", GetCheckedItems(pnlCategories));
        string sections = string.Join(", ", GetCheckedItems(pnlSections));
        string subjects = string.Join(", ", GetCheckedItems(pnlSubjects));

        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(last) ||
            string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(categories) || string.IsNullOrWhiteSpace(txtSalary.Text))
        {
            MessageBox.Show("Please fill out name, phone, category, and salary.", "Validation Error", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // These are substring tests on the joined text. "Non-Teaching Staff" also contains
        // "Teaching Staff", which has no effect here because both lead to the same section rule.
        if (categories.Contains("Teaching Staff") || categories.Contains("Non-Teaching Staff"))
        {
            if (string.IsNullOrWhiteSpace(sections))
            {
                MessageBox.Show("Please select at least one section for teaching or non-teaching staff.", 
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        if (sections.Contains("Subject Teacher") && string.IsNullOrWhiteSpace(subjects))
        {
            MessageBox.Show("Please select at least one subject for a subject teacher.", 
                "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The amount is kept as whole pesewas. Zero, negative or unparseable input is refused
        // before any database work.
        if (!Money.TryParsePesewas(txtSalary.Text, out long salaryPesewas) || salaryPesewas <= 0)
        {
            MessageBox.Show("Please enter a valid positive base salary.", "Invalid Salary",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            using var connection = DatabaseService.OpenConnection();
            // Runs on the same connection before the write. Passing editingStaffId excludes the
            // record being edited, so saving it unchanged is not reported as its own duplicate.
            if (StaffAlreadyExists(connection, first, last, phone, editingStaffId))
            {
                MessageBox.Show("A matching staff record already exists.", "Duplicate Staff",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            using var command = connection.CreateCommand();

            // HireDate is set only on insert, and the UPDATE does not touch AssignedClasses, so
            // editing keeps both the original hire date and any class assignment.
            if (editingStaffId > 0)
            {
                command.CommandText =
                    @"
                        UPDATE Staff
                        SET FirstName = @first,
                            LastName = @last,
                            Phone = @phone,
                            Category = @category,
                            Section = @section,
                            Subjects = @subjects,
                            BaseSalary = @legacySalary,
                            BaseSalaryPesewas = @salaryPesewas
                        WHERE Id = @id";
                command.Parameters.AddWithValue("@id", editingStaffId);
            }
            else
            {
                command.CommandText =
                    @"
                        INSERT INTO Staff
                            (FirstName, LastName, Phone, Category, Section, Subjects, BaseSalary, BaseSalaryPesewas, HireDate)
                        VALUES
                            (@first, @last, @phone, @category, @section, @subjects, @legacySalary, @salaryPesewas, @hireDate)";
                command.Parameters.AddWithValue("@hireDate", DateTime.Today.ToString("yyyy-MM-dd"));
            }

            command.Parameters.AddWithValue("@first", first);
            command.Parameters.AddWithValue("@last", last);
            command.Parameters.AddWithValue("@phone", phone);
            command.Parameters.AddWithValue("@category", categories);
            command.Parameters.AddWithValue("@section", string.IsNullOrWhiteSpace(sections) ? DBNull.Value : sections);
            command.Parameters.AddWithValue("@subjects", string.IsNullOrWhiteSpace(subjects) ? DBNull.Value : subjects);
            // Both salary columns are written on every save: the decimal from Money.ToDecimal goes
            // into BaseSalary, and the integer pesewas amount goes into the column that
            // LoadStaffData reads back.
            command.Parameters.AddWithValue("@legacySalary", Money.ToDecimal(salaryPesewas));
            command.Parameters.AddWithValue("@salaryPesewas", salaryPesewas);
            command.ExecuteNonQuery();

            MessageBox.Show($"Staff record saved.\n\nName: {first} {last}\nRoles: {categories}", 
                "HR System", MessageBoxButton.OK, MessageBoxImage.Information);

            // Resetting before reloading returns the form to add mode, so a later save inserts a
            // new record instead of updating the same one again.
            ResetForm();
            LoadStaffData();
        }
        catch (Exception exception)
        {
            MessageBox.Show("Staff record could not be saved.\n\n" + exception.Message,
                "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Order matters here. Categories are ticked first, then Category_Changed creates the section
    /// boxes, sections are ticked, Section_Changed creates the subject boxes, and only then can
    /// subjects be ticked. Ticking a section also fires Section_Changed through its own handler;
    /// the explicit call still builds the subject panel when no section is ticked. The handlers
    /// ignore their sender and arguments, which is why null is passed.
    /// </summary>
    private void btnEditStaff_Click(object sender, RoutedEventArgs e)
    {
        if (GetStaffRecordFromButton(sender) is not { } staff)
        {
            return;
        }
        editingStaffId = staff.Id;
        txtFormTitle.Text = "Edit Staff";
        btnSaveStaff.Content = "UPDATE STAFF RECORD";

        txtFirstName.Text = staff.FirstName;
        txtLastName.Text = staff.LastName;
        txtPhone.Text = staff.Phone;
        txtSalary.Text = Money.ToDecimal(staff.BaseSalaryPesewas).ToString("0.00");
        SetCheckedItems(pnlCategories, staff.Category);
        Category_Changed(null!, null!);
        SetCheckedItems(pnlSections, staff.Section);
        Section_Changed(null!, null!);
        SetCheckedItems(pnlSubjects, staff.Subjects);
    }

    /// <summary>
    /// Opens the adjustment dialog for the current month key (four-digit year, dash, two-digit
    /// month). The grid is not reloaded afterwards.
    /// </summary>
    private void btnAdjustSalary_Click(object sender, RoutedEventArgs e)
    {
        if (GetStaffRecordFromButton(sender) is not { } staff)
        {
            return;
        }

        string monthKey = DateTime.Today.ToString("yyyy-MM");
        var adjustment = new StaffAdjustmentWindow(staff.Id, staff.FullName, monthKey) { Owner = this };
        adjustment.ShowDialog();
    }

    /// <summary>
    /// The grid is reloaded only when the dialog reports a save, so the AssignedClasses column
    /// shows the new list.
    /// </summary>
    private void btnAssignClass_Click(object sender, RoutedEventArgs e)
    {
        if (GetStaffRecordFromButton(sender) is not { } staff)
        {
            return;
        }

        var assignment = new StaffClassAssignmentWindow(staff.Id, staff.FullName, staff.AssignedClasses) { Owner = this };
        assignment.ShowDialog();
        if (assignment.Saved)
        {
            LoadStaffData();
        }
    }

    /// <summary>
    /// Runs only after a Yes. It pays everyone for the current month, texts each payee, shows the
    /// payslips, and reports how many messages succeeded. The awaits keep the window responding
    /// while messages go out, and any exception from payroll, sending or the payslip window lands
    /// in the single catch.
    /// </summary>
    private async void btnPaySalary_Click(object sender, RoutedEventArgs e)
    {
        string monthKey = DateTime.Today.ToString("yyyy-MM");
        MessageBoxResult confirm = MessageBox.Show(
            $"Process salary for all active staff for {monthKey}?",
            "Pay Salary", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var payments = StaffPayrollService.PaySalaries(monthKey);
            // An empty result means no one was paid, so no messages or payslips follow.
            if (payments.Count == 0)
            {
                MessageBox.Show("No staff records were found.", "Pay Salary", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int delivered = await SendSalarySmsAsync(payments);

            var payslip = new SalaryPayslipWindow(payments, monthKey) { Owner = this };
            payslip.ShowDialog();

            MessageBox.Show(
                $"Salary processed for {payments.Count} staff member(s).\nSMS delivered: {delivered}",
                "Salary Paid", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show("Salary could not be processed.\n\n" + exception.Message,
                "Payroll Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Sends one message at a time in payment order and counts only results that report Success. A
    /// failed send is not retried and does not stop the rest.
    /// </summary>
    private static async Task<int> SendSalarySmsAsync(IEnumerable<SalaryPaymentResult> payments)
    {
        int delivered = 0;
        foreach (var payment in payments)
        {
            string message = $"Dear {payment.StaffName}, your salary for {payment.MonthKey} has been paid. Net salary: {payment.NetSalary}. - {SmsService.SenderId}";
            var result = await SmsService.SendSmsAsync(payment.Phone, message, null);
            if (result.Success)
            {
                delivered++;
            }
        }
        return delivered;
    }

    private void btnClearForm_Click(object sender, RoutedEventArgs e) => ResetForm();

    /// <summary>
    /// Keeps only digits, so spacing and punctuation cannot defeat the duplicate check. For
    /// example, "(000) 111-222" becomes "000111222" (9 digits, kept), while "12-345" becomes
    /// "12345" (5 digits) and returns empty.
    /// </summary>
    private static string NormalizePhone(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return "";
        var digits = new string(input.Where(char.IsDigit).ToArray());
        return digits.Length >= 8 ? digits : "";
    }

    /// <summary>
    /// Counts rows whose first and last names match ignoring case and whose stored phone matches
    /// exactly. When adding, excludingStaffId is 0, so the Id test only skips a row whose Id is 0.
    /// </summary>
    private static bool StaffAlreadyExists(
        SqliteConnection connection,
        string firstName,
        string lastName,
        string phone,
        int excludingStaffId)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            @"
                SELECT COUNT(*)
                FROM Staff
                WHERE lower(FirstName) = lower(@first)
                  AND lower(LastName) = lower(@last)
                  AND Phone = @phone
                  AND Id <> @id";
        command.Parameters.AddWithValue("@first", firstName);
        command.Parameters.AddWithValue("@last", lastName);
        command.Parameters.AddWithValue("@phone", phone);
        command.Parameters.AddWithValue("@id", excludingStaffId);

        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Returns the form to add mode by zeroing editingStaffId and restores the initial
    /// placeholders, since section and subject boxes exist only after a category is ticked.
    /// </summary>
    private void ResetForm()
    {
        editingStaffId = 0;
        txtFormTitle.Text = "Hire New Staff";
        btnSaveStaff.Content = "SAVE STAFF RECORD";
        txtFirstName.Clear();
        txtLastName.Clear();
        txtPhone.Clear();
        txtSalary.Clear();

        foreach (var child in pnlCategories.Children)
        {
            if (child is CheckBox box) box.IsChecked = false;
        }

        pnlSections.Children.Clear();
        pnlSubjects.Children.Clear();
        pnlSections.Children.Add(new TextBlock { Text = "Select a category above first...", FontStyle = FontStyles.Italic, Foreground = Brushes.Gray });
        pnlSubjects.Children.Add(new TextBlock { Text = "Waiting for Section selection...", FontStyle = FontStyles.Italic, Foreground = Brushes.Gray });
    }

    /// <summary>
    /// Reads the staff Id from the clicked element's Tag and finds that row among the grid's
    /// current items. A missing or non-numeric Tag, or an Id not in the grid, gives null, and the
    /// caller then does nothing.
    /// </summary>
    private StaffRecord? GetStaffRecordFromButton(object sender)
    {
        if (sender is FrameworkElement { Tag: not null } element &&
            int.TryParse(element.Tag.ToString(), out int staffId))
        {
            foreach (object item in dgStaff.Items)
            {
                if (item is StaffRecord staff && staff.Id == staffId)
                {
                    return staff;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Splits stored text on commas with trimming, so the ", " joined form matches box labels
    /// exactly. Every box is set, so unlisted boxes are unticked, and stored names with no matching
    /// box are ignored.
    /// </summary>
    private static void SetCheckedItems(WrapPanel panel, string csv)
    {
        HashSet<string> wanted = new((csv ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));

        foreach (var child in panel.Children)
        {
            if (child is CheckBox box)
            {
                box.IsChecked = wanted.Contains(box.Content.ToString()!);
            }
        }
    }
}
