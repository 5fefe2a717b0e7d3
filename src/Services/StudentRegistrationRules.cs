/*
 * The student rules shared by the registration form and the Excel import: age from a date of
 * birth, parent phones as a plus sign, country code and digits, the fifteen Students parameters
 * both write, the insert of a new student, and the duplicate test run before a student is saved.
 */
using Microsoft.Data.Sqlite;

namespace GaldeRio.Services;

public static class StudentRegistrationRules
{
    /// <summary>
    /// Calculates age from date of birth.
    /// </summary>
    public static int CalculateAge(DateTime birthDate)
    {
        // Example: for a pupil born in June and checked in March fifteen years later, the year
        // difference is 15, but today.AddYears(-15) falls in March of the birth year, before the
        // birthday, so 14 is returned. On or after the birthday the 15 stands.
        DateTime today = DateTime.Today;
        int age = today.Year - birthDate.Year;

        if (birthDate.Date > today.AddYears(-age))
            age--;

        return age;
    }

    /// <summary>
    /// Builds a plus sign, the code and the digits from the selected country and the typed number,
    /// returning false for no country, a blank box, or fewer than seven digits after cleaning. Only
    /// Ghana drops a leading zero: for +44 (UK), the input 020 1234 keeps its zero and gives
    /// +440201234.
    /// </summary>
    public static bool TryFormatInternationalPhone(string? selectedCountry, string phoneText, out string formattedPhone)
    {
        formattedPhone = "";

        if (selectedCountry == null || string.IsNullOrWhiteSpace(phoneText))
        {
            return false;
        }

        string countryCode = selectedCountry.Split(' ')[0].TrimStart('+');

        // Remove spaces, dashes, brackets (keep digits only)
        string localNumber = new string(phoneText.Where(char.IsDigit).ToArray());

        // Remove leading zero for Ghana
        // Example: 0241234567 -> 241234567
        if (selectedCountry.Contains("Ghana", StringComparison.OrdinalIgnoreCase) &&
            localNumber.StartsWith("0", StringComparison.Ordinal))
        {
            localNumber = localNumber.Substring(1);
        }

        // The length check runs after the Ghana zero is removed, so 0123456 (seven digits) becomes
        // six and is rejected.
        if (localNumber.Length < 7)
        {
            return false;
        }

        formattedPhone = "+" + countryCode + localNumber;

        return true;
    }

    /// <summary>
    /// Binds the fifteen parameters shared by INSERT and UPDATE, so both statements use identical
    /// names; each caller adds its own extra parameters after this.
    /// </summary>
    public static void AddStudentParameters(
        SqliteCommand command,
        string firstName,
        string middleName,
        string lastName,
        string dob,
        string gender,
        string group,
        int age,
        string department,
        string classLevel,
        string address,
        string fatherName,
        string fatherPhone,
        string motherName,
        string motherPhone,
        string specialConditions)
    {
        command.Parameters.AddWithValue("@first", firstName);
        command.Parameters.AddWithValue("@middle", string.IsNullOrWhiteSpace(middleName) ? DBNull.Value : middleName);
        command.Parameters.AddWithValue("@last", lastName);
        command.Parameters.AddWithValue("@dob", dob);
        command.Parameters.AddWithValue("@gender", gender);
        command.Parameters.AddWithValue("@group", group);
        command.Parameters.AddWithValue("@age", age);
        command.Parameters.AddWithValue("@dept", department);
        command.Parameters.AddWithValue("@class", classLevel);
        command.Parameters.AddWithValue("@address", address);
        command.Parameters.AddWithValue("@fatherName", fatherName);
        command.Parameters.AddWithValue("@fatherPhone", fatherPhone);
        command.Parameters.AddWithValue("@motherName", motherName);
        command.Parameters.AddWithValue("@motherPhone", motherPhone);
        command.Parameters.AddWithValue("@conditions", specialConditions);
    }

    /// <summary>
    /// Inserts a new student with the fifteen shared values. EntryGroup starts equal to
    /// StudentGroup, and the enrollment columns record the academic cycle active when the pupil is
    /// first saved.
    /// </summary>
    public static void InsertStudent(
        SqliteConnection connection,
        string firstName,
        string middleName,
        string lastName,
        string dob,
        string gender,
        string group,
        int age,
        string department,
        string classLevel,
        string address,
        string fatherName,
        string fatherPhone,
        string motherName,
        string motherPhone,
        string specialConditions,
        AcademicCycle enrollmentCycle)
    {
        using SqliteCommand command = new(@"
                    INSERT INTO Students
                        (FirstName, MiddleName, LastName, DOB, Gender, StudentGroup, EntryGroup, EnrollmentAcademicYear, EnrollmentTerm, Age, Department, ClassLevel, Address, FatherName, FatherPhone, MotherName, MotherPhone, SpecialConditions)
                    VALUES
                        (@first, @middle, @last, @dob, @gender, @group, @entryGroup, @enrollmentYear, @enrollmentTerm, @age, @dept, @class, @address, @fatherName, @fatherPhone, @motherName, @motherPhone, @conditions)", connection);

        AddStudentParameters(command, firstName, middleName, lastName, dob, gender, group, age,
            department, classLevel, address, fatherName, fatherPhone, motherName, motherPhone, specialConditions);
        command.Parameters.AddWithValue("@entryGroup", group);
        command.Parameters.AddWithValue("@enrollmentYear", enrollmentCycle.Year);
        command.Parameters.AddWithValue("@enrollmentTerm", enrollmentCycle.Term);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts other rows with the same first and last name (folded by SQLite's lower(), which folds
    /// only ASCII letters), the same DOB text and the same formatted father's phone. All four must
    /// match; mother's phone, class and the rest play no part.
    /// </summary>
    public static bool StudentAlreadyExists(
        SqliteConnection connection,
        string firstName,
        string lastName,
        string dob,
        string fatherPhone,
        int excludedStudentId)
    {
        using SqliteCommand command = connection.CreateCommand();

        command.CommandText = @"
                    SELECT COUNT(*)
                    FROM Students
                    WHERE lower(FirstName) = lower(@first)
                      AND lower(LastName) = lower(@last)
                      AND DOB = @dob
                      AND FatherPhone = @fatherPhone
                      AND Id <> @excludedId";

        command.Parameters.AddWithValue("@first", firstName);
        command.Parameters.AddWithValue("@last", lastName);
        command.Parameters.AddWithValue("@dob", dob);
        command.Parameters.AddWithValue("@fatherPhone", fatherPhone);
        command.Parameters.AddWithValue("@excludedId", excludedStudentId);

        // SQLite returns COUNT(*) as a 64-bit integer, hence Convert.ToInt64.
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }
}
