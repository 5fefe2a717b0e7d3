/*
 * Lists the pupils of one class level in a grid and opens per-pupil dialogs from the selected row.
 * The constructor stores the class level and fills the grid from SbaReportService summaries. The
 * Open Report button and a double-click both go through OpenSelectedReport, which shows the report
 * dialog modally and then reloads the list. The Teacher's Comment button opens its dialog without
 * reloading.
 */
using System.Windows;
using System.Windows.Input;
using GaldeRio.Services;

namespace GaldeRio;

public partial class TerminalReportSelectionWindow : Window
{
    private readonly string classLevel;
    private List<SbaReportService.TerminalReportStudentSummary> students = new();

    public TerminalReportSelectionWindow(string classLevel)
    {
        InitializeComponent();
        this.classLevel = classLevel;
        txtTitle.Text = $"Terminal Reports - {classLevel}";
        LoadStudents();
    }

    /// <summary>
    /// Null when no row is selected, so each handler checks it before reading StudentId.
    /// </summary>
    private SbaReportService.TerminalReportStudentSummary? SelectedStudent =>
        dgStudents.SelectedItem as SbaReportService.TerminalReportStudentSummary;

    private void LoadStudents()
    {
        // Each call runs a fresh query and replaces the grid's source, so later calls pick up
        // changes saved in the dialogs.
        students = SbaReportService.GetTerminalReportSummaries(classLevel);
        dgStudents.ItemsSource = students;
        txtSubtitle.Text = $"{students.Count} student(s). Double-click a student's name to open the printable report.";
    }

    private void OpenSelectedReport()
    {
        if (SelectedStudent == null)
        {
            MessageBox.Show("Please select a student first.", "Terminal Report", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new TerminalReportWindow(SelectedStudent.StudentId)
        {
            Owner = this
        };
        // ShowDialog blocks until the report window closes, so the reload below runs only after
        // anything saved there.
        window.ShowDialog();
        LoadStudents();
    }

    private void btnOpenReport_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedReport();
    }

    private void dgStudents_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenSelectedReport();
    }

    private void btnTeacherComment_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedStudent == null)
        {
            MessageBox.Show("Please select a student first.", "Teacher's Comment", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new TeacherCommentWindow(SelectedStudent.StudentId, SelectedStudent.StudentName)
        {
            Owner = this
        };
        window.ShowDialog();
    }


    private void btnClose_Click(object sender, RoutedEventArgs e) => Close();
}
