/*
 * Computes fee figures from the Students, TermBills and Payments tables. Each public method opens
 * its own connection, loads rows into private profile classes and sums amounts as long integers.
 * Bills are never stored per student: BillAppliesToStudent decides at read time whether a bill row
 * charges a student, so the totals, the history and the school sums all share that one rule. The
 * totals apply the cut-off to a target cycle in memory through AcademicCalendar, while the term
 * history queries each cycle on its own and carries a cumulative balance.
 */
using Microsoft.Data.Sqlite;

namespace GaldeRio.Services;

public static class FinanceService
{
    /// <summary>
    /// Returns an all-zero FinanceTotals when no Students row has this id, rather than throwing;
    /// otherwise it counts every payment on or before targetCycle and every bill from the
    /// student's enrollment cycle up to targetCycle, so its bill total matches the last row of
    /// GetStudentTermHistory.
    /// </summary>
    public static FinanceTotals GetStudentTotals(int studentId, AcademicCycle targetCycle)
    {
        using SqliteConnection connection = DatabaseService.OpenConnection();
        StudentProfile? student = LoadStudent(connection, studentId);
        return student is null
            ? new FinanceTotals()
            : CalculateStudentTotals(connection, student, targetCycle);
    }

    public static FinanceTotals GetSchoolTotals(AcademicCycle targetCycle)
    {
        using SqliteConnection connection = DatabaseService.OpenConnection();

        // All three lists are loaded in full up front, so the nested loop below runs no further
        // queries; every bill row is tested against every student.
        List<StudentProfile> students = LoadStudents(connection);
        List<BillProfile> bills = LoadBills(connection, targetCycle);
        List<PaymentProfile> payments = LoadPayments(connection, targetCycle);

        long totalBill = 0L;
        long totalCollected = 0L;

        foreach (StudentProfile student in students)
        {
            // A bill adds its amount once for each student it applies to, so a bill matching 40
            // students adds 40 times its amount.
            foreach (BillProfile bill in bills)
            {
                if (BillAppliesToStudent(student, bill))
                {
                    totalBill += bill.AmountPesewas;
                }
            }
        }

        // Collected sums every payment up to the target cycle with no student filter, including
        // payments whose StudentId matches no loaded student.
        foreach (PaymentProfile payment in payments)
        {
            totalCollected += payment.AmountPesewas;
        }

        return new FinanceTotals
        {
            TotalBillPesewas = totalBill,
            TotalCollectedPesewas = totalCollected
        };
    }

    /// <summary>
    /// Returns one row per cycle from BuildStudentCycles, in that order, or an empty list for an
    /// unknown student.
    /// </summary>
    public static List<FinanceTermHistoryItem> GetStudentTermHistory(int studentId, AcademicCycle targetCycle)
    {
        using SqliteConnection connection = DatabaseService.OpenConnection();
        StudentProfile? student = LoadStudent(connection, studentId);

        if (student is null)
        {
            return new List<FinanceTermHistoryItem>();
        }

        var rows = new List<FinanceTermHistoryItem>();
        long runningBalance = 0L;

        foreach (AcademicCycle cycle in BuildStudentCycles(student, targetCycle))
        {
            long bill = 0L;
            // Bills are fetched with one query per term and then filtered by the same rule the
            // totals use.
            foreach (BillProfile item in LoadBillsForCycle(connection, cycle))
            {
                if (BillAppliesToStudent(student, item))
                {
                    bill += item.AmountPesewas;
                }
            }

            long paid = 0L;
            foreach (PaymentProfile item in LoadPaymentsForCycle(connection, cycle, student.Id))
            {
                paid += item.AmountPesewas;
            }

            // The balance carries forward. Bill 500 and paid 300 gives 200; a next term of bill
            // 400 and paid 700 adds -300, leaving -100, and that overpayment carries into later
            // rows.
            runningBalance += bill - paid;
            rows.Add(new FinanceTermHistoryItem
            {
                AcademicYear = cycle.Year,
                Term = cycle.Term,
                BillPesewas = bill,
                PaidPesewas = paid,
                BalancePesewas = runningBalance
            });
        }

        return rows;
    }

