/*
 * Lets a user write one text message about a student and send it to each distinct parent phone
 * number on record. The constructor captures the active academic cycle once and loads the
 * student's name, class, phones and fee totals into fields. Pressing Send fills the template from
 * those same fields, so year, term, balance and bill all refer to the cycle captured when the
 * window opened. Tag buttons insert the placeholders that RenderMessage later replaces.
 */
using GaldeRio.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace GaldeRio;

public partial class SmsComposeWindow : Window
{
    private readonly int studentId;
    private string studentName = "";
    private string classLevel = "";
    private string fatherPhone = "";
    private string motherPhone = "";
    private FinanceTotals totals = new();
    private readonly AcademicCycle activeCycle;

    public SmsComposeWindow(int studentId)
    {
        InitializeComponent();
        this.studentId = studentId;
        activeCycle = DatabaseService.GetAcademicCycle();
        LoadStudent();
    }

    private void LoadStudent()
    {
        try
        {
            using (var connection = DatabaseService.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
                        SELECT FirstName, LastName, ClassLevel, FatherPhone, MotherPhone
                        FROM Students
                        WHERE Id = @id";
                command.Parameters.AddWithValue("@id", studentId);

                // If the row is missing, the window closes and the fields keep their empty
                // defaults.
                using var reader = command.ExecuteReader();
                if (!reader.Read())
                {
                    MessageBox.Show("The selected student could not be found.",
                        "Student Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Closed once the window runs: a window closed while still being built makes
                    // the caller's Show or ShowDialog throw.
                    Dispatcher.InvokeAsync(Close);
                    return;
                }

                studentName = $"{reader["FirstName"]} {reader["LastName"]}";
                classLevel = reader["ClassLevel"].ToString() ?? "";
                // A NULL column reads as DBNull, whose text is empty, so a missing phone becomes
                // an empty string and is skipped when sending.
                fatherPhone = reader["FatherPhone"].ToString() ?? "";
                motherPhone = reader["MotherPhone"].ToString() ?? "";
            }

            // Totals are read after the student query's connection is disposed, for the cycle
            // captured in the constructor.
            totals = FinanceService.GetStudentTotals(studentId, activeCycle);
            txtStudentSummary.Text = $"{studentName} | {classLevel} | Father: {fatherPhone} | Mother: {motherPhone}";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Student details could not be loaded.\n\n" + ex.Message,
                "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Dispatcher.InvokeAsync(Close);
        }
    }

    private void btnInsertTag_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: not null } element)
            return;

        // The tag text comes from the button's Tag in the markup. Inserting at the caret and
        // moving the caret past the tag lets tags be chained: caret 3 plus the 13-character
        // {StudentName} leaves the caret at 16.
        var tag = element.Tag.ToString()!;
        var caretIndex = txtMessage.CaretIndex;
        txtMessage.Text = txtMessage.Text.Insert(caretIndex, tag);
        txtMessage.CaretIndex = caretIndex + tag.Length;
        txtMessage.Focus();
    }

    private async void btnSend_Click(object sender, RoutedEventArgs e)
    {
        // The check runs on the rendered text, so a template made only of tags that expand to
        // empty strings counts as empty.
        string message = RenderMessage(txtMessage.Text);
        if (string.IsNullOrWhiteSpace(message))
        {
            MessageBox.Show("Please type a message before sending.",
                "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        btnSend.IsEnabled = false;
        try
        {
            // Distinct compares exact strings, so one number entered for both parents is texted
            // once, while the same number written two different ways is texted twice.
            var recipients = new[] { fatherPhone, motherPhone }
                .Where(phone => !string.IsNullOrWhiteSpace(phone))
                .Distinct()
                .ToList();

            if (recipients.Count == 0)
            {
                MessageBox.Show("No parent phone numbers are available for this student.",
                    "SMS Not Sent", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var results = new List<string>();
            foreach (var phone in recipients)
            {
                // Sends one number at a time and records each outcome, so a failed number still
                // lets the next one be tried and the summary lists both.
                var result = await SmsService.SendSmsAsync(phone, message, null);
                results.Add($"{phone}: {(result.Success ? "Sent" : result.Message)}");
            }

            MessageBox.Show(string.Join("\n", results), "SMS Result",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            btnSend.IsEnabled = true;
        }
    }

    /// <summary>
    /// Replacements are exact and case-sensitive, and unknown braces stay as typed. A negative
    /// balance is shown as zero, so -500 pesewas renders as Money.Format(0).
    /// </summary>
    private string RenderMessage(string template) =>
        (template ?? "")
            .Replace("{StudentName}", studentName)
            .Replace("{Class}", classLevel)
            .Replace("{AcademicYear}", activeCycle.Year)
            .Replace("{Term}", activeCycle.Term)
            .Replace("{Balance}", Money.Format(totals.BalancePesewas < 0 ? 0 : totals.BalancePesewas))
            .Replace("{TotalBill}", Money.Format(totals.TotalBillPesewas));

    private void btnClose_Click(object sender, RoutedEventArgs e) => Close();
}
