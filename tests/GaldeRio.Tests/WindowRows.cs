/*
 * The windows' own saves of a student, a term bill, a payment and SBA scores. A student goes through
 * StudentRegistrationRules.InsertStudent, as RegistrationWindow's does; the others are copied here
 * with their SQL unchanged because WPF windows cannot run in the tests. Year and term default to
 * the active cycle, as the windows take them; the other values the tests do not vary have fixed
 * defaults.
 */
using GaldeRio.Services;
using Microsoft.Data.Sqlite;

namespace GaldeRio.Tests;

/// <summary>
/// Writes students, bills, payments and SBA scores through the same inserts the windows run, each
/// method opening its own connection from DatabaseService and disposing it on return. SaveStudent
/// reads the new Id with last_insert_rowid on the connection that did the insert. SavePayment reads
/// it through a SELECT in the same command. Money is stored twice: as the decimal from
/// Money.ToDecimal in the Amount column and as integer pesewas. SaveSba computes every total before
/// any insert, because each student's subject position depends on all totals passed in the same
/// call.
/// </summary>
internal static class WindowRows
{
    /// <summary>RegistrationWindow's insert of a new registration; returns the new Id.</summary>
    internal static int SaveStudent(string first, string last, string department = "Lower Primary", string classLevel = "BASIC ONE",
        string group = "Existing", string? year = null, string? term = null, string middle = "", string dob = "2015-01-01", string fatherPhone = "+233200000001")
    {
        // Used only as the fallback for year and term; a value passed in takes precedence over the
        // active cycle.
        var cycle = DatabaseService.GetAcademicCycle();
        using var connection = DatabaseService.OpenConnection();
        // Apart from the parameters, every student is Female, lives in Accra and has father Kofi
        // and mother Ama with one fixed mother phone. So mother details always match between test
        // students, and duplicate tests vary the father phone instead.
        StudentRegistrationRules.InsertStudent(connection, first, middle, last, dob, "Female", group, 10,
            department, classLevel, "Accra", "Kofi", fatherPhone, "Ama", "+233200000002", "None", new AcademicCycle(year ?? cycle.Year, term ?? cycle.Term));
        using SqliteCommand command = new("SELECT last_insert_rowid()", connection);
        // last_insert_rowid is tracked per connection, so it must be asked on the connection that
        // ran the insert, not on a new one.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>BillingWindow.btnSaveBill_Click's upsert.</summary>
    internal static void SaveBill(string year, string term, string department, long amountPesewas, string category = "Existing Student Bill",
        string billType = "Tuition / Main Fee", string classLevel = "All", string billName = "Tuition / Main Fee")
    {
        using var connection = DatabaseService.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The seven-column conflict target makes a repeated save of the same bill replace both
        // amount columns instead of adding a second row.
        cmd.CommandText = @"
                        INSERT INTO TermBills (AcademicYear, Term, Category, Department, BillType, ClassLevel, BillName, Amount, AmountPesewas)
                        VALUES (@year, @term, @category, @department, @billType, @classLevel, @billName, @legacyAmount, @amountPesewas)
                        ON CONFLICT(AcademicYear, Term, Category, Department, BillType, ClassLevel, BillName)
                        DO UPDATE SET
                            Amount = excluded.Amount,
                            AmountPesewas = excluded.AmountPesewas";
        cmd.Parameters.AddWithValue("@year", year);
        cmd.Parameters.AddWithValue("@term", term);
        cmd.Parameters.AddWithValue("@category", category);
        cmd.Parameters.AddWithValue("@department", department);
        cmd.Parameters.AddWithValue("@billType", billType);
        cmd.Parameters.AddWithValue("@classLevel", classLevel);
        cmd.Parameters.AddWithValue("@billName", billName);
        cmd.Parameters.AddWithValue("@legacyAmount", Money.ToDecimal(amountPesewas));
        cmd.Parameters.AddWithValue("@amountPesewas", amountPesewas);
        cmd.ExecuteNonQuery();
    }

    /// <summary>PaymentWindow.SavePayment; returns the receipt number.</summary>
    internal static long SavePayment(long studentId, long amountPesewas, string? year = null, string? term = null,
        string feeType = "School Fees", DateTimeOffset? paymentDate = null)
    {
        var cycle = DatabaseService.GetAcademicCycle();
        using var connection = DatabaseService.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The INSERT and the SELECT run as one command, so ExecuteScalar yields the rowid of the
        // payment just inserted, which serves as the receipt number.
        cmd.CommandText = @"
                    INSERT INTO Payments (StudentId, FeeType, Amount, AmountPesewas, PaymentDate, Term, AcademicYear)
                    VALUES (@studentId, @feeType, @legacyAmount, @amountPesewas, @paymentDate, @term, @year);
                    SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@studentId", studentId);
        cmd.Parameters.AddWithValue("@feeType", feeType);
        cmd.Parameters.AddWithValue("@legacyAmount", Money.ToDecimal(amountPesewas));
        cmd.Parameters.AddWithValue("@amountPesewas", amountPesewas);
        // No date means now. The round-trip "O" format keeps the offset, for example
        // 2031-01-06T09:30:00.0000000+00:00.
        cmd.Parameters.AddWithValue("@paymentDate", (paymentDate ?? DateTimeOffset.Now).ToString("O"));
        cmd.Parameters.AddWithValue("@term", term ?? cycle.Term);
        cmd.Parameters.AddWithValue("@year", year ?? cycle.Year);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// SbaWindow.btnSave_Click for one class and subject: scores as SbaRow.Recalculate computes
    /// them (marks given as sub-total and exam mark) and competition-ranked subject positions.
    /// </summary>
    internal static void SaveSba(string classLevel, string subject, params (int StudentId, decimal SubTotal, decimal ExamMark)[] marks)
    {
        var cycle = DatabaseService.GetAcademicCycle();
        // Each half is rounded to 2 places before adding; for example, sub-total 70 and exam 80
        // give 35 + 40 = 75.
        var totals = marks.Select(m => Math.Round(m.SubTotal * 0.5M, 2) + Math.Round(m.ExamMark * 0.5M, 2)).ToList();
        using var connection = DatabaseService.OpenConnection();
        for (var i = 0; i < marks.Length; i++)
        {
            // Grade and remark both come from the rounded total, so they agree with the stored
            // TotalScore.
            var grade = SbaGradingService.Grade(totals[i]);
            using var command = connection.CreateCommand();
            // ClassTest1-4 and MidTerm are written as 0 and the whole sub-total goes into
            // HomeProject, so the stored parts still add up to SubTotal.
            command.CommandText = """
                INSERT INTO SbaScores
                    (StudentId, AcademicYear, Term, ClassLevel, Subject, ClassTest1, ClassTest2, ClassTest3, ClassTest4, MidTerm, HomeProject, SubTotal, ClassScore, ExamMark, ExamScore, TotalScore, Grade, Remark, SubjectPosition, UpdatedAt)
                VALUES
                    (@studentId, @year, @term, @classLevel, @subject, 0, 0, 0, 0, 0, @subTotal, @subTotal, @classScore, @examMark, @examScore, @totalScore, @grade, @remark, @position, @updatedAt)
                """;
            command.Parameters.AddWithValue("@studentId", marks[i].StudentId);
            command.Parameters.AddWithValue("@year", cycle.Year);
            command.Parameters.AddWithValue("@term", cycle.Term);
            command.Parameters.AddWithValue("@classLevel", classLevel);
            command.Parameters.AddWithValue("@subject", subject);
            command.Parameters.AddWithValue("@subTotal", marks[i].SubTotal);
            command.Parameters.AddWithValue("@classScore", Math.Round(marks[i].SubTotal * 0.5M, 2));
            command.Parameters.AddWithValue("@examMark", marks[i].ExamMark);
            command.Parameters.AddWithValue("@examScore", Math.Round(marks[i].ExamMark * 0.5M, 2));
            command.Parameters.AddWithValue("@totalScore", totals[i]);
            command.Parameters.AddWithValue("@grade", grade.Grade);
            command.Parameters.AddWithValue("@remark", grade.Remark);
            // Competition ranking is one plus the number of strictly higher totals, so ties share
            // a place and the next place is skipped. For example, totals 75, 75 and 60 give
            // positions 1, 1 and 3.
            command.Parameters.AddWithValue("@position", 1 + totals.Count(total => total > totals[i]));
            command.Parameters.AddWithValue("@updatedAt", DateTimeOffset.Now.ToString("O"));
            command.ExecuteNonQuery();
        }
    }
}
