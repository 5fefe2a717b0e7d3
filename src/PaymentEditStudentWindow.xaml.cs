/*
 * Lets the owner filter students by class and search text and open the chosen student's payment
 * history. The class combo starts with an "All Classes" entry that becomes an empty class filter.
 * The history window opens modally, and the list reloads when it closes, so edits made there show
 * up here.
 */
using System;
using System.Windows;
using GaldeRio.Services;

namespace GaldeRio
{
    /// <summary>
    /// Owner-only: search and select a student, then open their payment edit history.
    /// </summary>
    public partial class PaymentEditStudentWindow : Window
    {
        private PaymentMaintenanceService.PaymentEditStudent SelectedStudent => dgStudents.SelectedItem as PaymentMaintenanceService.PaymentEditStudent;

        public PaymentEditStudentWindow()
        {
            InitializeComponent();
            BrandingService.ApplyWindowBranding(this);
            cmbClass.Items.Add("All Classes");
            foreach (string cls in SchoolCatalog.AllClasses)
                cmbClass.Items.Add(cls);
            cmbClass.SelectedIndex = 0;
            // The first load comes after the class combo is filled, so the filter has a selection.
            LoadStudents();
        }

        private void LoadStudents()
        {
            // "All Classes" becomes an empty string, and any other item is passed as its text.
            string cls = cmbClass.SelectedItem?.ToString() == "All Classes" ? "" : cmbClass.SelectedItem?.ToString();
            dgStudents.ItemsSource = PaymentMaintenanceService.GetStudents(cls, txtSearch.Text.Trim());
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            // The guard allows for filter events firing during InitializeComponent, before the
            // grid exists.
            if (dgStudents == null) return;
            LoadStudents();
        }

        private void OpenSelectedStudent()
        {
            if (SelectedStudent == null)
            {
                MessageBox.Show("Please select a student first.", "Edit Payment", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The student's name also appears in the history window's title and confirmation
            // prompts.
            var historyWindow = new PaymentEditHistoryWindow(SelectedStudent.Id, SelectedStudent.FullName);
            historyWindow.Owner = this;
            historyWindow.ShowDialog();
            // Reloads after the modal history window closes so the list reflects any payment
            // changes.
            LoadStudents();
        }

        private void dgStudents_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenSelectedStudent();
        }

        private void btnOpenHistory_Click(object sender, RoutedEventArgs e)
        {
            OpenSelectedStudent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
