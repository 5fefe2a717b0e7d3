/*
 * Lists student records that match on the fields ticked in the window and lets the user delete
 * either the extra copies or every listed record. Each scan reads the checkboxes through
 * GetSelectedCriteria, asks StudentMaintenanceService for matches, binds the result to the grid
 * and enables the delete buttons only when something was found. Both delete actions ask for
 * confirmation, record in RecordsChanged whether anything was removed, and then rescan so the list
 * matches what is left.
 */
using GaldeRio.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace GaldeRio
{
    public partial class DuplicateStudentsWindow : Window
    {
        /// <summary>
        /// Holds the rows from the latest scan; the delete-all action deletes exactly these IDs.
        /// </summary>
        private List<DuplicateStudentItem> duplicateStudents = new List<DuplicateStudentItem>();
        public DuplicateStudentsWindow()
        {
            InitializeComponent();
            LoadDuplicates();
        }
        /// <summary>
        /// Is true once any delete action has removed at least one record, so a caller can check
        /// after the window closes whether to reload its data.
        /// </summary>
        public bool RecordsChanged { get; private set; }
        private void LoadDuplicates()
        {
            try
            {
                DuplicateMatchCriteria criteria = GetSelectedCriteria();
                duplicateStudents = StudentMaintenanceService.FindDuplicateStudents(criteria);
                dgDuplicates.ItemsSource = duplicateStudents;
                // Counts groups by case-insensitive distinct key, so keys "SMITH|ANN", "smith|ann"
                // and "LEE|BO" count as 2 groups.
                int duplicateGroups = duplicateStudents.Select(student => student.DuplicateKey).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                string labels = string.Join(", ", criteria.GetSelectedLabels());
                txtSummary.Text = duplicateStudents.Count == 0 ? "No duplicate students were found using: " + labels + "." : $"{duplicateStudents.Count} duplicate records found across {duplicateGroups} matching groups using: {labels}.";
                btnDeleteCopies.IsEnabled = duplicateStudents.Count > 0;
                btnDeleteAllListed.IsEnabled = duplicateStudents.Count > 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Duplicate records could not be loaded.\n\n" + ex.Message, "Duplicate Finder Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // If the scan throws, the error is shown and the window closes rather than showing
                // a stale or empty list.
                // Closed once the window runs: a window closed while still being built makes the
                // caller's Show or ShowDialog throw.
                Dispatcher.InvokeAsync(Close);
            }
        }
        private void btnDeleteCopies_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("This will keep the oldest student record in each duplicate group based on the selected matching criteria, and delete the extra copies including their linked payments and attendance records.\n\nContinue?", "Delete Duplicate Copies", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
            try
            {
                // Sends the current criteria instead of the listed IDs, so the service picks which
                // copy to keep in each group.
                int count = StudentMaintenanceService.DeleteDuplicateCopies(GetSelectedCriteria());
                RecordsChanged |= count > 0;
                MessageBox.Show($"{count} duplicate copy record(s) deleted.", "Duplicate Cleanup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                // Rescans so the grid, summary and button states reflect what remains.
                LoadDuplicates();
            }
            catch (Exception ex) { MessageBox.Show("Duplicate copies could not be deleted.\n\n" + ex.Message, "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        private void btnDeleteAllListed_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("This will delete every student currently listed in this duplicate window, including their linked payments and attendance records.\n\nThis does not keep one original copy. Continue?", "Delete All Listed Duplicate Records", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
            try
            {
                // Deletes every listed ID, including the record that would otherwise be kept as
                // the original.
                int count = StudentMaintenanceService.DeleteStudents(duplicateStudents.Select(student => student.Id));
                RecordsChanged |= count > 0;
                MessageBox.Show($"{count} listed duplicate record(s) deleted.", "Duplicate Cleanup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadDuplicates();
            }
            catch (Exception ex) { MessageBox.Show("Listed duplicate records could not be deleted.\n\n" + ex.Message, "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        private void btnClose_Click(object sender, RoutedEventArgs e) { Close(); }
        private void btnScan_Click(object sender, RoutedEventArgs e) { LoadDuplicates(); }
        /// <summary>
        /// Ignores checkbox events raised before the window has loaded, because the constructor
        /// already runs the first scan.
        /// </summary>
        private void CriteriaChanged(object sender, RoutedEventArgs e) { if (IsLoaded) LoadDuplicates(); }
        private DuplicateMatchCriteria GetSelectedCriteria()
        {
            DuplicateMatchCriteria criteria = new DuplicateMatchCriteria
            {
                FirstName = chkFirstName.IsChecked == true,
                LastName = chkLastName.IsChecked == true,
                DateOfBirth = chkDob.IsChecked == true,
                Father = chkFather.IsChecked == true,
                Mother = chkMother.IsChecked == true
            };
            // If no field is ticked, first name is forced on in both the criteria and the
            // checkbox, so a scan never runs without a field.
            if (!criteria.HasAnySelection())
            {
                criteria.FirstName = true;
                chkFirstName.IsChecked = true;
                MessageBox.Show("Please select at least one duplicate matching field.", "Duplicate Criteria Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return criteria;
        }
    }
}
