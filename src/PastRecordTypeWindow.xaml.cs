/*
 * Acts as the second past-record step for a chosen cycle: it shows the cycle, fills the class list
 * from SchoolCatalog and fills the salary months spanning that term's configured start and end
 * dates. A record-type button's Tag picks the type, the inputs that type needs are checked, and
 * Accepted is set before closing. The class, month and all-months properties read the controls
 * directly, so the caller gets the current selection after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using GaldeRio.Services;

namespace GaldeRio
{
    /// <summary>
    /// Step 2: pick record type + class (or salary month).
    /// Shown after cycle is confirmed in PastRecordCycleWindow.
    /// </summary>
    public partial class PastRecordTypeWindow : Window
    {
        private readonly AcademicCycle cycle;

        public bool Accepted { get; private set; }
        public string SelectedRecordType { get; private set; }
        /// <summary>
        /// Reads the combo directly; null if nothing is selected.
        /// </summary>
        public string SelectedClassLevel => cmbClass.SelectedItem?.ToString();
        public bool SalaryAllMonths => chkAllSalaryMonths.IsChecked == true;
        public string SelectedSalaryMonth => cmbSalaryMonth.SelectedItem?.ToString();

        public PastRecordTypeWindow(AcademicCycle cycle)
        {
            InitializeComponent();
            BrandingService.ApplyWindowBranding(this);
            this.cycle = cycle;
            txtCycle.Text = cycle.Year + " / " + cycle.Term;
            LoadClasses();
            LoadSalaryMonths();
        }

        private void LoadClasses()
        {
            foreach (string cls in SchoolCatalog.AllClasses)
                cmbClass.Items.Add(cls);
            if (cmbClass.Items.Count > 0) cmbClass.SelectedIndex = 0;
        }

        private void LoadSalaryMonths()
        {
            foreach (string month in BuildTermMonths())
                cmbSalaryMonth.Items.Add(month);
            // When the term dates are unusable the list would be empty, so the current month is
            // added, which keeps SelectedIndex 0 valid.
            if (cmbSalaryMonth.Items.Count == 0)
                cmbSalaryMonth.Items.Add(DateTime.Today.ToString("yyyy-MM"));
            cmbSalaryMonth.SelectedIndex = 0;
            // Sets the initial enabled state here, because the checkbox handler only runs when the
            // box changes.
            cmbSalaryMonth.IsEnabled = chkAllSalaryMonths.IsChecked != true;
        }

        private IEnumerable<string> BuildTermMonths()
        {
            var months = new List<string>();
            // The start and end dates are read from settings keyed by this cycle's prefix plus
            // "StartDate" or "EndDate".
            string prefix = DatabaseService.GetTermSettingPrefix(cycle);
            bool hasStart = DateTime.TryParse(DatabaseService.GetSetting(prefix + "StartDate", ""), out DateTime start);
            bool hasEnd = DateTime.TryParse(DatabaseService.GetSetting(prefix + "EndDate", ""), out DateTime end);

            // A missing or unparseable date, or an end before the start, yields no months.
            if (!hasStart || !hasEnd || end < start)
                return months;

            // Both ends are truncated to the first of their month, so partial months count; a
            // start mid-month and an end early in the third month after it give four entries.
            var lastMonth = new DateTime(end.Year, end.Month, 1);
            for (var month = new DateTime(start.Year, start.Month, 1); month <= lastMonth; month = month.AddMonths(1))
                months.Add(month.ToString("yyyy-MM"));

            return months;
        }

        private void RecordType_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                // The clicked element's Tag decides the type, and a tag other than the three
                // handled below is accepted without checks.
                SelectedRecordType = element.Tag?.ToString();

                // Payment and class list records are per-class — require class selection
                if (SelectedRecordType == "Payment" || SelectedRecordType == "ClassList")
                {
                    if (string.IsNullOrWhiteSpace(SelectedClassLevel))
                    {
                        MessageBox.Show("Please select a class for this record.", "Past Record",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // Salary needs a specific month unless all months in the term are chosen.
                if (SelectedRecordType == "Salary" && !SalaryAllMonths && string.IsNullOrWhiteSpace(SelectedSalaryMonth))
                {
                    MessageBox.Show("Please select a salary month or choose all months in the term.", "Past Record",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                Accepted = true;
                Close();
            }
        }

        private void chkAllSalaryMonths_Changed(object sender, RoutedEventArgs e)
        {
            // The guard allows for the handler firing during InitializeComponent, before the month
            // combo is assigned.
            if (cmbSalaryMonth == null) return;
            cmbSalaryMonth.IsEnabled = chkAllSalaryMonths.IsChecked != true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