    /// <summary>
    /// Lists one student's payments in a single cycle, latest PaymentDate first; among payments
    /// with the same PaymentDate, the higher Id comes first.
    /// </summary>
    public static List<PaymentDetailItem> GetPaymentDetails(int studentId, AcademicCycle cycle)
    {
        var rows = new List<PaymentDetailItem>();

        using SqliteConnection connection = DatabaseService.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        """
                    SELECT AcademicYear, Term, FeeType, PaymentDate, AmountPesewas
                    FROM Payments
                    WHERE StudentId = @studentId
                      AND AcademicYear = @year
                      AND Term = @term
                    ORDER BY PaymentDate DESC, Id DESC
        """;
        // Values are bound as parameters and matched by the WHERE clause's equality, unlike the
        // case-insensitive comparisons in BillAppliesToStudent.
        command.Parameters.AddWithValue("@studentId", studentId);
        command.Parameters.AddWithValue("@year", cycle.Year);
        command.Parameters.AddWithValue("@term", cycle.Term);

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new PaymentDetailItem
            {
                AcademicYear = reader["AcademicYear"].ToString()!,
                Term = reader["Term"].ToString()!,
                FeeType = reader["FeeType"].ToString()!,
                PaymentDate = reader["PaymentDate"].ToString()!,
                AmountPesewas = Convert.ToInt64(reader["AmountPesewas"])
            });
        }

        return rows;
    }

    /// <summary>
    /// Gives the same sums as GetSchoolTotals for one student: bills pass through
    /// BillAppliesToStudent, and payments are narrowed by StudentId in SQL before the cycle cut-off
    /// is applied in memory.
    /// </summary>
    private static FinanceTotals CalculateStudentTotals(
        SqliteConnection connection,
        StudentProfile student,
        AcademicCycle targetCycle)
    {
        long totalBill = 0L;
        long totalCollected = 0L;

        foreach (BillProfile bill in LoadBills(connection, targetCycle))
        {
            if (BillAppliesToStudent(student, bill))
            {
                totalBill += bill.AmountPesewas;
            }
        }

        foreach (PaymentProfile payment in LoadPayments(connection, targetCycle, student.Id))
        {
            totalCollected += payment.AmountPesewas;
        }

        return new FinanceTotals
        {
            TotalBillPesewas = totalBill,
            TotalCollectedPesewas = totalCollected
        };
    }

    /// <summary>
    /// A bill of a cycle before the student's enrollment cycle never applies, the same cut the
    /// term history makes. A student is a new entrant for a bill only if EntryGroup is New and the
    /// bill's year and term equal the enrollment year and term; all comparisons ignore case. A
    /// new-entrant bill must be a New Entrance Bill with Department All; any other bill must be an
    /// Existing Student Bill for the student's own department. ClassLevel All matches every class.
    /// Example: a New student enrolled in First-Term is charged that term's New Entrance Bill rows
    /// but not its Existing Student Bill rows, and from Second-Term on gets only departmental
    /// Existing Student Bill rows.
    /// </summary>
    private static bool BillAppliesToStudent(StudentProfile student, BillProfile bill)
    {
        if (AcademicCalendar.IsBefore(bill.AcademicYear, bill.Term, new AcademicCycle(student.EnrollmentAcademicYear, student.EnrollmentTerm)))
            return false;

        bool matchesEntry =
            string.Equals(student.EntryGroup, "New", StringComparison.OrdinalIgnoreCase)
            && string.Equals(student.EnrollmentAcademicYear, bill.AcademicYear, StringComparison.OrdinalIgnoreCase)
            && string.Equals(student.EnrollmentTerm, bill.Term, StringComparison.OrdinalIgnoreCase);

        string category = matchesEntry ? "New Entrance Bill" : "Existing Student Bill";
        string departmentKey = matchesEntry ? "All" : student.Department;

        return string.Equals(bill.Category, category, StringComparison.OrdinalIgnoreCase)
               && string.Equals(bill.Department, departmentKey, StringComparison.OrdinalIgnoreCase)
               && (string.Equals(bill.ClassLevel, "All", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(bill.ClassLevel, student.ClassLevel, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null when no row matches; only the first matching row is read.
    /// </summary>
    private static StudentProfile? LoadStudent(SqliteConnection connection, int studentId)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        """
                    SELECT Id, StudentGroup, EntryGroup, EnrollmentAcademicYear, EnrollmentTerm, Department, ClassLevel
                    FROM Students
                    WHERE Id = @studentId
        """;
        command.Parameters.AddWithValue("@studentId", studentId);

        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return ReadStudent(reader);
    }

    /// <summary>
    /// Loads every student with no filter; GetSchoolTotals is its only caller.
    /// </summary>
    private static List<StudentProfile> LoadStudents(SqliteConnection connection)
    {
        var rows = new List<StudentProfile>();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        """
                    SELECT Id, StudentGroup, EntryGroup, EnrollmentAcademicYear, EnrollmentTerm, Department, ClassLevel
                    FROM Students
        """;

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(ReadStudent(reader));
        }

        return rows;
    }

    /// <summary>
    /// Shared by LoadStudent and LoadStudents so both build identical profiles; the reader must be
    /// positioned on a row that has all seven selected columns.
    /// </summary>
    private static StudentProfile ReadStudent(SqliteDataReader reader)
    {
        return new StudentProfile
        {
            Id = Convert.ToInt32(reader["Id"]),
            StudentGroup = reader["StudentGroup"].ToString()!,
            EntryGroup = reader["EntryGroup"].ToString()!,
            EnrollmentAcademicYear = reader["EnrollmentAcademicYear"].ToString()!,
            EnrollmentTerm = reader["EnrollmentTerm"].ToString()!,
            Department = reader["Department"].ToString()!,
            ClassLevel = reader["ClassLevel"].ToString()!
        };
    }

    /// <summary>
    /// Reads the whole TermBills table and keeps the rows that AcademicCalendar.IsOnOrBefore
    /// accepts against targetCycle; the cut-off runs in C#, so every row is transferred.
    /// </summary>
    private static List<BillProfile> LoadBills(SqliteConnection connection, AcademicCycle targetCycle)
    {
        var rows = new List<BillProfile>();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        """
                    SELECT AcademicYear, Term, Category, Department, BillType, ClassLevel, BillName, AmountPesewas
                    FROM TermBills
        """;

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            string year = reader["AcademicYear"].ToString()!;
            string term = reader["Term"].ToString()!;

            if (!AcademicCalendar.IsOnOrBefore(year, term, targetCycle))
            {
                continue;
            }

            rows.Add(new BillProfile
            {
                AcademicYear = year,
                Term = term,
                Category = reader["Category"].ToString()!,
                Department = reader["Department"].ToString()!,
                BillType = reader["BillType"].ToString()!,
                ClassLevel = reader["ClassLevel"].ToString()!,
                BillName = reader["BillName"].ToString()!,
                AmountPesewas = Convert.ToInt64(reader["AmountPesewas"])
            });
        }

        return rows;
    }

    /// <summary>
    /// Unlike LoadBills, this selects exactly one cycle in SQL, so no calendar comparison is
    /// needed.
    /// </summary>
    private static List<BillProfile> LoadBillsForCycle(SqliteConnection connection, AcademicCycle cycle)
    {
        var rows = new List<BillProfile>();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        """
                    SELECT AcademicYear, Term, Category, Department, BillType, ClassLevel, BillName, AmountPesewas
                    FROM TermBills
                    WHERE AcademicYear = @year AND Term = @term
        """;
        command.Parameters.AddWithValue("@year", cycle.Year);
        command.Parameters.AddWithValue("@term", cycle.Term);

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new BillProfile
            {
                AcademicYear = reader["AcademicYear"].ToString()!,
                Term = reader["Term"].ToString()!,
                Category = reader["Category"].ToString()!,
                Department = reader["Department"].ToString()!,
                BillType = reader["BillType"].ToString()!,
                ClassLevel = reader["ClassLevel"].ToString()!,
                BillName = reader["BillName"].ToString()!,
                AmountPesewas = Convert.ToInt64(reader["AmountPesewas"])
            });
        }

        return rows;
    }

    private static List<PaymentProfile> LoadPayments(
        SqliteConnection connection,
        AcademicCycle targetCycle,
        int? studentId = null)
    {
        var rows = new List<PaymentProfile>();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        """
                    SELECT StudentId, AcademicYear, Term, AmountPesewas
                    FROM Payments
                    WHERE @studentId IS NULL OR StudentId = @studentId
        """;
        // The conditional is target-typed to object, so either the int or DBNull.Value is bound.
        command.Parameters.AddWithValue("@studentId", studentId.HasValue ? studentId.Value : DBNull.Value);

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            string year = reader["AcademicYear"].ToString()!;
            string term = reader["Term"].ToString()!;

            if (!AcademicCalendar.IsOnOrBefore(year, term, targetCycle))
            {
                continue;
            }

            rows.Add(new PaymentProfile
            {
                StudentId = Convert.ToInt32(reader["StudentId"]),
                AcademicYear = year,
                Term = term,
                AmountPesewas = Convert.ToInt64(reader["AmountPesewas"])
            });
        }

        return rows;
    }

    /// <summary>
    /// Exact-cycle counterpart of LoadPayments for one student, used by the term history.
    /// </summary>
    private static List<PaymentProfile> LoadPaymentsForCycle(
        SqliteConnection connection,
        AcademicCycle cycle,
        int studentId)
    {
        var rows = new List<PaymentProfile>();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        """
                    SELECT StudentId, AcademicYear, Term, AmountPesewas
                    FROM Payments
                    WHERE StudentId = @studentId AND AcademicYear = @year AND Term = @term
        """;
        command.Parameters.AddWithValue("@studentId", studentId);
        command.Parameters.AddWithValue("@year", cycle.Year);
        command.Parameters.AddWithValue("@term", cycle.Term);

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new PaymentProfile
            {
                StudentId = Convert.ToInt32(reader["StudentId"]),
                AcademicYear = reader["AcademicYear"].ToString()!,
                Term = reader["Term"].ToString()!,
                AmountPesewas = Convert.ToInt64(reader["AmountPesewas"])
            });
        }

        return rows;
    }

    /// <summary>
    /// Builds the ordered cycles from the student's enrollment cycle up to targetCycle, First-Term
    /// to Third-Term within each year; only these three term names ever appear in the result.
    /// </summary>
    private static List<AcademicCycle> BuildStudentCycles(StudentProfile student, AcademicCycle targetCycle)
    {
        var cycles = new List<AcademicCycle>();
        int startYear = AcademicCalendar.GetAcademicYearStart(student.EnrollmentAcademicYear);
        int targetYear = AcademicCalendar.GetAcademicYearStart(targetCycle.Year);
        string[] terms = { "First-Term", "Second-Term", "Third-Term" };

        // Fallback when either year start comes back as 0 or enrollment starts after the target
        // year: only the target year's three terms are tried, each kept if it is not before
        // enrollment and is on or before the target.
        if (startYear == 0 || targetYear == 0 || startYear > targetYear)
        {
            foreach (string term in terms)
            {
                var cycle = new AcademicCycle(targetCycle.Year, term);
                if (!AcademicCalendar.IsBefore(cycle.Year, cycle.Term, new AcademicCycle(student.EnrollmentAcademicYear, student.EnrollmentTerm))
                    && AcademicCalendar.IsOnOrBefore(cycle.Year, cycle.Term, targetCycle))
                {
                    cycles.Add(cycle);
                }
            }

            return cycles;
        }

        for (int year = startYear; year <= targetYear; year++)
        {
            // The start and target years reuse the caller's year strings, so those rows carry the
            // stored labels exactly; only middle years are built by FormatAcademicYear. Example:
            // start 2021 and target 2023 give the enrollment string, FormatAcademicYear(2022),
            // then the target string.
            string academicYear = year == startYear
                ? student.EnrollmentAcademicYear
                : year == targetYear
                    ? targetCycle.Year
                    : AcademicCalendar.FormatAcademicYear(year);

            foreach (string term in terms)
            {
                // Skips terms before the enrollment cycle, trimming the start year; the next check
                // trims terms after the target cycle.
                if (AcademicCalendar.IsBefore(academicYear, term, new AcademicCycle(student.EnrollmentAcademicYear, student.EnrollmentTerm)))
                {
                    continue;
                }

                if (AcademicCalendar.IsOnOrBefore(academicYear, term, targetCycle))
                {
                    cycles.Add(new AcademicCycle(academicYear, term));
                }
            }
        }

        return cycles;
    }

    /// <summary>
    /// Row shape of Students as selected by LoadStudent and LoadStudents; string columns default to
    /// empty.
    /// </summary>
    private sealed class StudentProfile
    {
        public int Id { get; set; }
        public string StudentGroup { get; set; } = "";
        public string EntryGroup { get; set; } = "";
        public string EnrollmentAcademicYear { get; set; } = "";
        public string EnrollmentTerm { get; set; } = "";
        public string Department { get; set; } = "";
        public string ClassLevel { get; set; } = "";
    }

    /// <summary>
    /// One TermBills row; it reaches students only through BillAppliesToStudent, never by a student
    /// reference.
    /// </summary>
    private sealed class BillProfile
    {
        public string AcademicYear { get; set; } = "";
        public string Term { get; set; } = "";
        public string Category { get; set; } = "";
        public string Department { get; set; } = "";
        public string BillType { get; set; } = "";
        public string ClassLevel { get; set; } = "";
        public string BillName { get; set; } = "";
        public long AmountPesewas { get; set; }
    }

    /// <summary>
    /// One Payments row carrying just the fields needed for sums and cycle filtering.
    /// </summary>
    private sealed class PaymentProfile
    {
        public int StudentId { get; set; }
        public string AcademicYear { get; set; } = "";
        public string Term { get; set; } = "";
        public long AmountPesewas { get; set; }
    }
}

/// <summary>
/// One row of GetStudentTermHistory: BalancePesewas is the cumulative balance through this term,
/// and the string properties format each amount with Money.Format for display.
/// </summary>
public sealed class FinanceTermHistoryItem
{
    public string AcademicYear { get; set; } = "";
    public string Term { get; set; } = "";
    public long BillPesewas { get; set; }
    public long PaidPesewas { get; set; }
    public long BalancePesewas { get; set; }

    public string Bill => Money.Format(BillPesewas);
    public string Paid => Money.Format(PaidPesewas);
    public string Balance => Money.Format(BalancePesewas);
}

public sealed class FinanceTotals
{
    public long TotalBillPesewas { get; set; }
    public long TotalCollectedPesewas { get; set; }

    /// <summary>
    /// A positive value is still owed and a negative one is overpaid: billed 1200 and collected
    /// 1500 gives -300.
    /// </summary>
    public long BalancePesewas => TotalBillPesewas - TotalCollectedPesewas;
}
