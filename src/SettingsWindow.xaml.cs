/*
 * Edits the active academic year and term, plus the term's start and end dates, week count and
 * per-week reminder text, and the backup options. Everything is stored as named settings through
 * DatabaseService and BackupService. Term values are stored under keys built from the prefix
 * GetTermSettingPrefix returns for a year and term, so each cycle keeps its own dates, weeks and
 * reminders. Loading fills the controls in a set order: dates first, then the week dropdown, then
 * the reminder for the selected week. Changing a date recomputes the weeks and rebuilds the
 * dropdown, and choosing a week reloads that week's stored reminder.
 */
using GaldeRio.Services;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GaldeRio;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        LoadExistingSettings();
    }

    private void LoadExistingSettings()
    {
        var cycle = DatabaseService.GetAcademicCycle();
        txtYear.Text = cycle.Year;

        // Selects the term item whose text matches the stored term, ignoring case; if none
        // matches, no term is selected.
        foreach (var item in cmbTerm.Items)
        {
            if (item is ComboBoxItem cbItem &&
                string.Equals(cbItem.Content.ToString(), cycle.Term, StringComparison.OrdinalIgnoreCase))
            {
                cbItem.IsSelected = true;
                break;
            }
        }

        var prefix = DatabaseService.GetTermSettingPrefix(cycle);

        // Setting each DatePicker raises TermDate_Changed, so the preview is rebuilt as each date
        // arrives. The saved week count is written after the dates, and UpdateWeekPreview then
        // runs again. That second run replaces the saved count with the computed one whenever both
        // dates are present.
        if (DateTime.TryParse(DatabaseService.GetSetting(prefix + "StartDate", ""), out var start))
            dpStartDate.SelectedDate = start;
        if (DateTime.TryParse(DatabaseService.GetSetting(prefix + "EndDate", ""), out var end))
            dpEndDate.SelectedDate = end;
        txtWeeks.Text = DatabaseService.GetSetting(prefix + "Weeks", "");
        UpdateWeekPreview();
        // Must come after UpdateWeekPreview, because the reminder lookup returns early while the
        // week dropdown has no selection.
        LoadSelectedWeeklyReminder();
        LoadBackupSettings();
    }

    private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        string year = txtYear.Text.Trim();
        string term = (cmbTerm.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "";

        if (string.IsNullOrWhiteSpace(year) || string.IsNullOrWhiteSpace(term))
        {
            MessageBox.Show("Please fill all fields.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            DatabaseService.SaveSetting("ActiveYear", year);
            DatabaseService.SaveSetting("ActiveTerm", term);
            // The prefix comes from the year and term just typed, so dates, weeks and reminder go
            // under the newly chosen cycle, not the one loaded when the window opened. Weeks is
            // saved as typed text, even if it is not a number.
            var prefix = DatabaseService.GetTermSettingPrefix(new AcademicCycle(year, term));
            // Dates are kept as yyyy-MM-dd, which LoadExistingSettings reads back with
            // DateTime.TryParse. A cleared date is written as empty text, so it stays cleared.
            DatabaseService.SaveSetting(prefix + "StartDate", dpStartDate.SelectedDate?.ToString("yyyy-MM-dd") ?? "");
            DatabaseService.SaveSetting(prefix + "EndDate", dpEndDate.SelectedDate?.ToString("yyyy-MM-dd") ?? "");
            DatabaseService.SaveSetting(prefix + "Weeks", txtWeeks.Text.Trim());
            SaveSelectedWeeklyReminder(prefix);
            SaveBackupSettings();
            _ = DatabaseService.GetAcademicCycle();
            MessageBox.Show("Global settings saved successfully.", "Settings Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Settings could not be saved.\n\n" + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void btnOwnerInformation_Click(object sender, RoutedEventArgs e)
    {
        var ownerInformationWindow = new OwnerInformationWindow
        {
            Owner = this
        };

        ownerInformationWindow.ShowDialog();
    }

    private void TermDate_Changed(object sender, SelectionChangedEventArgs e) => UpdateWeekPreview();

    private void UpdateWeekPreview()
    {
        // Returns quietly if called before InitializeComponent has assigned these controls.
        if (txtWeeks is null || txtWeekPreview is null) return;
        if (dpStartDate.SelectedDate is null || dpEndDate.SelectedDate is null)
        {
            txtWeekPreview.Text = "Weeks will calculate after start and end date are selected.";
            // Without both dates, the dropdown follows the typed week count, or 1 if the text is
            // not a number, so "abc" gives only Week 1.
            int currentTypedWeeks = int.TryParse(txtWeeks.Text, out var typedWeeks) ? typedWeeks : 1;
            LoadWeekDropdown(currentTypedWeeks);
            return;
        }

        int weeks = DatabaseService.CalculateSchoolWeeks(dpStartDate.SelectedDate.Value, dpEndDate.SelectedDate.Value);
        // With both dates set, the computed count overwrites whatever was typed. A result of 0 or
        // less still yields a one-item dropdown, because LoadWeekDropdown never builds fewer than
        // one week.
        txtWeeks.Text = weeks.ToString();
        txtWeekPreview.Text = weeks <= 0 ? "Ending date must be after starting date." : $"Calculated automatically: Week 1 to Week {weeks}.";
        LoadWeekDropdown(weeks);
    }

    private void LoadWeekDropdown(int weekCount)
    {
        if (cmbReminderWeek is null) return;

        // Items are plain strings such as "Week 5", so the old choice is found again by string
        // equality. If the count drops to 3, "Week 5" is gone and Week 1 is selected. Clearing and
        // reselecting both raise SelectionChanged, which reloads the reminder text box.
        var selectedWeek = cmbReminderWeek.SelectedItem;
        cmbReminderWeek.Items.Clear();

        for (int week = 1; week <= Math.Max(1, weekCount); week++)
        {
            cmbReminderWeek.Items.Add($"Week {week}");
        }

        if (selectedWeek is not null && cmbReminderWeek.Items.Contains(selectedWeek))
        {
            cmbReminderWeek.SelectedItem = selectedWeek;
        }
        else if (cmbReminderWeek.Items.Count > 0)
        {
            cmbReminderWeek.SelectedIndex = 0;
        }
    }

    private void cmbReminderWeek_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadSelectedWeeklyReminder();

    /// <summary>
    /// Reads the reminder for the selected week under the prefix of the year and term now on
    /// screen, falling back to DatabaseService's default year and term when those are blank. Text
    /// typed for the previous week is replaced, and only the week selected when Save is pressed
    /// gets written.
    /// </summary>
    private void LoadSelectedWeeklyReminder()
    {
        if (cmbReminderWeek is null || txtWeeklyReminder is null || cmbReminderWeek.SelectedItem is null) return;
        string year = string.IsNullOrWhiteSpace(txtYear.Text) ? DatabaseService.DefaultAcademicYear : txtYear.Text.Trim();
        string term = (cmbTerm.SelectedItem as ComboBoxItem)?.Content.ToString() ?? DatabaseService.DefaultTerm;
        string prefix = DatabaseService.GetTermSettingPrefix(new AcademicCycle(year, term));
        int week = GetSelectedReminderWeek();
        txtWeeklyReminder.Text = DatabaseService.GetSetting(prefix + $"WeeklyReminder:Week{week}", "");
    }

    private void SaveSelectedWeeklyReminder(string prefix)
    {
        if (cmbReminderWeek.SelectedItem is null) return;
        int week = GetSelectedReminderWeek();
        DatabaseService.SaveSetting(prefix + $"WeeklyReminder:Week{week}", txtWeeklyReminder.Text.Trim());
    }

    private int GetSelectedReminderWeek()
    {
        // Keeps only the digits of the item text, so "Week 12" gives 12. No selection, no digits
        // or a value of 0 gives 1.
        var text = cmbReminderWeek.SelectedItem?.ToString() ?? "Week 1";
        var digits = new string(text.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var week) && week > 0 ? week : 1;
    }

    private void LoadBackupSettings()
    {
        var settings = BackupService.GetSettings();
        chkBackupEnabled.IsChecked = settings.Enabled;
        txtBackupFolder.Text = settings.Folder;
        txtBackupFrequency.Text = settings.FrequencyHours.ToString();
        txtBackupRetention.Text = settings.RetentionCount.ToString();

        var lastError = DatabaseService.GetSetting("Backup:LastError", "");
        // A stored error takes precedence over the last backup time, which is shown in local time
        // on a 12-hour clock.
        txtBackupStatus.Text = string.IsNullOrWhiteSpace(lastError)
            ? (settings.LastBackupUtc.HasValue
                ? $"Last backup: {settings.LastBackupUtc.Value.LocalDateTime:yyyy-MM-dd hh:mm tt}"
                : "No backup has been created yet.")
            : "Last backup error: " + lastError;
    }

    private void SaveBackupSettings()
    {
        // Text that is not a whole number falls back to 24 hours and 30 copies; numbers are passed
        // on as entered, negatives included.
        int frequency = int.TryParse(txtBackupFrequency.Text, out var parsedFrequency) ? parsedFrequency : BackupService.DefaultFrequencyHours;
        int retention = int.TryParse(txtBackupRetention.Text, out var parsedRetention) ? parsedRetention : BackupService.DefaultRetentionCount;

        BackupService.SaveSettings(
            chkBackupEnabled.IsChecked == true,
            txtBackupFolder.Text,
            frequency,
            retention);
    }

    private void btnBrowseBackupFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select Google Drive backup folder",
            InitialDirectory = System.IO.Directory.Exists(txtBackupFolder.Text)
                ? txtBackupFolder.Text
                : BackupService.GetDefaultBackupFolder()
        };

        if (dialog.ShowDialog(this) == true)
        {
            txtBackupFolder.Text = dialog.FolderName;
        }
    }

    private async void btnBackupNow_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Stores the backup fields before the backup runs. The button is disabled so a second
            // click cannot start another backup while this one is awaited, and the finally block
            // re-enables it on every path.
            SaveBackupSettings();
            btnBackupNow.IsEnabled = false;
            txtBackupStatus.Text = "Creating backup...";

            var result = await BackupService.CreateBackupAsync("Manual");
            // A backup that was not created shows the service's message instead of a path, still
            // with the information icon.
            txtBackupStatus.Text = result.Created
                ? "Backup created: " + result.BackupPath
                : result.Message;
            MessageBox.Show(txtBackupStatus.Text, "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            txtBackupStatus.Text = "Backup failed.";
            MessageBox.Show("Backup could not be created.\n\n" + ex.Message, "Backup Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btnBackupNow.IsEnabled = true;
        }
    }
}
