/*
 * Records one day's attendance for one class in the active term and year. The term and year are
 * read once when the window opens, so loading, saving and the absentee view all use the same
 * cycle. Loading the roster joins every student of the class to any saved record for the date,
 * defaults to Present, and binds the rows to the grid. Saving writes each grid row back in one
 * transaction as an insert-or-update keyed by student, date, term and year. Both queries store and
 * match the date as yyyy-MM-dd text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Microsoft.Data.Sqlite;
using GaldeRio.Services;

namespace GaldeRio
{
    public partial class AttendanceWindow : Window
    {
        /// <summary>
        /// Each row exposes its status as text and as three flags, and exactly one of the flags is
        /// true at any time.
        /// </summary>
        public sealed class AttendanceRow : INotifyPropertyChanged
        {
            private string status = "Present";

            public event PropertyChangedEventHandler? PropertyChanged;

            public int Id { get; set; }
            public string Name { get; set; }

            public string Status
            {
                get => status;
                set
                {
                    // Normalizing first makes "absent" and "Absent" equal, so for example setting
                    // "absent" on an Absent row raises no events.
                    var normalized = NormalizeStatus(value);
                    if (status == normalized)
                        return;

                    status = normalized;
                    // All three flags depend on Status, so each one is announced. Changing a row
                    // from Absent to Late raises four notifications.
                    OnPropertyChanged(nameof(Status));
                    OnPropertyChanged(nameof(IsPresent));
                    OnPropertyChanged(nameof(IsAbsent));
                    OnPropertyChanged(nameof(IsLate));
                }
            }

            public bool IsPresent
            {
                get => Status == "Present";
                set
                {
                    // Setting true switches the status. Setting false on the current status
                    // doesn't clear it, because a row always needs some status, and re-raising the
                    // event makes bound controls read the flag back as true.
                    if (value)
                        Status = "Present";
                    else if (Status == "Present")
                        OnPropertyChanged(nameof(IsPresent));
                }
            }

            public bool IsAbsent
            {
                get => Status == "Absent";
                set
                {
                    if (value)
                        Status = "Absent";
                    else if (Status == "Absent")
                        OnPropertyChanged(nameof(IsAbsent));
                }
            }

            public bool IsLate
            {
                get => Status == "Late";
                set
                {
                    if (value)
                        Status = "Late";
                    else if (Status == "Late")
                        OnPropertyChanged(nameof(IsLate));
                }
            }

            private static string NormalizeStatus(string? value)
            {
                // Matches the three canonical names without regard to case. Null, blank or unknown
                // text, such as "Sick", falls back to "Present".
                return new[] { "Present", "Absent", "Late" }
                    .FirstOrDefault(status => string.Equals(status, value, StringComparison.OrdinalIgnoreCase))
                    ?? "Present";
            }

            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private readonly AcademicCycle activeCycle;
        private readonly List<string>? allowedClasses;
        /// <summary>
        /// The date the grid's roster was loaded for; saving writes under it, not under a date
        /// picked since.
        /// </summary>
        private DateTime rosterDate;

        /// <summary>
        /// Passes null, which means no restriction, so every class in the catalog is offered.
        /// </summary>
        public AttendanceWindow() : this(null) { }

        public AttendanceWindow(List<string>? allowedClasses)
        {
            InitializeComponent();
            this.allowedClasses = allowedClasses;
            activeCycle = DatabaseService.GetAcademicCycle();
            dpAttendanceDate.SelectedDate = DateTime.Today;
            LoadClasses();
        }

        private void LoadClasses()
        {
            cmbClass.Items.Clear();

            // A null list offers all classes, while an empty list leaves the dropdown empty.
            IEnumerable<string> outputClasses = allowedClasses == null
                ? SchoolCatalog.AllClasses
                : allowedClasses;

            foreach (string cls in outputClasses)
                cmbClass.Items.Add(cls);
        }

        private void btnLoadRoster_Click(object sender, RoutedEventArgs e)
        {
            if (cmbClass.SelectedItem == null)
            {
                MessageBox.Show("Please select a class.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string selectedClass = cmbClass.SelectedItem.ToString()!;
            DateTime attendanceDate = dpAttendanceDate.SelectedDate ?? DateTime.Today;
            List<AttendanceRow> rows = [];

            try
            {
                using (SqliteConnection conn = DatabaseService.OpenConnection())
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // The LEFT JOIN keeps the date, term and year in its ON clause so students
                    // without a record still appear. Filtering on those columns in WHERE would drop
                    // such students. Their NULL status is shown as Present. The name skips a blank
                    // middle name, so Ama, '  ', Mensah gives "Ama Mensah".
                    cmd.CommandText = @"
                        SELECT
                            s.Id,
                            s.FirstName ||
                                CASE
                                    WHEN trim(COALESCE(s.MiddleName, '')) = '' THEN ''
                                    ELSE ' ' || trim(s.MiddleName)
                                END ||
                                ' ' || s.LastName AS Name,
                            COALESCE(a.Status, 'Present') AS Status
                        FROM Students s
                        LEFT JOIN Attendance a
                          ON a.StudentId = s.Id
                         AND a.Date = @date
                         AND a.Term = @term
                         AND a.AcademicYear = @year
                        WHERE s.ClassLevel = @class
                        ORDER BY s.LastName, s.FirstName";

                    cmd.Parameters.AddWithValue("@class", selectedClass);
                    // Must use the same format as the save below, or saved records won't join to
                    // the roster.
                    cmd.Parameters.AddWithValue("@date", attendanceDate.ToString("yyyy-MM-dd"));
                    cmd.Parameters.AddWithValue("@term", activeCycle.Term);
                    cmd.Parameters.AddWithValue("@year", activeCycle.Year);

                    using SqliteDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // Status passes through NormalizeStatus in its setter, so any unexpected
                        // stored text shows as Present.
                        rows.Add(new AttendanceRow
                        {
                            Id = Convert.ToInt32(reader["Id"]),
                            Name = reader["Name"].ToString()!,
                            Status = reader["Status"].ToString()!
                        });
                    }
                }

                dgAttendance.ItemsSource = rows;
                rosterDate = attendanceDate;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Roster could not be loaded.\n\n" + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnViewAbsentees_Click(object sender, RoutedEventArgs e)
        {
            DateTime attendanceDate = dpAttendanceDate.SelectedDate ?? DateTime.Today;
            // Only the date and the cycle are passed, not the selected class.
            var window = new AbsenteesWindow(attendanceDate, activeCycle)
            {
                Owner = this
            };
            window.ShowDialog();
        }

        private void btnSaveAttendance_Click(object sender, RoutedEventArgs e)
        {
            // ItemsSource stays null until a roster has loaded successfully.
            if (dgAttendance.ItemsSource == null)
            {
                MessageBox.Show("Please load a roster first.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime attendanceDate = rosterDate;

            try
            {
                using (SqliteConnection conn = DatabaseService.OpenConnection())
                using (SqliteTransaction transaction = conn.BeginTransaction())
                {
                    foreach (object item in dgAttendance.Items)
                    {
                        // Skips anything in Items that isn't a row, such as the grid's new-item
                        // placeholder.
                        if (item is not AttendanceRow row)
                            continue;

                        using SqliteCommand cmd = conn.CreateCommand();
                        cmd.Transaction = transaction;
                        // Every student is written, Present included, so saving again overwrites
                        // each status. The ON CONFLICT target needs a unique constraint on these
                        // four columns of the table.
                        cmd.CommandText = @"
                                    INSERT INTO Attendance (StudentId, Date, Status, Term, AcademicYear)
                                    VALUES (@studentId, @date, @status, @term, @year)
                                    ON CONFLICT(StudentId, Date, Term, AcademicYear)
                                    DO UPDATE SET Status = excluded.Status";

                        cmd.Parameters.AddWithValue("@studentId", row.Id);
                        cmd.Parameters.AddWithValue("@date", attendanceDate.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("@status", string.IsNullOrWhiteSpace(row.Status) ? "Present" : row.Status);
                        cmd.Parameters.AddWithValue("@term", activeCycle.Term);
                        cmd.Parameters.AddWithValue("@year", activeCycle.Year);
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }

                MessageBox.Show($"Attendance saved for {attendanceDate:yyyy-MM-dd} ({activeCycle.Year} - {activeCycle.Term}).", "Attendance Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Attendance could not be saved.\n\n" + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
