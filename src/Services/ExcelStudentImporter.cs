/*
 * Imports students from the first worksheet of an .xlsx workbook through ClosedXML. The first
 * used row names the Students columns and every later row is one student, checked with the
 * registration form's rules and inserted as the form inserts a new student. A row that matches a
 * stored student is skipped, a row that breaks a rule is reported as "Row N: reason" and the
 * import goes on; a file that cannot be opened, or whose header lacks a column, throws.
 */
using ClosedXML.Excel;
using System.IO;
using Microsoft.Data.Sqlite;
using static GaldeRio.Services.StudentRegistrationRules;

namespace GaldeRio.Services;

public static class ExcelStudentImporter
{
    private static readonly string[] ColumnNames =
    [
        "FirstName", "MiddleName", "LastName", "DOB", "Gender", "StudentGroup", "ClassLevel", "Address",
        "FatherName", "FatherPhone", "MotherName", "MotherPhone", "SpecialConditions"
    ];

    /// <summary>
    /// Reads every student row of the workbook and stores the valid ones not already stored.
    /// </summary>
    public static StudentImportResult Import(string filePath)
    {
        var result = new StudentImportResult();
        using var workbook = new XLWorkbook(filePath);
        IXLWorksheet sheet = workbook.Worksheet(1);
        IXLRow header = sheet.FirstRowUsed() ?? throw new InvalidDataException("The first worksheet is empty.");

        // Header names are matched ignoring case and surrounding spaces, in any column order.
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (IXLCell cell in header.CellsUsed())
            columns[cell.GetString().Trim()] = cell.Address.ColumnNumber;

        foreach (string name in ColumnNames)
        {
            if (!columns.ContainsKey(name))
                throw new InvalidDataException($"The first row of the first worksheet has no {name} column.");
        }

        // Read once, so every imported row is enrolled in the same cycle.
        AcademicCycle activeCycle = DatabaseService.GetAcademicCycle();
        using SqliteConnection connection = DatabaseService.OpenConnection();

        // RowsUsed starts with the header row and leaves out empty rows.
        foreach (IXLRow row in sheet.RowsUsed().Skip(1))
        {
            string? reason = ImportRow(connection, row, columns, activeCycle, out bool alreadyStored);

            if (reason != null)
                result.Errors.Add($"Row {row.RowNumber()}: {reason}");
            else if (alreadyStored)
                result.SkippedCount++;
            else
                result.ImportedCount++;
        }

        return result;
    }

    /// <summary>
    /// Checks one row in the order btnRegister_Click checks the form (date, future date, required
    /// fields, phones, conditions) and inserts it unless StudentAlreadyExists finds it. Returns the
    /// first broken rule, or null when the row was stored or was already there.
    /// </summary>
    private static string? ImportRow(SqliteConnection connection, IXLRow row, Dictionary<string, int> columns, AcademicCycle activeCycle, out bool alreadyStored)
    {
        alreadyStored = false;
        string Read(string name) => row.Cell(columns[name]).GetString().Trim();

        // A date cell is read as a date; text such as 2015-03-04 is parsed.
        IXLCell dobCell = row.Cell(columns["DOB"]);
        if (!dobCell.TryGetValue(out DateTime birthDate) && !DateTime.TryParse(dobCell.GetString().Trim(), out birthDate))
            return "DOB is not a valid date.";

        birthDate = birthDate.Date;
        if (birthDate > DateTime.Today)
            return "Date of birth cannot be in the future.";

        // Middle name and the phones are not in this list: the middle name is optional and the
        // phones are checked below.
        string? missing = new[] { "FirstName", "LastName", "Gender", "StudentGroup", "ClassLevel", "Address", "FatherName", "MotherName" }
            .FirstOrDefault(name => Read(name).Length == 0);
        if (missing != null)
            return $"{missing} is required.";

        // Gender, group and class are matched ignoring case and stored as the form lists them.
        string? gender = new[] { "Male", "Female" }.FirstOrDefault(value => value.Equals(Read("Gender"), StringComparison.OrdinalIgnoreCase));
        if (gender == null)
            return "Gender must be Male or Female.";

        string? group = new[] { "New", "Existing" }.FirstOrDefault(value => value.Equals(Read("StudentGroup"), StringComparison.OrdinalIgnoreCase));
        if (group == null)
            return "StudentGroup must be New or Existing.";

        if (!SchoolCatalog.TryGetDepartmentForClass(Read("ClassLevel"), out string department))
            return $"ClassLevel {Read("ClassLevel")} is not a class of the school.";

        string classLevel = SchoolCatalog.Departments[department].First(value => value.Equals(Read("ClassLevel"), StringComparison.OrdinalIgnoreCase));

        if (!TryFormatImportedPhone(Read("FatherPhone"), out string fatherPhone))
            return "FatherPhone is not a valid phone number.";

        if (!TryFormatImportedPhone(Read("MotherPhone"), out string motherPhone))
            return "MotherPhone is not a valid phone number.";

        // Conditions are comma-separated, as the form stores them: at least one, and None alone.
        List<string> conditions = [.. Read("SpecialConditions").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)];
        if (conditions.Count == 0)
            return "SpecialConditions needs at least one condition, or None.";

        if (conditions.Contains("None", StringComparer.OrdinalIgnoreCase) && conditions.Count > 1)
            return "The 'None' option cannot be combined with other medical/special conditions.";

        string firstName = Read("FirstName");
        string lastName = Read("LastName");
        string dob = birthDate.ToString("yyyy-MM-dd");

        if (StudentAlreadyExists(connection, firstName, lastName, dob, fatherPhone, 0))
        {
            alreadyStored = true;
            return null;
        }

        InsertStudent(connection, firstName, Read("MiddleName"), lastName, dob, gender, group, CalculateAge(birthDate),
            department, classLevel, Read("Address"), Read("FatherName"), fatherPhone, Read("MotherName"), motherPhone, string.Join(", ", conditions), activeCycle);
        return null;
    }

    /// <summary>
    /// A number written with a leading + carries its own country code and keeps all its digits;
    /// any other number is a local Ghana number, so 0241234567 becomes +233241234567.
    /// </summary>
    private static bool TryFormatImportedPhone(string phone, out string formattedPhone)
    {
        return TryFormatInternationalPhone(phone.StartsWith('+') ? "+" : "+233 (Ghana)", phone, out formattedPhone);
    }
}
