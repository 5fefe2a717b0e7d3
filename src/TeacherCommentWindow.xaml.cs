/*
 * Loads the stored report comment for one student into text boxes and a promotion list. It saves
 * the trimmed values back through SbaReportService.SaveComment and then closes. The promotion list
 * must be filled before the comment is loaded, so the stored class can be selected.
 */
using System;
using System.Windows;
using GaldeRio.Services;

namespace GaldeRio;

/// <summary>
/// A class teacher captures conduct/attitude/interest, the class
/// teacher's remarks, and the promotion decision.
/// </summary>
public partial class TeacherCommentWindow : Window
{
    private readonly int studentId;

    public TeacherCommentWindow(int studentId, string studentName)
    {
        InitializeComponent();
        this.studentId = studentId;

        txtStudent.Text = studentName;
        LoadClasses();
        LoadComment();
    }

    private void LoadClasses()
    {
        // The empty first entry stands for no promotion class; a null or empty PromoteTo selects
        // it.
        cmbPromoteTo.Items.Add("");
        foreach (var classLevel in SchoolCatalog.AllClasses)
            cmbPromoteTo.Items.Add(classLevel);
    }

    private void LoadComment()
    {
        var comment = SbaReportService.GetComment(studentId);

        txtConduct.Text = comment.Conduct;
        txtAttitude.Text = comment.Attitude;
        txtInterest.Text = comment.Interest;
        txtRemarks.Text = comment.ClassTeacherRemarks;
        cmbPromoteTo.SelectedItem = comment.PromoteTo ?? "";
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        // Saves every field at once, trimmed. With nothing selected in the promotion list,
        // PromoteTo is stored as an empty string.
        SbaReportService.SaveComment(new SbaReportService.TerminalReportComment
        {
            StudentId = studentId,
            Conduct = txtConduct.Text.Trim(),
            Attitude = txtAttitude.Text.Trim(),
            Interest = txtInterest.Text.Trim(),
            ClassTeacherRemarks = txtRemarks.Text.Trim(),
            PromoteTo = cmbPromoteTo.SelectedItem?.ToString() ?? ""
        });

        MessageBox.Show("Teacher's comment saved.", "Teacher's Comment", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
