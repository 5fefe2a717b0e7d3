/*
 * This window lists active user accounts and edits them through a form beside the grid. The
 * constructor loads the staff list for the link dropdown and the users for the grid, then puts the
 * form in Add mode. Edit copies a cached row into the form and sets editingUserId, which Save
 * passes to AuthService.SaveUser. Save, Reset Password and Delete each call AuthService and then
 * reload the grid from the database, so the grid always shows stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GaldeRio.Services;

namespace GaldeRio;

public partial class UserManagementWindow : Window
{
    /// <summary>
    /// Backs the grid and is searched by Id when Edit or Reset Password is clicked; LoadUsers
    /// clears and refills it.
    /// </summary>
    private readonly List<UserRow> users = new();
    /// <summary>
    /// Zero while the form is in Add mode (set by ClearForm); Edit sets it to the chosen row's Id,
    /// and Save passes it as SaveUser's first argument.
    /// </summary>
    private int editingUserId;

    public UserManagementWindow()
    {
        // The controls must exist before the loaders fill them, and ClearForm runs last so the
        // window opens in Add mode.
        InitializeComponent();
        LoadStaffOptions();
        LoadUsers();
        ClearForm();
    }

    private void LoadStaffOptions()
    {
        // The staff combo uses DisplayMemberPath DisplayName and SelectedValuePath Id, so its
        // SelectedValue is a staff Id.
        var staff = new List<StaffOption>();
        using var con = DatabaseService.OpenConnection();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT Id, FirstName, LastName FROM Staff ORDER BY LastName, FirstName";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            staff.Add(new StaffOption
            {
                Id = Convert.ToInt32(reader["Id"]),
                DisplayName = $"{reader["FirstName"]} {reader["LastName"]}"
            });
        }

        cmbStaff.ItemsSource = staff;
    }

    private void LoadUsers()
    {
        users.Clear();
        using var con = DatabaseService.OpenConnection();
        using var cmd = con.CreateCommand();
        // Only active users are shown; the LEFT JOIN keeps users with no linked staff row, and
        // COALESCE turns a missing flag into 0 (shown as "Private") and missing classes into an
        // empty string.
        cmd.CommandText = @"
                    SELECT u.Id, u.FullName, u.Username, u.Role, u.StaffId,
                           COALESCE(u.MustChangePassword, 0) AS MustChangePassword,
                           COALESCE(s.AssignedClasses, '') AS AssignedClasses
                    FROM Users u
                    LEFT JOIN Staff s ON s.Id = u.StaffId
                    WHERE u.IsActive = 1
                    ORDER BY u.Role, u.FullName";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            users.Add(new UserRow
            {
                Id = Convert.ToInt32(reader["Id"]),
                FullName = reader["FullName"].ToString() ?? "",
                Username = reader["Username"].ToString() ?? "",
                PasswordStatus = Convert.ToInt32(reader["MustChangePassword"]) == 1 ? "Reset Required" : "Private",
                Role = reader["Role"].ToString() ?? "",
                StaffId = reader["StaffId"] == DBNull.Value ? null : Convert.ToInt32(reader["StaffId"]),
                AssignedClasses = reader["AssignedClasses"].ToString() ?? ""
            });
        }

        // The same List instance is assigned again and raises no change notifications, so setting
        // null first makes the grid rebind to the refilled rows.
        dgUsers.ItemsSource = null;
        dgUsers.ItemsSource = users;
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtFullName.Text) ||
            string.IsNullOrWhiteSpace(txtUsername.Text) ||
            cmbRole.SelectedItem is null)
        {
            MessageBox.Show("Please fill full name, username, and role.", "Validation Error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The role is the selected ComboBoxItem's Content text, for example "Teacher".
        var role = ((ContentControl)cmbRole.SelectedItem).Content.ToString() ?? "";
        // With no staff selected the link is null.
        int? staffId = cmbStaff.SelectedValue is null ? null : Convert.ToInt32(cmbStaff.SelectedValue);

        var temporaryPassword = AuthService.SaveUser(editingUserId, txtUsername.Text, txtFullName.Text, "", role, staffId);
        // The form is cleared before the reload, so the next Save starts again in Add mode.
        ClearForm();
        LoadUsers();
        // A new account's temporary password is shown only here, once.
        MessageBox.Show(temporaryPassword == "" ? "User saved." : $"User saved. Give the user this temporary password: {temporaryPassword}\nThe user must change it on first login.",
            "Users", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void btnEdit_Click(object sender, RoutedEventArgs e)
    {
        int id = GetId(sender);
        // Finds the clicked row in the cached list; if it is not found, nothing changes.
        var user = users.FirstOrDefault(item => item.Id == id);
        if (user == null) return;

        editingUserId = user.Id;
        txtFormTitle.Text = "Edit User";
        btnSave.Content = "UPDATE USER";
        txtFullName.Text = user.FullName;
        txtUsername.Text = user.Username;
        // SelectRole matches the stored role text against the combo items.
        SelectRole(user.Role);
        // A null StaffId clears the staff selection.
        cmbStaff.SelectedValue = user.StaffId;
    }

    private void btnResetPassword_Click(object sender, RoutedEventArgs e)
    {
        int id = GetId(sender);
        var user = users.FirstOrDefault(item => item.Id == id);
        if (user == null) return;

        var result = MessageBox.Show(
            $"Reset password for {user.FullName}?\n\nA new temporary password will be shown once.\nThe user must change it on next login.",
            "Reset Password", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        var temporaryPassword = AuthService.ResetPassword(id);
        // Reloading refreshes the Password column for the reset user.
        LoadUsers();
        MessageBox.Show($"Password reset. Give the user this temporary password: {temporaryPassword}",
            "Password Reset", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void btnDelete_Click(object sender, RoutedEventArgs e)
    {
        int id = GetId(sender);

        // When no user is logged in, CurrentUser?.Id is null, the comparison is false, and the
        // confirmation prompt follows.
        if (id == AuthService.CurrentUser?.Id)
        {
            MessageBox.Show("You cannot delete the account you are currently using.",
                "Delete Blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show("Delete this user?", "Confirm Delete",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
            AuthService.DeleteUser(id);
            LoadUsers();
        }
    }

    private void btnClear_Click(object sender, RoutedEventArgs e) => ClearForm();

    /// <summary>
    /// Returns the form to Add mode: editingUserId 0, default title and button text, and empty
    /// fields and selections.
    /// </summary>
    private void ClearForm()
    {
        editingUserId = 0;
        txtFormTitle.Text = "Add User";
        btnSave.Content = "SAVE USER";
        txtFullName.Clear();
        txtUsername.Clear();
        cmbRole.SelectedIndex = -1;
        cmbStaff.SelectedIndex = -1;
    }

    /// <summary>
    /// Compares each item's Content with the role text case-sensitively and stops at the first
    /// match; with no match, cmbRole keeps its current selection.
    /// </summary>
    private void SelectRole(string role)
    {
        foreach (var item in cmbRole.Items)
        {
            if (item is ComboBoxItem comboItem &&
                comboItem.Content.ToString() == role)
            {
                comboItem.IsSelected = true;
                return;
            }
        }
    }

    /// <summary>
    /// The Edit, Reset and Delete buttons carry the row Id in Tag; a sender that is not a
    /// FrameworkElement, or a Tag that is not an integer, yields 0.
    /// </summary>
    private static int GetId(object sender) 
    {
        if (sender is not FrameworkElement button || 
            !int.TryParse(button.Tag?.ToString(), out int id))
        {
            return 0;
        }
        return id;
    }

    /// <summary>
    /// Item type for the staff combo, shown as "FirstName LastName".
    /// </summary>
    public sealed class StaffOption
    {
        public int Id { get; set; }
        public string DisplayName { get; set; } = "";
    }

    /// <summary>
    /// One grid row; PasswordStatus is "Reset Required" when MustChangePassword is 1 and "Private"
    /// otherwise.
    /// </summary>
    public sealed class UserRow
    {
        public int Id { get; set; }
        public string FullName { get; set; } = "";
        public string Username { get; set; } = "";
        public string PasswordStatus { get; set; } = "";
        public string Role { get; set; } = "";
        public int? StaffId { get; set; }
        public string AssignedClasses { get; set; } = "";
    }
}
