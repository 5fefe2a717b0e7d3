/*
 * Tests of the students and attendance services: the Excel import behind StudentImportWindow, the
 * duplicate finder and deletes behind DuplicateStudentsWindow, the clear of StudentListWindow and
 * the absentee list of AbsenteesWindow. Students are written with unique names, and each test
 * reads back only its own rows, since the database is shared.
 */
using ClosedXML.Excel;
using GaldeRio.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GaldeRio.Tests;

public class StudentTests
{
    /// <summary>
    /// Appends the first 8 of the 32 hex digits of a fresh GUID ("N" format has no hyphens), so
    /// repeated runs and different tests rarely produce the same name.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>AttendanceWindow.btnSaveAttendance_Click's INSERT for one row.</summary>
    private static void SaveAttendance(int studentId, string date, string status, AcademicCycle cycle)
    {
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        // The conflict target makes a second save for the same student, date, term and year
        // overwrite the status instead of adding a row. The same date in another term is a
        // separate row, which the absentee test relies on.
        command.CommandText = """
            INSERT INTO Attendance (StudentId, Date, Status, Term, AcademicYear)
            VALUES (@studentId, @date, @status, @term, @year)
            ON CONFLICT(StudentId, Date, Term, AcademicYear)
            DO UPDATE SET Status = excluded.Status
            """;
        command.Parameters.AddWithValue("@studentId", studentId);
        command.Parameters.AddWithValue("@date", date);
        command.Parameters.AddWithValue("@status", status);
        command.Parameters.AddWithValue("@term", cycle.Term);
        command.Parameters.AddWithValue("@year", cycle.Year);
        command.ExecuteNonQuery();
    }

