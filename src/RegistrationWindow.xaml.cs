/*
 * Collects a pupil's details on a WPF form and saves them as one row of the Students table,
 * inserting a new row or updating the row whose Id was passed to the edit constructor.
 * Construction fills the fixed dropdowns and departments first; editing then reads the row and
 * pushes each column back into the controls, splitting each phone number into a country entry and
 * local digits. On save, btnRegister_Click validates in a fixed order, formats both phones as a
 * plus sign, country code and digits, checks for a duplicate on the same connection, and writes
 * through shared parameter binding. The editingStudentId field is the only state shared across
 * methods and decides insert versus update, the message shown and whether the form closes or
 * resets afterwards.
 */
using GaldeRio.Services;
using static GaldeRio.Services.StudentRegistrationRules;
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Controls;

namespace GaldeRio;

/// <summary>
/// Registration form for entering a new school student or editing an existing one.
/// </summary>
public partial class RegistrationWindow : Window
{
    /// <summary>
    /// Zero means a new registration; the edit constructor sets it to the student's Id. Every later
    /// branch tests it with &gt; 0, and it is also passed to the duplicate query to exclude the row
    /// being edited.
    /// </summary>
    private int editingStudentId;

    /// <summary>
    /// Opens the form with default values and school structure.
    /// </summary>
    public RegistrationWindow()
    {
        InitializeComponent();
        // Dropdown items must exist before any loading code selects them by text, which is why the
        // edit constructor chains to this one first.
        LoadFormDefaults();
        LoadSchoolStructure();
    }

    /// <summary>
    /// Chaining to this() fills every dropdown before LoadStudentForEdit runs, so SelectComboValue
    /// has items to match. The import button is hidden in edit mode whatever the user's role.
    /// </summary>
    public RegistrationWindow(int studentId) : this()
    {
        editingStudentId = studentId;
        btnImportStudents.Visibility = Visibility.Collapsed;
        LoadStudentForEdit(studentId);
    }

    /// <summary>
    /// Adds the fixed dropdown options to the registration form.
    /// </summary>
    private void LoadFormDefaults()
    {
        // A null CurrentUser makes the comparison false, so the import button stays visible unless
        // the signed-in user is flagged IsAdminAccountant.
        if (AuthService.CurrentUser?.IsAdminAccountant == true)
        {
            btnImportStudents.Visibility = Visibility.Collapsed;
        }

        cmbGender.Items.Add("Male");
        cmbGender.Items.Add("Female");

        cmbGroup.Items.Add("New");
        cmbGroup.Items.Add("Existing");

        // Each entry must begin with a plus sign, the code and a space, because
        // TryFormatInternationalPhone and SetPhoneFields both take the text before the first space
        // and drop the plus. Ghana must stay first, since SetPhoneFields treats index 0 as Ghana
        // and as its fallback.
        string[] countries =
        {
            "+233 (Ghana)",
            "+228 (Togo)",
            "+234 (Nigeria)",
            "+1 (USA/Canada)",
            "+44 (UK)",
            "+27 (South Africa)"
        };

        foreach (string country in countries)
        {
            cmbFatherCountry.Items.Add(country);
            cmbMotherCountry.Items.Add(country);
        }

        // Index 0 is Ghana, the default for both parents and the value ResetForm restores.
        cmbFatherCountry.SelectedIndex = 0;
        cmbMotherCountry.SelectedIndex = 0;
    }

    /// <summary>
    /// Adds departments from SchoolCatalog into the department dropdown.
    /// </summary>
    private void LoadSchoolStructure()
    {
        // Only the catalog's keys are listed here; the class levels under each key are added later
        // by cmbDepartment_SelectionChanged.
        foreach (string department in SchoolCatalog.Departments.Keys)
            cmbDepartment.Items.Add(department);
    }

    /// <summary>
    /// Calculates age whenever the selected date changes.
    /// </summary>
    private void dpDOB_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reset age each time date changes
        txtAge.Text = "";

