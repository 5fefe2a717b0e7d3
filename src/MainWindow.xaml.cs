/*
 * Builds the main dashboard. The constructor applies role-based visibility, then LoadDashboardData
 * reads student, staff, class, gender, term-week, weekly-notice and finance figures over one
 * SQLite connection. It stores them in public properties and rebinds the window's DataContext to
 * itself so the bindings pick up the new lists and maxima. The same load runs again whenever the
 * window is reactivated after a good load, on refresh, and after the import and settings dialogs
 * close. Role checks read the shared AuthService.CurrentUser, and an update check may run once the
 * window has loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using GaldeRio.Services;

namespace GaldeRio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Gender totals across all classes, rebuilt by LoadGenderData from the per-class rows on every
    /// load.
    /// </summary>
    public int MaleCount { get; set; }
    public int FemaleCount { get; set; }
    public int UnspecifiedCount { get; set; }
    /// <summary>
    /// Computed on each read; like the other properties it raises no change notification, so the
    /// view sees new values only when DataContext is reset.
    /// </summary>
    public int TotalGenderCount => MaleCount + FemaleCount + UnspecifiedCount;
    public List<ClassPopulation> ClassPopulations { get; set; } = new();
    /// <summary>
    /// Starts at 1 and GetMaxCount never returns less, so this stays at least 1 even with no
    /// students.
    /// </summary>
    public int MaxClassPopulation { get; set; } = 1;
    public List<FinanceBar> FinanceBars { get; set; } = new();
    /// <summary>
    /// Same floor of 1 as MaxClassPopulation, and it also stays 1 for teachers, whose finance bars
    /// are never loaded.
    /// </summary>
    public long MaxFinanceValue { get; set; } = 1;
    public List<ClassGenderSummary> GenderClassRows { get; set; } = new();
    public List<WeeklyReminderItem> WeeklyReminders { get; set; } = new();

    /// <summary>
    /// Runs for the window's lifetime and ticks on the UI thread, so the tick handler can write to
    /// the text block directly.
    /// </summary>
    private readonly DispatcherTimer dashboardClockTimer = new();
    /// <summary>
    /// Set when a load fails and cleared when one succeeds. While set, activations do not reload,
    /// because dismissing the error box reactivates the window and would show the error again.
    /// </summary>
    private bool dashboardLoadFailed;

    public MainWindow()
    {
        InitializeComponent();
        BrandingService.ApplySidebarLogo(imgSidebarLogo);

        // Keep the visible application version in sync with the updater.
        Title = "ZENNEBEX 2.7 - V: " + UpdateService.CurrentVersion;
        StartDashboardClock();

        // Runs before the first load; LoadDashboardData makes its own teacher check for finance,
        // so the two must stay in step if roles change.
        ApplyRoleAccess();
        LoadDashboardData();

        // The update check is deferred until the window has loaded, so any UpdateWindow has a
        // shown owner, and it stays silent when there is no update.
        Loaded += async (_, _) =>
        {
            if (UpdateService.ShouldRunAutomaticCheck())
            {
                await CheckForUpdatesAsync(showNoUpdateMessage: false);
            }
        };
    }

    private void StartDashboardClock()
    {
        // Set once before the timer starts so the clock is not blank during the first second.
        txtDashboardClock.Text = DateTime.Now.ToString("HH:mm:ss");
        dashboardClockTimer.Interval = TimeSpan.FromSeconds(1);
        dashboardClockTimer.Tick += (_, _) => txtDashboardClock.Text = DateTime.Now.ToString("HH:mm:ss");
        dashboardClockTimer.Start();
        // Stopped when the window closes, such as at logout, so no closed dashboard keeps ticking.
        Closed += (_, _) => dashboardClockTimer.Stop();
    }

    private void ApplyRoleAccess()
    {
        var user = AuthService.CurrentUser;
        // With no logged-in user, every button keeps its default visibility and the user panel is
        // left unfilled.
        if (user is null)
        {
            return;
        }

        // Falls back to the username when the full name is blank, and the initials are taken from
        // whichever name is shown.
        txtLoggedInUser.Text = string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName;
        txtLoggedInRole.Text = user.Role;
        txtUserInitials.Text = GetInitials(txtLoggedInUser.Text);

        // Teachers lose the dashboard, registration, roster, finance, past records, staff, users
        // and settings entries. The early return skips the admin and head-teacher rules below.
        if (user.IsTeacher)
        {
            btnDashboard.Visibility = Visibility.Collapsed;
            btnRegistration.Visibility = Visibility.Collapsed;
            btnRoster.Visibility = Visibility.Collapsed;
            btnBilling.Visibility = Visibility.Collapsed;
            btnPayments.Visibility = Visibility.Collapsed;
            brdTermlyFinance.Visibility = Visibility.Collapsed;
            btnPastRecords.Visibility = Visibility.Collapsed;
            btnStaff.Visibility = Visibility.Collapsed;
            btnUsers.Visibility = Visibility.Collapsed;
            btnSettings.Visibility = Visibility.Collapsed;
            return;
        }

        // Only system admins see Users and Settings; any other non-teacher role has both hidden.
        btnUsers.Visibility = user.IsSystemAdmin ? Visibility.Visible : Visibility.Collapsed;
        btnSettings.Visibility = user.IsSystemAdmin ? Visibility.Visible : Visibility.Collapsed;

        // Head teachers keep every other entry, including Payments, and lose only Billing.
        if (user.IsHeadTeacher)
        {
            btnBilling.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Takes the first letter of the first and last words, upper-cased; for example "alpha beta
    /// gamma" gives "AG" and a single word "alpha" gives "A".
    /// </summary>
    private static string GetInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "U";
        }

        // Splits only on the space character; RemoveEmptyEntries drops the empty pieces that
        // repeated spaces would produce.
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 1
            ? parts[0].Substring(0, 1).ToUpperInvariant()
            : (parts[0].Substring(0, 1) + parts[^1].Substring(0, 1)).ToUpperInvariant();
    }

    /// <summary>
    /// Fires on every activation, including a switch back from another application, so each one
    /// costs a full reload. The IsLoaded check skips activations that come before the window has
    /// loaded, since the constructor has already done the first load. After a failed load only
    /// Refresh or another dialog's reload tries again.
    /// </summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        // When the dashboard comes back after importing/registering/deleting students,
        // the total student count must refresh from SQLite immediately.
        if (IsLoaded && !dashboardLoadFailed)
        {
            LoadDashboardData();
        }
    }

    /// <summary>
    /// Everything runs inside one try block. An exception part-way through leaves the counts
    /// already written to their text blocks and skips the DataContext reset, so the bound charts
    /// keep their previous data.
    /// </summary>
    private void LoadDashboardData()
    {
        try
        {
            using var connection = DatabaseService.OpenConnection();

            using (var studentsCommand = new SqliteCommand("SELECT COUNT(*) FROM Students", connection))
            {
                var value = studentsCommand.ExecuteScalar();
                // COUNT(*) always yields a number, so the null and DBNull branch only guards the
                // scalar call itself.
                txtTotalStudents.Text = value == null || value == DBNull.Value ? "0" : value.ToString();
            }

            using (var staffCommand = new SqliteCommand("SELECT COUNT(*) FROM Staff", connection))
            {
                var value = staffCommand.ExecuteScalar();
                txtTotalStaff.Text = value == null || value == DBNull.Value ? "0" : value.ToString();
            }

            var populations = new List<ClassPopulation>();
            // One bar per distinct ClassLevel stored on students, sorted as text, so classes with
            // no students do not appear here.
            using (var populationCommand = new SqliteCommand(
                "SELECT ClassLevel, COUNT(*) FROM Students GROUP BY ClassLevel ORDER BY ClassLevel", connection))
            using (var reader = populationCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    populations.Add(new ClassPopulation
                    {
                        ClassName = reader.GetString(0),
                        Count = reader.GetInt32(1)
                    });
                }
            }
            ClassPopulations = populations;
            MaxClassPopulation = GetMaxCount(populations);

            // Reuses the open connection; the gender rows differ from the populations above by
            // also listing catalog classes that have no students.
            LoadGenderData(connection);

            var academicCycle = DatabaseService.GetAcademicCycle();
            var termInfo = DatabaseService.GetActiveTermInfo();

            // Three cases: a week count of zero or less gives "Term calendar not set"; no current
            // week gives a range such as "Week 1 to Week 12"; otherwise, for example, "Current:
            // Week 3 of 12".
            txtCurrentWeek.Text = termInfo.WeekCount <= 0
                ? "Term calendar not set"
                : termInfo.CurrentWeek <= 0
                    ? $"Week 1 to Week {termInfo.WeekCount}"
                    : $"Current: Week {termInfo.CurrentWeek} of {termInfo.WeekCount}";

            lstTermWeeks.ItemsSource = BuildTermWeekItems(termInfo);

            txtReminderCycle.Text = academicCycle.Year + " / " + academicCycle.Term;
            WeeklyReminders = LoadWeeklyReminders(academicCycle, termInfo);

            // For teachers the finance service is never called and the bars are emptied, which
            // matches the finance card that ApplyRoleAccess hides.
            if (AuthService.CurrentUser?.IsTeacher == true)
            {
                FinanceBars = new List<FinanceBar>();
                MaxFinanceValue = 1;
            }
            else
            {
                var totals = FinanceService.GetSchoolTotals(academicCycle);
                txtFinanceCycle.Text = academicCycle.Year + " / " + academicCycle.Term;
                // Three bars for the cycle. A negative balance is shown as 0 in both the bar length
                // and its text.
                var bars = new List<FinanceBar>
                {
                    new FinanceBar
                    {
                        Label = "Total Bill",
                        Value = totals.TotalBillPesewas,
                        FormattedValue = Money.Format(totals.TotalBillPesewas),
                        Brush = Brushes.DodgerBlue
                    },
                    new FinanceBar
                    {
                        Label = "Collected So Far",
                        Value = totals.TotalCollectedPesewas,
                        FormattedValue = Money.Format(totals.TotalCollectedPesewas),
                        Brush = Brushes.MediumSeaGreen
                    },
                    new FinanceBar
                    {
                        Label = "Left To Collect",
                        Value = Math.Max(0, totals.BalancePesewas),
                        FormattedValue = Money.Format(Math.Max(0, totals.BalancePesewas)),
                        Brush = Brushes.Crimson
                    }
                };
                FinanceBars = bars;
                // Found only after the clamp, so a negative balance cannot lower the maximum used
                // for the bars.
                MaxFinanceValue = GetMaxFinanceValue(bars);
            }

            // Assigning the same object again would not refresh anything; clearing it first makes
            // WPF re-evaluate every binding, because these properties raise no change
            // notifications.
            DataContext = null;
            DataContext = this;
            dashboardLoadFailed = false;
        }
        catch (Exception ex)
        {
            dashboardLoadFailed = true;
            MessageBox.Show("Dashboard data could not be loaded.\n\n" + ex.Message, "Dashboard Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Seeds a row for every catalog class so classes with no students still show zeros. The
    /// case-insensitive lookup lets a stored "basic 1" merge into a catalog "Basic 1".
    /// </summary>
    private void LoadGenderData(SqliteConnection connection)
    {
        var lookup = new Dictionary<string, ClassGenderSummary>(StringComparer.OrdinalIgnoreCase);
        foreach (var className in SchoolCatalog.AllClasses)
        {
            lookup[className] = new ClassGenderSummary { ClassName = className };
        }

        using (var genderCommand = connection.CreateCommand())
        {
            // Gender is trimmed and lower-cased, then matched against male/m and female/f. Any
            // other value, including NULL, is counted only in TotalCount.
            genderCommand.CommandText = @"
                    SELECT
                        ClassLevel,
                        SUM(CASE WHEN lower(trim(Gender)) IN ('male', 'm') THEN 1 ELSE 0 END) AS MaleCount,
                        SUM(CASE WHEN lower(trim(Gender)) IN ('female', 'f') THEN 1 ELSE 0 END) AS FemaleCount,
                        COUNT(*) AS TotalCount
                    FROM Students
                    GROUP BY ClassLevel
                    ORDER BY ClassLevel";

            using var reader = genderCommand.ExecuteReader();
            while (reader.Read())
            {
                var className = reader["ClassLevel"].ToString() ?? "Unspecified";
                var male = Convert.ToInt32(reader["MaleCount"]);
                var female = Convert.ToInt32(reader["FemaleCount"]);
                var total = Convert.ToInt32(reader["TotalCount"]);

                // A class level that is not in the catalog gets its own row rather than being
                // dropped.
                if (!lookup.TryGetValue(className, out var row))
                {
                    row = new ClassGenderSummary { ClassName = className };
                    lookup[className] = row;
                }

                // Adds rather than sets, so a class stored in two letter cases sums both groups.
                row.MaleCount += male;
                row.FemaleCount += female;
                // Unspecified is whatever is left over: with a total of 30, 12 male and 15 female
                // it is 3; the clamp keeps it from going negative.
                row.UnspecifiedCount += Math.Max(0, total - male - female);
            }
        }

        // Rows follow catalog order first, then any extra classes from the database in dictionary
        // enumeration order.
        var orderedRows = new List<ClassGenderSummary>();
        foreach (var className in SchoolCatalog.AllClasses)
        {
            orderedRows.Add(lookup[className]);
        }

        foreach (var row in lookup.Values)
        {
            // Contains compares by reference, because ClassGenderSummary does not override Equals,
            // so each catalog row is skipped exactly once.
            if (!orderedRows.Contains(row))
            {
                orderedRows.Add(row);
            }
        }

        GenderClassRows = orderedRows;
        // Reset before summing because this runs on every refresh and would otherwise add onto the
        // previous totals.
        MaleCount = 0;
        FemaleCount = 0;
        UnspecifiedCount = 0;
        foreach (var row in GenderClassRows)
        {
            MaleCount += row.MaleCount;
            FemaleCount += row.FemaleCount;
            UnspecifiedCount += row.UnspecifiedCount;
        }
    }

    /// <summary>
    /// Returns the largest count, or 1 when every count is zero or the list is empty; for example,
    /// counts 40 and 25 give 40.
    /// </summary>
    private static int GetMaxCount(IEnumerable<ClassPopulation> populations)
    {
        var max = 1;
        foreach (var item in populations)
        {
            if (item.Count > max)
            {
                max = item.Count;
            }
        }

        return max;
    }

    /// <summary>
    /// Same floor-of-1 rule as GetMaxCount, applied to the finance bar values.
    /// </summary>
    private static long GetMaxFinanceValue(IEnumerable<FinanceBar> bars)
    {
        long max = 1;
        foreach (var item in bars)
        {
            if (item.Value > max)
            {
                max = item.Value;
            }
        }

        return max;
    }

    /// <summary>
    /// Returns a single entry for the current week. The week count falls back to the number of week
    /// labels, and to at least 1. The current week defaults to 1 and is capped at the count, so a
    /// CurrentWeek of 15 in a 12-week term reads the Week12 notice.
    /// </summary>
    private static List<WeeklyReminderItem> LoadWeeklyReminders(AcademicCycle cycle, AcademicTermInfo termInfo)
    {
        var items = new List<WeeklyReminderItem>();

        var weekCount = termInfo.WeekCount <= 0 ? Math.Max(1, termInfo.WeekLabels.Count) : termInfo.WeekCount;
        var termPrefix = DatabaseService.GetTermSettingPrefix(cycle);
        var currentWeek = termInfo.CurrentWeek > 0 ? termInfo.CurrentWeek : 1;
        if (currentWeek > weekCount) currentWeek = weekCount;

        // ZENNEBEX uses one active reminder block: the current teaching week only.
        var eventText = DatabaseService.GetSetting($"{termPrefix}WeeklyReminder:Week{currentWeek}", "");
        items.Add(new WeeklyReminderItem
        {
            WeekNumber = currentWeek,
            WeekLabel = "Week " + currentWeek,
            EventText = string.IsNullOrWhiteSpace(eventText) ? "No news/event set for the current week." : eventText,
            IsCurrent = true
        });

        if (items.Count == 0)
        {
            items.Add(new WeeklyReminderItem
            {
                WeekNumber = 1,
                WeekLabel = "Week 1",
                EventText = "Set term dates and weekly news/events in Settings.",
                IsCurrent = true
            });
        }

        return items;
    }

    /// <summary>
    /// Builds one item per week and marks the current week. The count falls back to the label count
    /// with no floor, so a term with no labels yields an empty list. A CurrentWeek of zero
    /// highlights week 1, and a current week past the end highlights none.
    /// </summary>
    private static List<TermWeekItem> BuildTermWeekItems(AcademicTermInfo termInfo)
    {
        var items = new List<TermWeekItem>();
        var count = termInfo.WeekCount <= 0 ? termInfo.WeekLabels.Count : termInfo.WeekCount;
        var current = termInfo.CurrentWeek > 0 ? termInfo.CurrentWeek : 1;

        for (var week = 1; week <= count; week++)
        {
            items.Add(new TermWeekItem
            {
                WeekLabel = "Week " + week,
                IsCurrent = week == current
            });
        }

        return items;
    }

    private void btnRefresh_Click(object sender, RoutedEventArgs e)
    {
        LoadDashboardData();
    }

    /// <summary>
    /// An async void event handler: an exception thrown by the update check is not caught here.
    /// </summary>
    private async void btnCheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(showNoUpdateMessage: true);
    }

    /// <summary>
    /// When an update exists, the manifest is passed to a modal UpdateWindow and the method
    /// returns. Otherwise the service's message is shown only for manual checks.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool showNoUpdateMessage)
    {
        var result = await UpdateService.CheckForUpdateAsync();
        if (result.HasUpdate)
        {
            new UpdateWindow(result.Manifest!) { Owner = this }.ShowDialog();
            return;
        }

        if (showNoUpdateMessage)
        {
            MessageBox.Show(result.Message, "ZENNEBEX Update", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Teachers are refused here as well, since the hidden button is not the only guard.
    /// </summary>
    private void btnPastRecords_Click(object sender, RoutedEventArgs e)
    {
        if (AuthService.CurrentUser?.IsTeacher == true)
        {
            MessageBox.Show("Teacher users cannot access past records.", "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Two modal steps: first a cycle, then a record type with its filters. Cancelling either
        // one stops without a report.
        var cycleWindow = new PastRecordCycleWindow { Owner = this };
        cycleWindow.ShowDialog();
        if (!cycleWindow.Accepted)
        {
            return;
        }

        var typeWindow = new PastRecordTypeWindow(cycleWindow.SelectedCycle) { Owner = this };
        typeWindow.ShowDialog();
        if (!typeWindow.Accepted)
        {
            return;
        }

        // The chosen type string selects the report query; an unrecognised type gives null, and
        // nothing is shown.
        var result = typeWindow.SelectedRecordType switch
        {
            "Payment" => ReportService.PastPaymentRecords(cycleWindow.SelectedCycle, typeWindow.SelectedClassLevel),
            "ClassList" => ReportService.PastClassList(cycleWindow.SelectedCycle, typeWindow.SelectedClassLevel),
            "StaffInfo" => ReportService.PastStaffInformation(cycleWindow.SelectedCycle),
            "Salary" => ReportService.PastSalaryPaidRecords(cycleWindow.SelectedCycle, typeWindow.SalaryAllMonths, typeWindow.SelectedSalaryMonth),
            "Billing" => ReportService.PastBillingRecords(cycleWindow.SelectedCycle),
            _ => null
        };

        if (result is null)
        {
            return;
        }

        var viewer = new ReportViewerWindow(result)
        {
            Owner = this
        };
        viewer.ShowDialog();
    }

    /// <summary>
    /// The screens below opened with Show are modeless; the dashboard picks up their changes
    /// through OnActivated when focus returns.
    /// </summary>
    private void btnOpenRegistration_Click(object sender, RoutedEventArgs e)
    {
        var registrationWindow = new RegistrationWindow();
        registrationWindow.Show();
    }

    private void btnOpenStudents_Click(object sender, RoutedEventArgs e)
    {
        var studentsWindow = new StudentListWindow();
        studentsWindow.Show();
    }

    private void btnOpenStudentImport_Click(object sender, RoutedEventArgs e)
    {
        // Modal, so the reload below runs only after the import window closes.
        var importWindow = new StudentImportWindow();
        importWindow.ShowDialog();
        // Re-read the Student table immediately after import so the dashboard
        // counts reflect the newly imported learners.
        LoadDashboardData();
    }

    private void btnOpenPayments_Click(object sender, RoutedEventArgs e)
    {
        var paymentWindow = new PaymentWindow();
        paymentWindow.Show();
    }

    private void btnOpenStaff_Click(object sender, RoutedEventArgs e)
    {
        var staffWindow = new StaffWindow();
        staffWindow.Show();
    }

    private void btnOpenBilling_Click(object sender, RoutedEventArgs e)
    {
        var billingWindow = new BillingWindow();
        billingWindow.Show();
    }

    private void btnOpenSettings_Click(object sender, RoutedEventArgs e)
    {
        // Reloads afterwards so changed term dates and weekly notices appear immediately.
        var settingsWindow = new SettingsWindow();
        settingsWindow.ShowDialog();
        LoadDashboardData();
    }

    private void btnOpenAttendance_Click(object sender, RoutedEventArgs e)
    {
        // Receives null for non-teachers and the teacher's assigned classes otherwise.
        var attendanceWindow = new AttendanceWindow(GetAllowedClassesForCurrentUser());
        attendanceWindow.Show();
    }

    private void btnOpenReports_Click(object sender, RoutedEventArgs e)
    {
        var reportsWindow = new ReportsWindow();
        reportsWindow.Show();
    }

    private void btnOpenSba_Click(object sender, RoutedEventArgs e)
    {
        var sbaWindow = new SbaWindow(GetAllowedClassesForCurrentUser());
        sbaWindow.Show();
    }

    private void btnOpenUsers_Click(object sender, RoutedEventArgs e)
    {
        // Checked again even though the button is hidden for non-admins.
        if (AuthService.CurrentUser?.IsSystemAdmin != true)
        {
            MessageBox.Show("Only System Admin can manage users.", "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var userWindow = new UserManagementWindow();
        userWindow.ShowDialog();
    }

    private void btnLogout_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
            "Log out of ZENNEBEX now?",
            "Log Out",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The session is cleared before the login window opens, and this window closes last.
        AuthService.Logout();
        var login = new LoginWindow();
        login.Show();
        Close();
    }

    /// <summary>
    /// Returns null for no user or a non-teacher. For a teacher it returns the trimmed, non-blank
    /// entries of the comma-separated AssignedClasses, so "Basic 1, ,Basic 2" gives two classes,
    /// and a teacher with none gives an empty list rather than null.
    /// </summary>
    private static List<string>? GetAllowedClassesForCurrentUser()
    {
        var user = AuthService.CurrentUser;
        if (user is null || !user.IsTeacher)
        {
            return null;
        }

        var classes = new List<string>();
        foreach (var item in (user.AssignedClasses ?? "").Split(','))
        {
            var cls = item.Trim();
            if (!string.IsNullOrWhiteSpace(cls))
            {
                classes.Add(cls);
            }
        }
        return classes;
    }

    /// <summary>
    /// One class-population bar row: a class level and its student count.
    /// </summary>
    public sealed class ClassPopulation
    {
        public string ClassName { get; set; } = "";
        public int Count { get; set; }
    }

    /// <summary>
    /// One finance bar: the value used for the bar length in pesewas, its formatted text and its
    /// colour.
    /// </summary>
    public sealed class FinanceBar
    {
        public string Label { get; set; } = "";
        public long Value { get; set; }
        public string FormattedValue { get; set; } = "";
        public Brush Brush { get; set; } = Brushes.Gray;
    }

    /// <summary>
    /// Per-class gender counts; Total is recomputed from the three counts on each read.
    /// </summary>
    public sealed class ClassGenderSummary
    {
        public string ClassName { get; set; } = "";
        public int MaleCount { get; set; }
        public int FemaleCount { get; set; }
        public int UnspecifiedCount { get; set; }
        public int Total => MaleCount + FemaleCount + UnspecifiedCount;
    }

    public sealed class WeeklyReminderItem
    {
        public int WeekNumber { get; set; }
        public string WeekLabel { get; set; } = "";
        public string EventText { get; set; } = "";
        public bool IsCurrent { get; set; }
        /// <summary>
        /// Gives the badge text for the current week and an empty string for the others.
        /// </summary>
        public string CurrentLabel => IsCurrent ? "CURRENT WEEK" : "";
    }

    /// <summary>
    /// One row of the term-week list, flagged when it is the current week.
    /// </summary>
    public sealed class TermWeekItem
    {
        public string WeekLabel { get; set; } = "";
        public bool IsCurrent { get; set; }
    }
}
