/*
 * Lists the absentees recorded for one date within a given term and year and texts each absentee's
 * parents. The constructor fills an editable message template and loads the list once. The send
 * button then walks that stored list, fills the template for each parent and sends to the father
 * and then the mother, one awaited send at a time. Delivered sends are counted and failures are
 * collected, and both are reported in a single summary when the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using GaldeRio.Services;

namespace GaldeRio
{
    public partial class AbsenteesWindow : Window
    {
        private readonly DateTime attendanceDate;
        private readonly AcademicCycle activeCycle;
        /// <summary>
        /// Starts empty so the send handler's count check still has a list to read if loading
        /// fails.
        /// </summary>
        private List<AbsenteeItem> absentees = new();

        public AbsenteesWindow(DateTime attendanceDate, AcademicCycle activeCycle)
        {
            InitializeComponent();
            this.attendanceDate = attendanceDate;
            this.activeCycle = activeCycle;
            // The doubled braces leave literal placeholders such as {ParentName} in the text for
            // BuildMessage to fill, while the sender ID is fixed into the text now.
            txtMessage.Text = $"Dear {{ParentName}}, {{StudentName}} of {{StudentClass}} was marked absent on {{Date}}. Please contact the school if there is any concern. - {SmsService.SenderId}";
            LoadAbsentees();
        }

        private void LoadAbsentees()
        {
            try
            {
                absentees = AttendanceService.GetAbsentees(attendanceDate, activeCycle);
                dgAbsentees.ItemsSource = absentees;
                txtSummary.Text = $"{absentees.Count} absentee(s) found for {attendanceDate:yyyy-MM-dd} ({activeCycle.Year} - {activeCycle.Term}).";
                btnInformParents.IsEnabled = absentees.Count > 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Absentees could not be loaded.\n\n" + ex.Message, "Absentees Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Closed once the window runs: a window closed while still being built makes the
                // caller's Show or ShowDialog throw.
                Dispatcher.InvokeAsync(Close);
            }
        }

        private async void btnInformParents_Click(object sender, RoutedEventArgs e)
        {
            if (absentees.Count == 0)
            {
                MessageBox.Show("No absentees were found for the selected date.", "No Absentees", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Disabled for the whole loop so a second click can't start another round of sends,
            // and enabled again once every send has finished.
            btnInformParents.IsEnabled = false;
            int delivered = 0;
            List<string> failures = new();

            foreach (AbsenteeItem absentee in absentees)
            {
                // A counter can't be passed by ref to an async method, so each successful send
                // increments delivered through this closure.
                await SendParentMessage(absentee, absentee.FatherName, absentee.FatherPhone, failures, () => delivered++);
                await SendParentMessage(absentee, absentee.MotherName, absentee.MotherPhone, failures, () => delivered++);
            }

            btnInformParents.IsEnabled = true;
            string message = $"Parent notification complete.\n\nSMS delivered: {delivered}";
            if (failures.Count > 0)
                message += $"\nFailed: {failures.Count}\n\n" + string.Join("\n", failures.GetRange(0, Math.Min(6, failures.Count)));

            MessageBox.Show(message, "Absentee Notification", MessageBoxButton.OK, failures.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private async Task SendParentMessage(AbsenteeItem absentee, string parentName, string phone, List<string> failures, Action markDelivered)
        {
            string message = BuildMessage(absentee, parentName);
            SmsResult result = await SmsService.SendSmsAsync(phone, message, null);

            if (result.Success)
                markDelivered();
            else
                failures.Add($"{absentee.StudentName} / {parentName}: {result.Message}");
        }

        private string BuildMessage(AbsenteeItem absentee, string parentName)
        {
            // Fills the placeholders in whatever the template box holds at send time, so edits to
            // the box apply to every message. A blank parent name becomes "Parent", giving for
            // example "Dear Parent, ...".
            return txtMessage.Text
                .Replace("{ParentName}", string.IsNullOrWhiteSpace(parentName) ? "Parent" : parentName)
                .Replace("{StudentName}", absentee.StudentName)
                .Replace("{StudentClass}", absentee.ClassLevel)
                .Replace("{Date}", absentee.Date);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
