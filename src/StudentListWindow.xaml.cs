/*
 * Shows the student roster as a grid and rebuilds it from the database on every change of
 * department, class or search text, attaching each child's balance for the current academic cycle
 * through FinanceService. The filter values are kept in fields, so search, refresh and the return
 * from child windows can reload the same view. Row buttons carry the student Id in their Tag,
 * which GetStudentIdFromButton reads before opening the edit, payment, history or message windows.
 * Duplicate maintenance and clearing the database are hidden for Admin/Accountant users and
 * refused again in their handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GaldeRio.Services;

namespace GaldeRio;

/// <summary>
/// Student roster window with compact actions and robust global search.
/// </summary>
public partial class StudentListWindow : Window
{
    /// <summary>
    /// Hold the last filters passed to LoadStudents and the search text, so any handler can reload
    /// the same view; the two sentinel strings mean no filter.
    /// </summary>
    private string currentDepartmentFilter = "All Departments";
    private string currentClassFilter = "All Classes";
    private string currentSearchText = "";

    public StudentListWindow()
    {
        InitializeComponent();
        ApplyRoleAccess();
        LoadStudents("All Departments", "All Classes");
    }

    private void ApplyRoleAccess()
    {
        // Admin/Accountant accounts must not access duplicate-student
        // maintenance or clearing the student database.
        if (AuthService.CurrentUser?.IsAdminAccountant == true)
        {
            btnFindDuplicate.Visibility = Visibility.Collapsed;
            btnClearStudentDatabase.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Builds the SELECT text and its parameters in step: each optional condition is appended, and
    /// its parameter added, under the same test. Changing one test without the other leaves a
    /// placeholder without a value.
    /// </summary>
    private void LoadStudents(string departmentFilter, string classFilter)
    {
        currentDepartmentFilter = departmentFilter;
        currentClassFilter = classFilter;

        try
        {
            var roster = new List<RosterStudent>();
            var cycle = DatabaseService.GetAcademicCycle(); // read once; used per row

            using (var connection = DatabaseService.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Age is in whole years: the year difference, less one when today's month-day
                // sorts before the birthday's. Viewed in March, a child born in September ten
                // calendar years earlier gets 10 - 1 = 9. WHERE 1 = 1 lets every later condition
                // start with AND.
                command.CommandText = @"
                        SELECT
                            Id,
                            FirstName,
                            MiddleName,
                            LastName,
                            Gender,
                            CAST(strftime('%Y', 'now') - strftime('%Y', DOB) - (strftime('%m-%d', 'now') < strftime('%m-%d', DOB)) AS INTEGER) AS Age,
                            Department,
                            ClassLevel,
                            FatherPhone,
                            MotherPhone,
                            StudentGroup
                        FROM Students
                        WHERE 1 = 1";

                if (departmentFilter != "All Departments")
                    command.CommandText += " AND Department = @dept";

                // A blank class value is treated like All Classes, so an empty selection never
                // filters to an empty ClassLevel.
                if (classFilter != "All Classes" && !string.IsNullOrWhiteSpace(classFilter))
                    command.CommandText += " AND ClassLevel = @classLvl";

                if (!string.IsNullOrWhiteSpace(currentSearchText))
                {
                    // Matches the Id as text, each single name and three name orders, so first and
                    // last name typed in either order find the child. Because the parameter is
                    // wrapped in %, typing 12 also finds Ids such as 112 and 120.
                    command.CommandText += @"
                            AND (
                                CAST(Id AS TEXT) LIKE @search
                                OR FirstName LIKE @search
                                OR MiddleName LIKE @search
                                OR LastName LIKE @search
                                OR (FirstName || ' ' || LastName) LIKE @search
                                OR (FirstName || ' ' || MiddleName || ' ' || LastName) LIKE @search
                                OR (LastName || ' ' || FirstName) LIKE @search
                            )";
                }

                command.CommandText += " ORDER BY Department, ClassLevel, LastName, FirstName";

                if (departmentFilter != "All Departments")
                    command.Parameters.AddWithValue("@dept", departmentFilter);

                if (classFilter != "All Classes" && !string.IsNullOrWhiteSpace(classFilter))
                    command.Parameters.AddWithValue("@classLvl", classFilter);

                if (!string.IsNullOrWhiteSpace(currentSearchText))
                    command.Parameters.AddWithValue("@search", "%" + currentSearchText.Trim() + "%");

                using var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // Text columns go through ToString, so a database NULL arrives as an empty
                    // string rather than null.
                    var student = new RosterStudent
                    {
                        Id = Convert.ToInt32(reader["Id"]),
                        FirstName = reader["FirstName"].ToString(),
                        MiddleName = reader["MiddleName"].ToString(),
                        LastName = reader["LastName"].ToString(),
                        Gender = reader["Gender"].ToString(),
                        // A DOB the query cannot read as a date gives a NULL age, shown as 0.
                        Age = reader["Age"] == DBNull.Value ? 0 : Convert.ToInt32(reader["Age"]),
                        Department = reader["Department"].ToString(),
                        ClassLevel = reader["ClassLevel"].ToString(),
                        FatherPhone = reader["FatherPhone"].ToString(),
                        MotherPhone = reader["MotherPhone"].ToString(),
                        StudentGroup = reader["StudentGroup"].ToString()
                    };

                    student.FullName = BuildFullName(student.FirstName, student.MiddleName, student.LastName);

                    // Attach the active-term balance so the screen can show overdue and
                    // fully-paid children at a glance.
                    var totals = FinanceService.GetStudentTotals(student.Id, cycle);
                    student.ActiveBalancePesewas = totals.BalancePesewas;
                    // A child with no bill for the term is never marked paid, even with a zero
                    // balance. With a bill of 50000, a balance of 0 or -500 sets the flag.
                    student.IsPaidForActiveTerm = totals.TotalBillPesewas > 0 && totals.BalancePesewas <= 0;
                    roster.Add(student);
                }
            }

            // The grid is replaced only after every row and its totals have been read. A failure
            // part-way leaves the previous rows in place and shows the error instead.
            dgStudents.ItemsSource = roster;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Student records could not be loaded.\n\n" + ex.Message,
                "Database Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// For a real department, the reload happens indirectly: setting the class SelectedIndex to 0
    /// raises cmbFilterClass_SelectionChanged with All Classes.
    /// </summary>
    private void cmbFilterDept_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early while the named controls are still unassigned, because this handler can
        // run during window construction.
        if (cmbFilterDept == null || lblFilterClass == null || cmbFilterClass == null)
            return;

        if (cmbFilterDept.SelectedItem is ComboBoxItem department)
        {
            string selectedDept = department.Content.ToString() ?? "";

            if (selectedDept == "All Departments")
            {
                lblFilterClass.Visibility = Visibility.Collapsed;
                cmbFilterClass.Visibility = Visibility.Collapsed;
                cmbFilterClass.Items.Clear();
                LoadStudents("All Departments", "All Classes");
            }
            else
            {
                lblFilterClass.Visibility = Visibility.Visible;
                cmbFilterClass.Visibility = Visibility.Visible;
                // Clearing the items leaves no selected class, which the class handler ignores, so
                // no reload happens until SelectedIndex is set below.
                cmbFilterClass.Items.Clear();
                cmbFilterClass.Items.Add("All Classes");

                // A department missing from SchoolCatalog still gets the All Classes entry, so its
                // whole roster loads.
                if (SchoolCatalog.Departments.ContainsKey(selectedDept))
                {
                    foreach (var classLevel in SchoolCatalog.Departments[selectedDept])
                        cmbFilterClass.Items.Add(classLevel);
                }

                cmbFilterClass.SelectedIndex = 0;
            }
        }
    }

    private void cmbFilterClass_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Department items are ComboBoxItem objects read through Content, while class items are
        // plain strings read through ToString.
        if (cmbFilterDept.SelectedItem is ComboBoxItem department && cmbFilterClass.SelectedItem != null)
        {
            string deptStr = department.Content.ToString() ?? "";
            string classStr = cmbFilterClass.SelectedItem.ToString() ?? "";
            LoadStudents(deptStr, classStr);
        }
    }

    private void btnRefresh_Click(object sender, RoutedEventArgs e)
    {
        currentSearchText = "";
        // Clearing the box also raises txtSearch_TextChanged, which reloads with the current
        // filters before the department reset below.
        txtSearch.Clear();

        // Setting SelectedIndex to its current value raises no SelectionChanged, so index 0 needs
        // a direct reload; for any other index, the department handler reloads.
        if (cmbFilterDept.SelectedIndex == 0)
            LoadStudents("All Departments", "All Classes");
        else
            cmbFilterDept.SelectedIndex = 0;
    }

    private void btnMessageAllParents_Click(object sender, RoutedEventArgs e)
    {
        new BulkParentSmsWindow { Owner = this }.ShowDialog();
    }

    private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (txtSearch == null || dgStudents == null)
            return;

        // Each keystroke reruns the full query, including one balance lookup per student.
        currentSearchText = txtSearch.Text.Trim();
        LoadStudents(currentDepartmentFilter, currentClassFilter);
    }

    private void btnFindDuplicate_Click(object sender, RoutedEventArgs e)
    {
        if (AuthService.CurrentUser?.IsAdminAccountant == true)
        {
            MessageBox.Show(
                "Admin/Accountant users cannot access duplicate student maintenance.",
                "Access Denied",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var duplicatesWindow = new DuplicateStudentsWindow { Owner = this };
        duplicatesWindow.ShowDialog();

        if (duplicatesWindow.RecordsChanged)
            LoadStudents(currentDepartmentFilter, currentClassFilter);
    }

    private void btnClearStudentDatabase_Click(object sender, RoutedEventArgs e)
    {
        // Database-wide destructive maintenance is a system-administration
        // function, not an ordinary administrator action.
        if (AuthService.CurrentUser?.IsAdminAccountant == true)
        {
            MessageBox.Show(
                "Admin/Accountant users cannot clear the student database.",
                "Access Denied",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Two separate Yes answers are needed; any other answer at either prompt returns without
        // touching the data.
        var firstWarning = MessageBox.Show(
            "This will delete every student record in the database, including linked payments, attendance records, SBA scores and teacher comments. Student IDs will restart from 1.\n\nContinue?",
            "Clear Student Database",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (firstWarning != MessageBoxResult.Yes)
            return;

        var finalWarning = MessageBox.Show(
            "Final confirmation: this action cannot be undone from inside the app.\n\nDelete all students now?",
            "Final Confirmation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Stop);

        if (finalWarning != MessageBoxResult.Yes)
            return;

        try
        {
            StudentMaintenanceService.ClearStudentDatabase();

            // Resets the search and department so the emptied roster is shown unfiltered. The
            // explicit load below runs even when the department was already at index 0.
            currentSearchText = "";
            txtSearch.Clear();
            cmbFilterDept.SelectedIndex = 0;

            LoadStudents("All Departments", "All Classes");

            MessageBox.Show(
                "Student database cleared. New student IDs will restart from 1.",
                "Student Database Cleared",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Student database could not be cleared.\n\n" + ex.Message,
                "Clear Database Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void btnEditStudent_Click(object sender, RoutedEventArgs e)
    {
        int studentId = GetStudentIdFromButton(sender);
        if (studentId == 0)
            return;

        var regWin = new RegistrationWindow(studentId);
        regWin.ShowDialog();
        // Reloads whatever the registration window's outcome, since the student may have been
        // edited.
        LoadStudents(currentDepartmentFilter, currentClassFilter);
    }

    private void btnPaymentStudent_Click(object sender, RoutedEventArgs e)
    {
        int studentId = GetStudentIdFromButton(sender);
        if (studentId == 0)
            return;

        // Hard rule: a child who owes nothing for the active term cannot
        // receive any payment.
        var totals = FinanceService.GetStudentTotals(studentId, DatabaseService.GetAcademicCycle());
        // Repeats the IsPaidForActiveTerm test with fresh totals, so a row drawn before a payment
        // made elsewhere cannot bypass it. The reload then updates that stale row.
        if (totals.TotalBillPesewas > 0 && totals.BalancePesewas <= 0)
        {
            MessageBox.Show(
                "This child is no longer owing for the active term, so another payment cannot be accepted.",
                "No Balance Due",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            LoadStudents(currentDepartmentFilter, currentClassFilter);
            return;
        }

        var payWin = new PaymentWindow(studentId);
        // Opened modeless with Show, so this method returns at once and the roster is not reloaded
        // after a payment.
        payWin.Show();
    }

    private void btnPaymentHistory_Click(object sender, RoutedEventArgs e)
    {
        int studentId = GetStudentIdFromButton(sender);
        if (studentId == 0)
            return;

        string studentName = GetRosterStudentName(studentId);
        var cycle = DatabaseService.GetAcademicCycle();
        var win = new PaymentHistoryWindow(studentId, studentName, cycle) { Owner = this };
        win.ShowDialog();
    }

    private void btnSendSms_Click(object sender, RoutedEventArgs e)
    {
        int studentId = GetStudentIdFromButton(sender);
        if (studentId == 0)
            return;

        var smsWin = new SmsComposeWindow(studentId);
        smsWin.ShowDialog();
    }

    /// <summary>
    /// Returns 0 when the sender is not a FrameworkElement or its Tag is missing or not an integer.
    /// Callers treat 0 as no student, which holds while Ids start from 1.
    /// </summary>
    private static int GetStudentIdFromButton(object sender)
    {
        if (sender is FrameworkElement element &&
            element.Tag != null &&
            int.TryParse(element.Tag.ToString(), out int studentId))
        {
            return studentId;
        }

        return 0;
    }

    private string GetRosterStudentName(int studentId)
    {
        foreach (var item in dgStudents.Items)
        {
            if (item is RosterStudent roster && roster.Id == studentId)
                return roster.FullName;
        }

        // Falls back to a label such as Student #42 when the Id is not among the displayed rows.
        return $"Student #{studentId}";
    }

    private static string BuildFullName(string firstName, string middleName, string lastName)
    {
        // Skips blank parts so no double spaces appear. A first name, an empty middle name and a
        // last name give two words joined by one space.
        return string.Join(" ", new[] { firstName, middleName, lastName }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Dedicated row model so search does not depend on anonymous-object handling.
    /// </summary>
    public sealed class RosterStudent
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string? FullName { get; set; }
        public string Gender { get; set; }
        public int Age { get; set; }
        public string Department { get; set; }
        public string ClassLevel { get; set; }
        public string FatherPhone { get; set; }
        public string MotherPhone { get; set; }
        public string StudentGroup { get; set; }

        // Signed balance for the active term (negative = credit).
        public long ActiveBalancePesewas { get; set; }

        // True when the child has a bill for the active term and nothing owing.
        public bool IsPaidForActiveTerm { get; set; }
    }
}
