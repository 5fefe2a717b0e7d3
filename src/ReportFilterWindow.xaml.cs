/*
 * Collects a report's filter choices in a modal dialog. The constructor shows only the department,
 * class and cutoff panels the caller asks for, fills the department list and, when no department
 * is needed, fills the class list with every class. Picking a department refills the class list
 * with that department's classes. After ShowDialog returns, the caller reads Accepted and then the
 * selected values, which are null when nothing was picked.
 */
using System.Windows;
using System.Windows.Controls;
using GaldeRio.Services;

namespace GaldeRio
{
    public partial class ReportFilterWindow : Window
    {
        public ReportFilterWindow(string title, bool requireDepartment, bool requireClass, bool requireCutoff)
        {
            InitializeComponent(); 
            
            txtTitle.Text = title;
            pnlDepartment.Visibility = requireDepartment ? Visibility.Visible : Visibility.Collapsed;
            pnlClass.Visibility = requireClass ? Visibility.Visible : Visibility.Collapsed;
            pnlCutoff.Visibility = requireCutoff ? Visibility.Visible : Visibility.Collapsed;

            foreach (var dept in SchoolCatalog.Departments.Keys)
                cmbDepartment.Items.Add(dept);

            // Without a department panel the class list would otherwise stay empty, because only a
            // department selection fills it.
            if (!requireDepartment)
            {
                // If department isn't required, populate classes immediately
                foreach (var cls in SchoolCatalog.AllClasses)
                    cmbClass.Items.Add(cls);
            }

            cmbCutoff.SelectedIndex = 4; // Default: 100%
        }

        public bool Accepted { get; private set; } = false;
        public string? SelectedDepartment => cmbDepartment.SelectedItem?.ToString();
        public string? SelectedClass => cmbClass.SelectedItem?.ToString();
        /// <summary>
        /// Falls back to 100 when no item is selected or its content does not parse as a number.
        /// </summary>
        public int CutoffPercent => int.TryParse(((ComboBoxItem)cmbCutoff.SelectedItem)?.Content.ToString(), out int val) ? val : 100;

        private void cmbDepartment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cmbClass.Items.Clear();
            if (cmbDepartment.SelectedItem != null && SchoolCatalog.Departments.TryGetValue(cmbDepartment.SelectedItem.ToString()!, out string[]? classes))
            {
                foreach (var cls in classes)
                    cmbClass.Items.Add(cls);
            }
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e) { Accepted = true; Close(); }
        private void btnCancel_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