    private static long Count(string sql, int id = 0)
    {
        using var connection = DatabaseService.OpenConnection();
        using var command = new SqliteCommand(sql, connection);
        command.Parameters.AddWithValue("@id", id);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    [Fact]
    public void Import_StoresGoodRows_SkipsStoredStudent_ReportsBadRow()
    {
        string first = Unique("Kwame"), second = Unique("Efua");
        string path = Path.Combine(Path.GetTempPath(), Unique("students") + ".xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Students");
            string[] header = ["FirstName", "MiddleName", "LastName", "DOB", "Gender", "StudentGroup", "ClassLevel", "Address", "FatherName", "FatherPhone", "MotherName", "MotherPhone", "SpecialConditions"];
            // Each row covers one case. Row 2 is a good new student with a real date, lower-case
            // gender, a spelled-out class and a local phone with spaces. Row 3 mixes None with
            // another condition and must be rejected. Row 4 is a good existing student with a
            // foreign phone. Row 5 repeats row 2's first name and DOB with the last name
            // upper-cased and is expected to be skipped as already stored.
            object[][] rows =
            [
                [first, "", "Mensah", new DateTime(2016, 5, 6), "male", "New", "basic one", "Accra", "Kofi", "024 123 4567", "Ama", "0201234567", "None"],
                [Unique("Yaw"), "", "Boateng", "2015-01-01", "Male", "New", "BASIC 9", "Accra", "Kofi", "0241234567", "Ama", "0201234567", "Food allergies, None"],
                [second, "Akua", "Owusu", "2014-02-03", "Female", "Existing", "BASIC 7", "Tema", "Kojo", "+228 90 12 34 56", "Abena", "0501234567", "Food allergies, Skin allergies"],
                [first, "", "MENSAH", new DateTime(2016, 5, 6), "Male", "Existing", "BASIC TWO", "Kumasi", "Kofi", "0241234567", "Esi", "0271234567", "None"],
            ];
            for (int column = 0; column < header.Length; column++)
                sheet.Cell(1, column + 1).Value = header[column];
            // Data starts on sheet row 2 under the header, so rows[1] lands on row 3, the number
            // the expected error names. FromObject keeps DateTime values as dates and strings as
            // text, so both DOB forms reach the importer.
            for (int row = 0; row < rows.Length; row++)
                for (int column = 0; column < header.Length; column++)
                    sheet.Cell(row + 2, column + 1).Value = XLCellValue.FromObject(rows[row][column]);
            workbook.SaveAs(path);
        }

        var result = ExcelStudentImporter.Import(path);

        // Two stored, one skipped (row 5) and one error (row 3) account for all four data rows.
        Assert.Equal(2, result.ImportedCount);
        Assert.Equal(1, result.SkippedCount);
        Assert.Equal(["Row 3: The 'None' option cannot be combined with other medical/special conditions."], result.Errors);

        var cycle = DatabaseService.GetAcademicCycle();
        using var connection = DatabaseService.OpenConnection();
        using var command = new SqliteCommand("""
            SELECT FirstName, DOB, Gender, Department, ClassLevel, FatherPhone, MotherPhone, EntryGroup, EnrollmentAcademicYear, EnrollmentTerm, Age
            FROM Students WHERE FirstName IN (@first, @second) ORDER BY Id
            """, connection);
        command.Parameters.AddWithValue("@first", first);
        command.Parameters.AddWithValue("@second", second);
        using var reader = command.ExecuteReader();
        var stored = new List<string>();
        while (reader.Read())
            stored.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i).ToString())));

        // Age is computed through StudentRegistrationRules rather than written as a literal, so
        // the expected value follows whatever today's date is.
        int age = StudentRegistrationRules.CalculateAge(new DateTime(2016, 5, 6));
        // Expected normalisation: "male" becomes Male and "basic one" becomes BASIC ONE. The
        // department follows the class, Lower Primary for BASIC ONE and J.H.S for BASIC 7. DOB is
        // stored as yyyy-MM-dd. A local number gains +233 and loses its leading 0, so "024 123
        // 4567" becomes +233241234567. The +228 number keeps its code with the spaces removed.
        Assert.Equal(
            [
                $"{first}|2016-05-06|Male|Lower Primary|BASIC ONE|+233241234567|+233201234567|New|{cycle.Year}|{cycle.Term}|{age}",
                $"{second}|2014-02-03|Female|J.H.S|BASIC 7|+22890123456|+233501234567|Existing|{cycle.Year}|{cycle.Term}|{StudentRegistrationRules.CalculateAge(new DateTime(2014, 2, 3))}",
            ],
            stored);
    }

    [Fact]
    public void Import_OfAFileThatIsNoWorkbook_Throws()
    {
        string path = Path.Combine(Path.GetTempPath(), Unique("broken") + ".xlsx");
        File.WriteAllText(path, "not a workbook");

        // Any exception type passes; the test only requires that a file which is not a workbook
        // fails loudly instead of importing nothing.
        Assert.ThrowsAny<Exception>(() => ExcelStudentImporter.Import(path));
    }

    [Fact]
    public void FindDuplicateStudents_ListsOnlyGroupsMatchingEverySelectedField()
    {
        string first = Unique("Ato");
        // b differs from a only by a leading space, an upper-cased first name, a lower-cased last
        // name and its father phone. other matches a in everything except DOB.
        int a = WindowRows.SaveStudent(first, "Quaye", dob: "2015-03-03", fatherPhone: "+233241111111");
        int b = WindowRows.SaveStudent(" " + first.ToUpper(), "quaye", dob: "2015-03-03", fatherPhone: "+233242222222");
        int other = WindowRows.SaveStudent(first, "Quaye", dob: "2015-04-04", fatherPhone: "+233241111111");

        // With father and mother matching off, a and b are expected to group despite the space and
        // case differences, and other stays out on DOB. With the default criteria, the differing
        // father phones keep a and b apart.
        var byNameAndDob = StudentMaintenanceService.FindDuplicateStudents(
            new DuplicateMatchCriteria { Father = false, Mother = false });
        var byEveryField = StudentMaintenanceService.FindDuplicateStudents(new DuplicateMatchCriteria());

        // Filtering to the three ids ignores duplicate groups other tests left in the shared
        // database; Order makes the check independent of list order.
        Assert.Equal([a, b], byNameAndDob.Where(item => item.Id == a || item.Id == b || item.Id == other).Select(item => item.Id).Order());
        Assert.DoesNotContain(byEveryField, item => item.Id == a || item.Id == b || item.Id == other);
    }

    [Fact]
    public void DeleteDuplicateCopies_KeepsTheLowestIdWithItsAttendance()
    {
        string first = Unique("Esi");
        int[] ids = [WindowRows.SaveStudent(first, "Addo", dob: "2015-06-06", fatherPhone: "+233243333333"), WindowRows.SaveStudent(first, "Addo", dob: "2015-06-06", fatherPhone: "+233243333333"), WindowRows.SaveStudent(first, "Addo", dob: "2015-06-06", fatherPhone: "+233243333333")];
        var cycle = new AcademicCycle("2026-2027", "First-Term");
        // Only ids[0] and ids[2] get attendance, so the asserts show that the kept lowest Id keeps
        // its record and a deleted copy's record goes with it.
        SaveAttendance(ids[0], "2031-01-06", "Present", cycle);
        SaveAttendance(ids[2], "2031-01-06", "Absent", cycle);

        int deleted = StudentMaintenanceService.DeleteDuplicateCopies(new DuplicateMatchCriteria());

        // At least two rather than exactly two, because the delete runs over the whole database
        // and can also remove copies other tests left behind.
        Assert.True(deleted >= 2);
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Students WHERE Id = @id", ids[0]));
        Assert.Equal(0, Count("SELECT COUNT(*) FROM Students WHERE Id = @id", ids[1]) + Count("SELECT COUNT(*) FROM Students WHERE Id = @id", ids[2]));
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Attendance WHERE StudentId = @id", ids[0]));
        Assert.Equal(0, Count("SELECT COUNT(*) FROM Attendance WHERE StudentId = @id", ids[2]));
    }

    [Fact]
    public void DeleteStudents_RemovesTheStudentsAndTheirAttendance()
    {
        // Separate Unique calls give different first names, so these two rows are not duplicates
        // and are removed only because their ids are passed.
        int a = WindowRows.SaveStudent(Unique("Kofi"), "Asante", dob: "2015-07-07", fatherPhone: "+233244444444");
        int b = WindowRows.SaveStudent(Unique("Kofi"), "Asante", dob: "2015-07-07", fatherPhone: "+233244444444");
        SaveAttendance(a, "2031-01-07", "Absent", new AcademicCycle("2026-2027", "First-Term"));

        // The returned count covers student rows only; a's attendance row is removed too but is
        // not included in the 2.
        Assert.Equal(2, StudentMaintenanceService.DeleteStudents([a, b]));
        Assert.Equal(0, Count("SELECT COUNT(*) FROM Students WHERE Id = @id", a) + Count("SELECT COUNT(*) FROM Students WHERE Id = @id", b));
        Assert.Equal(0, Count("SELECT COUNT(*) FROM Attendance WHERE StudentId = @id", a));
    }

    [Fact]
    public void ClearStudentDatabase_EmptiesStudentsAttendanceSbaAndComments_AndIdsRestartFromOne()
    {
        // One row goes into each of the four tables the clear must empty: students, attendance,
        // SBA scores and report comments.
        int id = WindowRows.SaveStudent(Unique("Yaa"), "Mensah", dob: "2015-08-08", fatherPhone: "+233245555555");
        SaveAttendance(id, "2031-01-08", "Late", new AcademicCycle("2026-2027", "First-Term"));
        WindowRows.SaveSba("BASIC ONE", "Science", (id, 70, 80));
        SbaReportService.SaveComment(new SbaReportService.TerminalReportComment { StudentId = id, Conduct = "Respectful" });

        StudentMaintenanceService.ClearStudentDatabase();

        Assert.Equal(0, Count("SELECT COUNT(*) FROM Students"));
        Assert.Equal(0, Count("SELECT COUNT(*) FROM Attendance"));
        Assert.Equal(0, Count("SELECT COUNT(*) FROM SbaScores"));
        Assert.Equal(0, Count("SELECT COUNT(*) FROM TerminalReportComments"));
        // A fresh save returning Id 1 shows that ids restart after the clear instead of continuing
        // from the deleted rows.
        Assert.Equal(1, WindowRows.SaveStudent(Unique("Yaa"), "Mensah", dob: "2015-08-08", fatherPhone: "+233245555555"));
    }

    [Fact]
    public void GetAbsentees_ListsOnlyAbsentRowsOfThatDateAndCycle()
    {
        // A unique year gives a cycle no other test writes to, so only this test's attendance can
        // match it.
        var cycle = new AcademicCycle(Unique("Y"), "Second-Term");
        string first = Unique("Ada");
        int absent = WindowRows.SaveStudent(first, "Obi", classLevel: "BASIC TWO", dob: "2015-09-09", fatherPhone: "+233246666666");
        int present = WindowRows.SaveStudent(Unique("Ben"), "Obi", dob: "2015-09-09", fatherPhone: "+233246666666");
        // Four rows probe each filter: the wanted absence, a Present on the same date, an absence
        // on the next date, and an absence on the same date in another term of the same year. Only
        // the first should be listed.
        SaveAttendance(absent, "2031-02-03", "Absent", cycle);
        SaveAttendance(present, "2031-02-03", "Present", cycle);
        SaveAttendance(present, "2031-02-04", "Absent", cycle);
        SaveAttendance(present, "2031-02-03", "Absent", new AcademicCycle(cycle.Year, "Third-Term"));

        var absentees = AttendanceService.GetAbsentees(new DateTime(2031, 2, 3), cycle);

        var item = Assert.Single(absentees);
        // The name is expected as first and last joined by one space when the middle name is
        // empty. Kofi is the father name WindowRows.SaveStudent writes for every student.
        Assert.Equal((absent, first + " Obi", "BASIC TWO", "2031-02-03", "Kofi", "+233246666666"),
            (item.StudentId, item.StudentName, item.ClassLevel, item.Date, item.FatherName, item.FatherPhone));
    }
}
