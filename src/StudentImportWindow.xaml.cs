/*
 * Lets the user pick one .xlsx workbook and imports it at once through ExcelStudentImporter. It
 * then shows the imported, skipped-duplicate and error counts as a summary line, and the row
 * errors as a detail list. Any exception from the import replaces both texts with the failure and
 * also raises an error box.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using GaldeRio.Services;

namespace GaldeRio;

public partial class StudentImportWindow : Window
{
    public StudentImportWindow()
    {
        InitializeComponent();
    }

    private void btnChooseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select student Excel file",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns false or null when the user cancels, so nothing is imported and
        // neither text box changes.
        if (dialog.ShowDialog(this) != true)
            return;

        txtSelectedFile.Text = dialog.FileName;
        ImportFile(dialog.FileName);
    }

    private void ImportFile(string filePath)
    {
        try
        {
            var result = ExcelStudentImporter.Import(filePath);

            txtSummary.Text =
                $"Imported: {result.ImportedCount}   Skipped duplicates: {result.SkippedCount}   Errors: {result.Errors.Count}";

            var details = new StringBuilder();

            if (result.Errors.Count == 0)
            {
                details.AppendLine("Import completed without row errors.");
            }
            else
            {
                details.AppendLine("Rows needing attention:");
                details.AppendLine();

                // Caps the detail list at 200 lines. With 350 errors, the first 200 appear
                // followed by the note below, while the summary line still reports 350.
                foreach (var error in result.Errors.Take(200))
                    details.AppendLine(error);

                if (result.Errors.Count > 200)
                {
                    details.AppendLine();
                    details.AppendLine("Only the first 200 errors are shown.");
                }
            }

            txtDetails.Text = details.ToString();
        }
        catch (Exception ex)
        {
            txtSummary.Text = "Import failed.";
            txtDetails.Text = ex.Message;

            MessageBox.Show(
                "Student import failed.\n\n" + ex.Message,
                "Import Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