        // Clearing the picker, or choosing a future date, leaves the age box empty rather than
        // showing a stale or negative value.
        if (dpDOB.SelectedDate == null)
            return;

        DateTime dob = dpDOB.SelectedDate.Value.Date;

        // DOB cannot be in the future
        if (dob > DateTime.Today)
            return;

        txtAge.Text = CalculateAge(dob).ToString();
    }

    /// <summary>
    /// Loads class levels when a department is selected.
    /// </summary>
    private void cmbDepartment_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Always clear class first
        cmbClass.Items.Clear();

        // Disable class by default until valid department is selected
        cmbClass.IsEnabled = false;

        // This handler also runs when ResetForm or SelectComboValue changes the selection; a
        // cleared selection (index -1) leaves the class box empty and disabled.
        if (cmbDepartment.SelectedItem == null)
            return;

        string selectedDepartment = cmbDepartment.SelectedItem.ToString()!;

        // Guards the dictionary lookup below against a missing key.
        if (!SchoolCatalog.Departments.ContainsKey(selectedDepartment))
            return;

        foreach (string classLevel in SchoolCatalog.Departments[selectedDepartment])
            cmbClass.Items.Add(classLevel);

        cmbClass.IsEnabled = true;
    }

    /// <summary>
    /// Validates the form and saves the student record to the Students table.
    /// </summary>
    private void btnRegister_Click(object sender, RoutedEventArgs e)
    {
        // Names, address and parent names are trimmed before checks, so input of only spaces
        // counts as empty; the phone boxes are read separately by TryFormatInternationalPhone.
        string firstName = txtFirstName.Text.Trim();
        string middleName = txtMiddleName.Text.Trim();
        string lastName = txtLastName.Text.Trim();

        string? gender = cmbGender.SelectedItem?.ToString();
        string? group = cmbGroup.SelectedItem?.ToString();
        string? department = cmbDepartment.SelectedItem?.ToString();
        string? classLevel = cmbClass.SelectedItem?.ToString();

        string address = txtAddress.Text.Trim();
        string fatherName = txtFatherName.Text.Trim();
        string motherName = txtMotherName.Text.Trim();

        // Validation stops at the first failure and shows one warning: date, future date, required
        // fields, phones, then conditions. Nothing touches the database until all of them pass.
        if (dpDOB.SelectedDate == null)
        {
            MessageBox.Show(
                "Please select a valid date of birth.",
                "Validation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        DateTime selectedDate = dpDOB.SelectedDate.Value.Date;

        // The date handler only blanks the age box for a future date; this check is what blocks
        // the save.
        if (selectedDate > DateTime.Today)
        {
            MessageBox.Show(
                "Date of birth cannot be in the future.",
                "Validation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Middle name is the only optional text field and is not checked.
        if (string.IsNullOrWhiteSpace(firstName) ||
            string.IsNullOrWhiteSpace(lastName) ||
            string.IsNullOrWhiteSpace(gender) ||
            string.IsNullOrWhiteSpace(group) ||
            string.IsNullOrWhiteSpace(department) ||
            string.IsNullOrWhiteSpace(classLevel) ||
            string.IsNullOrWhiteSpace(address) ||
            string.IsNullOrWhiteSpace(fatherName) ||
            string.IsNullOrWhiteSpace(motherName))
        {
            MessageBox.Show(
                "Please fill out all required fields marked with an asterisk (*).",
                "Validation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Short-circuiting means the mother's number is only formatted when the father's
        // succeeded; fatherPhone is later used by the duplicate check in its formatted form.
        if (!TryFormatInternationalPhone(cmbFatherCountry.SelectedItem?.ToString(), txtFatherPhone.Text, out string fatherPhone) ||
            !TryFormatInternationalPhone(cmbMotherCountry.SelectedItem?.ToString(), txtMotherPhone.Text, out string motherPhone))
        {
            MessageBox.Show(
                "Please enter valid parent phone numbers.",
                "Validation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Gather Selected Medical/Special Conditions
        List<string> selectedConditions = GetSelectedConditions();

        // At least one box must be ticked, with None counting as an answer.
        if (selectedConditions.Count == 0)
        {
            MessageBox.Show(
                "Please select at least one medical/special condition option.",
                "Validation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // If user selected "None" along with more conditions, show a warning
        if (selectedConditions.Contains("None") && selectedConditions.Count > 1)
        {
            MessageBox.Show(
                "The 'None' option cannot be combined with other medical/special conditions.",
                "Validation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Join all selected conditions with a comma for saving
        string specialConditions = string.Join(", ", selectedConditions);

        // This yyyy-MM-dd text is both what is stored and what the duplicate query compares, so
        // the same date always gives the same string. Age is recomputed here rather than read from
        // txtAge.
        string dob = selectedDate.ToString("yyyy-MM-dd");
        int age = CalculateAge(selectedDate);
        // Read on every save; only the insert branch uses its Year and Term.
        AcademicCycle activeCycle = DatabaseService.GetAcademicCycle();

        try
        {
            using SqliteConnection connection = DatabaseService.OpenConnection();

            // Runs on the same connection before either write. Example: editing Id 12 with name,
            // date of birth and father's phone unchanged still passes, because Id <> 12 excludes
            // that row itself.
            if (StudentAlreadyExists(connection, firstName, lastName, dob, fatherPhone, editingStudentId))
            {
                MessageBox.Show(
                    "A matching student record already exists.",
                    "Duplicate Student",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The UPDATE leaves EntryGroup and the enrollment year and term as written at insert
            // time; only StudentGroup follows the current Group choice.
            if (editingStudentId > 0)
            {
                using SqliteCommand command = new(@"
                    UPDATE Students
                    SET FirstName = @first,
                        MiddleName = @middle,
                        LastName = @last,
                        DOB = @dob,
                        Gender = @gender,
                        StudentGroup = @group,
                        Age = @age,
                        Department = @dept,
                        ClassLevel = @class,
                        Address = @address,
                        FatherName = @fatherName,
                        FatherPhone = @fatherPhone,
                        MotherName = @motherName,
                        MotherPhone = @motherPhone,
                        SpecialConditions = @conditions
                    WHERE Id = @id", connection);

                AddStudentParameters(command, firstName, middleName, lastName, dob, gender, group, age,
                    department, classLevel, address, fatherName, fatherPhone, motherName, motherPhone, specialConditions);
                // @id is added after the shared parameters because only the UPDATE uses it.
                command.Parameters.AddWithValue("@id", editingStudentId);
                command.ExecuteNonQuery();
            }
            else
            {
                InsertStudent(connection, firstName, middleName, lastName, dob, gender, group, age,
                    department, classLevel, address, fatherName, fatherPhone, motherName, motherPhone, specialConditions, activeCycle);
            }

            MessageBox.Show(
                editingStudentId > 0
                    ? "Student record updated."
                    : $"Record saved.\n\nName: {firstName} {lastName}\nFather's phone: {fatherPhone}",
                "Success",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // After an edit the window closes; after a new registration the form is cleared for
            // the next pupil while the window stays open.
            if (editingStudentId > 0)
                Close();
            else
                ResetForm();
        }
        catch (Exception ex)
        {
            // Any failure while opening the connection, checking duplicates or writing lands here;
            // the form keeps its input so the user can try again.
            MessageBox.Show(
                "Student record could not be saved.\n\n" + ex.Message,
                "Database Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// Opens the Excel (.xlsx) student import window.
    /// </summary>
    private void btnImportStudents_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks this form until the import window closes.
        StudentImportWindow importWindow = new()
        {
            Owner = this
        };

        importWindow.ShowDialog();
    }

    /// <summary>
    /// Fills the form from one Students row. Called only from the edit constructor once the
    /// dropdowns are loaded; a missing row or any error shows a message and closes the window.
    /// </summary>
    private void LoadStudentForEdit(int studentId)
    {
        try
        {
            using SqliteConnection connection = DatabaseService.OpenConnection();

            using SqliteCommand command = connection.CreateCommand();

            command.CommandText = @"
                        SELECT FirstName, MiddleName, LastName, DOB, Gender, StudentGroup, Department, ClassLevel, Address,
                               FatherName, FatherPhone, MotherName, MotherPhone, SpecialConditions
                        FROM Students
                        WHERE Id = @id";

            command.Parameters.AddWithValue("@id", studentId);

            using SqliteDataReader reader = command.ExecuteReader();

            if (!reader.Read())
            {
                MessageBox.Show(
                    "The selected student could not be found.",
                    "Student Not Found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Closed once the window runs: a window closed while still being built makes the
                // caller's Show or ShowDialog throw.
                Dispatcher.InvokeAsync(Close);
                return;
            }

            // Titles and button text change only after the row is found.
            txtPageTitle.Text = "Edit Student";
            txtPageSubtitle.Text = "Update this student's registration details.";
            btnRegister.Content = "SAVE CHANGES";

            txtFirstName.Text = reader["FirstName"].ToString();
            // MiddleName can be NULL because AddStudentParameters stores a blank middle name as
            // DBNull.
            txtMiddleName.Text = reader["MiddleName"] == DBNull.Value ? "" : reader["MiddleName"].ToString();
            txtLastName.Text = reader["LastName"].ToString();

            // A DOB that fails to parse leaves the picker empty, and saving will then demand a
            // date. Setting SelectedDate also fires dpDOB_SelectedDateChanged, which fills the age
            // box.
            dpDOB.SelectedDate = DateTime.TryParse(reader["DOB"].ToString(), out DateTime dob) ? dob : null;

            SelectComboValue(cmbGender, reader["Gender"].ToString());
            SelectComboValue(cmbGroup, reader["StudentGroup"].ToString());
            // Department must be selected before class: its SelectionChanged handler fills
            // cmbClass from the catalog, and only then can the stored class level be matched.
            SelectComboValue(cmbDepartment, reader["Department"].ToString());
            SelectComboValue(cmbClass, reader["ClassLevel"].ToString());

            txtAddress.Text = reader["Address"].ToString();
            txtFatherName.Text = reader["FatherName"].ToString();
            txtMotherName.Text = reader["MotherName"].ToString();

            SetPhoneFields(cmbFatherCountry, txtFatherPhone, reader["FatherPhone"].ToString());
            SetPhoneFields(cmbMotherCountry, txtMotherPhone, reader["MotherPhone"].ToString());

            SetConditions(reader["SpecialConditions"].ToString());
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Student details could not be loaded.\n\n" + ex.Message,
                "Database Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            Dispatcher.InvokeAsync(Close);
        }
    }

    /// <summary>
    /// Selects the first item whose text equals value ignoring case; if none matches, the current
    /// selection is left unchanged, so a blank or unknown stored value leaves the box as it was.
    /// </summary>
    private static void SelectComboValue(ComboBox comboBox, string value)
    {
        for (int index = 0; index < comboBox.Items.Count; index++)
        {
            if (string.Equals(comboBox.Items[index].ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedIndex = index;
                return;
            }
        }
    }

    /// <summary>
    /// Reverses TryFormatInternationalPhone for display. Example: +233241234567 becomes the digits
    /// 233241234567, matches the Ghana prefix, selects index 0 and shows 0241234567, restoring the
    /// leading zero that saving removed.
    /// </summary>
    private static void SetPhoneFields(
        ComboBox countryComboBox,
        TextBox phoneTextBox,
        string phone)
    {
        string digitsOnly = new((phone ?? "").Where(char.IsDigit).ToArray());

        if (digitsOnly.StartsWith("233", StringComparison.Ordinal))
        {
            countryComboBox.SelectedIndex = 0;
            phoneTextBox.Text = "0" + digitsOnly[3..];
            return;
        }

        // Index 0 is skipped because Ghana was handled above. Entries are tried in list order and
        // the first matching prefix wins; the digits 442012345678 match 44 at index 4, and the box
        // shows 2012345678.
        for (int index = 1; index < countryComboBox.Items.Count; index++)
        {
            string countryCode = (countryComboBox.Items[index]?.ToString() ?? "").Split(' ')[0].TrimStart('+');

            if (countryCode.Length > 0 && digitsOnly.StartsWith(countryCode, StringComparison.Ordinal))
            {
                countryComboBox.SelectedIndex = index;
                phoneTextBox.Text = digitsOnly[countryCode.Length..];
                return;
            }
        }

        // With no known prefix, Ghana is selected and all digits are shown, so saving again would
        // prefix them with 233.
        countryComboBox.SelectedIndex = 0;
        phoneTextBox.Text = digitsOnly;
    }

    /// <summary>
    /// A box is ticked when its label appears anywhere in the stored comma-joined text, ignoring
    /// case; the labels here must match those written by GetSelectedConditions.
    /// </summary>
    private void SetConditions(string conditions)
    {
        chkFood.IsChecked = conditions.Contains("Food allergies", StringComparison.OrdinalIgnoreCase);
        chkRespiratory.IsChecked = conditions.Contains("Respiratory allergies", StringComparison.OrdinalIgnoreCase);
        chkSkin.IsChecked = conditions.Contains("Skin allergies", StringComparison.OrdinalIgnoreCase);
        chkMedical.IsChecked = conditions.Contains("Medical condition", StringComparison.OrdinalIgnoreCase);
        chkPhysical.IsChecked = conditions.Contains("Physically challenged", StringComparison.OrdinalIgnoreCase);
        chkNone.IsChecked = conditions.Contains("None", StringComparison.OrdinalIgnoreCase);
        chkOther.IsChecked = conditions.Contains("Other", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The order of these checks fixes the order of the saved text; ticking Skin and Food saves
    /// "Food allergies, Skin allergies".
    /// </summary>
    private List<string> GetSelectedConditions()
    {
        List<string> selectedConditions = new();

        if (chkFood.IsChecked == true)
            selectedConditions.Add("Food allergies");

        if (chkRespiratory.IsChecked == true)
            selectedConditions.Add("Respiratory allergies");

        if (chkSkin.IsChecked == true)
            selectedConditions.Add("Skin allergies");

        if (chkMedical.IsChecked == true)
            selectedConditions.Add("Medical condition");

        if (chkPhysical.IsChecked == true)
            selectedConditions.Add("Physically challenged");

        if (chkNone.IsChecked == true)
            selectedConditions.Add("None");

        if (chkOther.IsChecked == true)
            selectedConditions.Add("Other");

        return selectedConditions;
    }

    /// <summary>
    /// Clears all registration fields after a successful save.
    /// </summary>
    private void ResetForm()
    {
        txtFirstName.Clear();
        txtMiddleName.Clear();
        txtLastName.Clear();
        txtAge.Clear();
        txtAddress.Clear();
        txtFatherName.Clear();
        txtFatherPhone.Clear();
        txtMotherName.Clear();
        txtMotherPhone.Clear();

        dpDOB.SelectedDate = null;
        cmbGender.SelectedIndex = -1;
        cmbGroup.SelectedIndex = -1;
        // Clearing a selected department fires its handler, which empties the class list; the
        // explicit clear below covers the case where no department was selected.
        cmbDepartment.SelectedIndex = -1;

        cmbClass.Items.Clear();
        cmbClass.IsEnabled = false;

        // The country boxes go back to Ghana rather than being emptied, so
        // TryFormatInternationalPhone always finds a selected country.
        cmbFatherCountry.SelectedIndex = 0;
        cmbMotherCountry.SelectedIndex = 0;

        chkFood.IsChecked = false;
        chkRespiratory.IsChecked = false;
        chkSkin.IsChecked = false;
        chkMedical.IsChecked = false;
        chkPhysical.IsChecked = false;
        chkNone.IsChecked = false;
        chkOther.IsChecked = false;
    }
}
