/*
 * Shows one pupil's end-of-term report, lets the promotion class be chosen and saved, and prints
 * the report panel. The constructor applies the school header, fills the promotion choices and
 * then loads the report. Every action that may change stored data calls LoadReport afterwards, so
 * the screen shows what the service returns.
 */
using System.Windows;
using System.Windows.Controls;
using GaldeRio.Services;

namespace GaldeRio;

public partial class TerminalReportWindow : Window
{
    private readonly int studentId;
    /// <summary>
    /// Assigned by LoadReport in the constructor, so the handlers use it without a null check.
    /// </summary>
    private SbaReportService.TerminalReportData report = null!;

    public TerminalReportWindow(int studentId)
    {
        InitializeComponent();
        this.studentId = studentId;
        ReportHeaderService.ApplyHeader(pnlSchoolHeader);
        // Must run before LoadReport, because the saved promotion class can only be selected once
        // it is among the combo's items.
        LoadClasses();
        LoadReport();
    }

    private void LoadClasses()
    {
        // The blank first entry stands for no promotion class, and LoadReport maps a null
        // PromoteTo to it.
        cmbPromoteTo.Items.Add("");
        foreach (string className in SchoolCatalog.AllClasses)
        {
            cmbPromoteTo.Items.Add(className);
        }
    }

    private void LoadReport()
    {
        report = SbaReportService.GetTerminalReport(studentId);

        txtStudentName.Text = report.StudentName;
        txtAcademicYear.Text = "Academic Year: " + report.AcademicYear;
        txtTerm.Text = "Term: " + report.Term;
        txtNextTerm.Text = "Next Term Begins: " + report.NextTermBegins;
        txtClass.Text = "Class: " + report.ClassLevel;
        // The 0.## format keeps up to two decimals and drops trailing zeros: 245.50 shows as 245.5
        // and 240 as 240.
        txtTotalScore.Text = "Total Score: " + report.TotalScore.ToString("0.##");
        txtClassPopulation.Text = "Class Population: " + report.ClassPopulation;
        txtPosition.Text = "Position: " + report.Position;
        txtAttendance.Text = $"Attendance: {report.PresentCount} out of {report.OpenDays}";
        dgSubjects.ItemsSource = report.Subjects;
        txtConduct.Text = "CONDUCT: " + report.Comment.Conduct;
        txtAttitude.Text = "ATTITUDE: " + report.Comment.Attitude;
        txtInterest.Text = "INTEREST: " + report.Comment.Interest;
        txtRemarks.Text = "CLASS TEACHER'S REMARKS: " + report.Comment.ClassTeacherRemarks;
        cmbPromoteTo.SelectedItem = report.Comment.PromoteTo ?? "";
    }

    private void btnTeacherComment_Click(object sender, RoutedEventArgs e)
    {
        var window = new TeacherCommentWindow(studentId, report.StudentName)
        {
            Owner = this
        };
        window.ShowDialog();
        LoadReport();
    }

    private void btnSavePromotion_Click(object sender, RoutedEventArgs e)
    {
        // The choice is written into the loaded comment object, so the saved record carries the
        // other comment fields as they were loaded; no selection is stored as an empty string.
        report.Comment.PromoteTo = cmbPromoteTo.SelectedItem?.ToString() ?? "";
        SbaReportService.SaveComment(report.Comment);
        MessageBox.Show("Promotion class saved.", "Terminal Report", MessageBoxButton.OK, MessageBoxImage.Information);
        LoadReport();
    }

    private void btnPrint_Click(object sender, RoutedEventArgs e)
    {
        var printDialog = new PrintDialog();
        if (printDialog.ShowDialog() == true)
        {
            // Only the bordered pnlReport panel is printed, so the buttons above it stay off the
            // page.
            printDialog.PrintVisual(pnlReport, $"Terminal Report - {report.StudentName}");
        }
    }

    private void btnClose_Click(object sender, RoutedEventArgs e) => Close();
}
