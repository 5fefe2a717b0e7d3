/*
 * Lists the available reports and opens each one. A handler checks the user's role, may ask for
 * filters through ReportFilterWindow, builds a ReportResult through a report service and shows it
 * modally in ReportViewerWindow. Teachers see only the Broadsheet and Terminal Report buttons, and
 * every other handler refuses them again when clicked. The four income reports differ only in the
 * title, date range and label they pass.
 */
using System;
using System.Windows;
using GaldeRio.Services;

namespace GaldeRio
{
    public partial class ReportsWindow : Window
    {
        public ReportsWindow()
        {
            InitializeComponent(); 
            ApplyRoleAccess();
        }

        /// <summary>
        /// Hides the restricted buttons once, at construction. A null current user counts as a
        /// non-teacher and keeps every button.
        /// </summary>
        private void ApplyRoleAccess()
        {
            if (AuthService.CurrentUser?.IsTeacher != true)
                return;

            btnStudentListAll.Visibility = Visibility.Collapsed;
            btnStudentListDepartment.Visibility = Visibility.Collapsed;
            btnStudentListClass.Visibility = Visibility.Collapsed;
            btnDebtors.Visibility = Visibility.Collapsed;
            btnDailyIncome.Visibility = Visibility.Collapsed;
            btnWeeklyIncome.Visibility = Visibility.Collapsed;
            btnMonthlyIncome.Visibility = Visibility.Collapsed;
            btnTermIncome.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns true, after showing a warning, when the current user is a teacher, so the caller
        /// returns without building its report.
        /// </summary>
        private static bool DenyTeacherRestrictedReport()
        {
            if (AuthService.CurrentUser?.IsTeacher != true)
                return false;

            MessageBox.Show(
                "Teacher users can access only Broadsheet and Terminal Report.",
                "Access Denied",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return true;
        }

        private void ShowReport(ReportResult report) => new ReportViewerWindow(report) { Owner = this }.ShowDialog();

        private void btnStudentListAll_Click(object sender, RoutedEventArgs e)
        {
            if (DenyTeacherRestrictedReport())
                return;
            ShowReport(ReportService.StudentList());
        }

        private void btnStudentListDepartment_Click(object sender, RoutedEventArgs e)
        {
            if (DenyTeacherRestrictedReport())
                return;
            var filter = new ReportFilterWindow("Student List By Department", true, false, false) { Owner = this };
            filter.ShowDialog();
            // Runs only after Continue. Cancelling or closing the dialog leaves Accepted false and
            // shows nothing.
            if (filter.Accepted) ShowReport(ReportService.StudentList(department: filter.SelectedDepartment));
        }

        private void btnStudentListClass_Click(object sender, RoutedEventArgs e)
        {
            if (DenyTeacherRestrictedReport())
                return;
            var filter = new ReportFilterWindow("Student List By Class", false, true, false) { Owner = this };
            filter.ShowDialog();
            if (filter.Accepted) ShowReport(ReportService.StudentList(classLevel: filter.SelectedClass));
        }

        private void btnDebtors_Click(object sender, RoutedEventArgs e)
        {
            if (DenyTeacherRestrictedReport())
                return;
            var filter = new ReportFilterWindow("Debtors List", false, true, true) { Owner = this };
            filter.ShowDialog();
            // The cutoff arrives as a whole percentage from 25 to 100 and defaults to 100.
            // These three reports need a class, so Continue with none picked shows nothing.
            if (filter.Accepted && filter.SelectedClass != null) ShowReport(ReportService.DebtorsList(filter.SelectedClass, filter.CutoffPercent));
        }

        private void btnDailyIncome_Click(object sender, RoutedEventArgs e)
        {
            if (DenyTeacherRestrictedReport())
                return;
            var today = DateTime.Today;
            ShowReport(ReportService.IncomeReport("Day's Income Report", today, today));
        }

        private void btnWeeklyIncome_Click(object sender, RoutedEventArgs e)
        {
            if (DenyTeacherRestrictedReport())
                return;
            var today = DateTime.Today;
            // DayOfWeek numbers Sunday as 0, so adding 6 modulo 7 counts the days since Monday.
            // Wednesday (3) gives 2 and Sunday (0) gives 6, which makes Sunday the last day of a
            // Monday-to-Sunday range whose end may be later than today.
            int daysFromMonday = ((int)today.DayOfWeek + 6) % 7;
            var start = today.AddDays(-daysFromMonday);
            var end = start.AddDays(6);
            var term = DatabaseService.GetActiveTermInfo();
            // The label comes from the active term's week number and falls back to a generic label
            // when that number is zero or less.
            string weekLabel = term.CurrentWeek > 0
                ? $"Week {term.CurrentWeek}"
                : "Current Week";
            ShowReport(ReportService.IncomeReport("Week's Income Report", start, end, weekLabel));
        }

        private void btnMonthlyIncome_Click(object sender, RoutedEventArgs e)
        {
            if (DenyTeacherRestrictedReport())
                return;
            var today = DateTime.Today;
            // Runs from the first of the current month through today; on the 17th, for example, it
            // covers days 1 to 17.
            var start = new DateTime(today.Year, today.Month, 1);
            ShowReport(ReportService.IncomeReport("Month's Income Report", start, today));
        }

        private void btnTermIncome_Click(object sender, RoutedEventArgs e)
        {
            if (DenyTeacherRestrictedReport())
                return;
            // With no term start date, the range shrinks to today alone.
            var termStart = DatabaseService.GetActiveTermInfo().StartDate ?? DateTime.Today;
            ShowReport(ReportService.IncomeReport("Term's Income Report", termStart, DateTime.Today));
        }

        private void btnBroadsheet_Click(object sender, RoutedEventArgs e)
        {
            var filter = new ReportFilterWindow("Broadsheet", false, true, false) { Owner = this };
            filter.ShowDialog();
            // No teacher check here, so these two reports stay open to every role.
            if (filter.Accepted && filter.SelectedClass != null) ShowReport(SbaReportService.BroadsheetReport(filter.SelectedClass));
        }

        private void btnTerminalReport_Click(object sender, RoutedEventArgs e)
        {
            var filter = new ReportFilterWindow("Terminal Report", false, true, false) { Owner = this };
            filter.ShowDialog();
            // Opens a further modal window for the chosen class rather than a report viewer.
            if (filter.Accepted && filter.SelectedClass != null) new TerminalReportSelectionWindow(filter.SelectedClass) { Owner = this }.ShowDialog();
        }
    }
}
