/*
 * Builds the school's reports from the SQLite database and returns each as a ReportResult holding
 * a title, a subtitle, a DataTable and a total line. Each public method opens its own connection
 * and runs one parameterised query. It then either loads the rows straight into a table or copies
 * them one by one, turning pesewa amounts into text with Money.Format and summing them for the
 * total. DebtorsList adds a per-student FinanceService lookup for the current cycle, PastClassList
 * filters rows in code through AcademicCalendar, and PastSalaryPaidRecords takes its term window
 * from stored settings through GetTermDateRange.
 */
using System.Data;

namespace GaldeRio.Services;

public static class ReportService
{
    /// <summary>
    /// Lists students, optionally narrowed to one department, one class or both. The table's
    /// columns are the query's aliases, because DataTable.Load takes its schema from the reader.
    /// </summary>
    public static ReportResult StudentList(string? department = null, string? classLevel = null)
    {
        var table = new DataTable();

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();

        // The full name joins first, trimmed middle and last names. The middle name and its space
        // are added only when it is non-blank, so a middle name of spaces still gives "First Last"
        // with a single space.
        command.CommandText = """
                              SELECT
                                  Id,
                                  FirstName ||
                                      CASE WHEN trim(COALESCE(MiddleName, '')) = '' THEN '' ELSE ' ' || trim(MiddleName) END ||
                                      ' ' || LastName AS FullName,
                                  Gender,
                                  Department,
                                  ClassLevel AS Class,
                                  StudentGroup,
                                  FatherName,
                                  FatherPhone,
                                  MotherName,
                                  MotherPhone
                              FROM Students
                              WHERE (@department IS NULL OR Department = @department)
                                AND (@classLevel IS NULL OR ClassLevel = @classLevel)
                              ORDER BY Department, ClassLevel, LastName, FirstName
                              """;

        // A null or blank filter is sent as DBNull, which makes the matching "@x IS NULL OR" test
        // in the WHERE clause true and switches that filter off. Passing neither filter lists
        // every student.
        command.Parameters.AddWithValue("@department", string.IsNullOrWhiteSpace(department) ? DBNull.Value : department);
        command.Parameters.AddWithValue("@classLevel", string.IsNullOrWhiteSpace(classLevel) ? DBNull.Value : classLevel);

        using var reader = command.ExecuteReader();
        table.Load(reader);

        // The class outranks the department in the subtitle. With both given, the subtitle is the
        // class; with only a department, it is that department; with neither, it reads Entire
        // School.
        return new ReportResult
        {
            Title = "Student List",
            Subtitle = string.IsNullOrWhiteSpace(classLevel)
                ? (string.IsNullOrWhiteSpace(department) ? "Entire School" : department!)
                : classLevel!,
            Data = table,
            TotalText = $"Total Students: {table.Rows.Count}"
        };
    }

    /// <summary>
    /// Lists students of one class who still owe for the current academic cycle and have paid no
    /// more than cutoffPercent of their bill. The amounts come from FinanceService per student, not
    /// from this query.
    /// </summary>
    public static ReportResult DebtorsList(string classLevel, int cutoffPercent)
    {
        var table = new DataTable();
        // Rows are added by hand as formatted strings, so the column order here must match the
        // Rows.Add call below.
        table.Columns.Add("Id", typeof(int));
        table.Columns.Add("Student");
        table.Columns.Add("Class");
        table.Columns.Add("Total Bill");
        table.Columns.Add("Amount Paid");
        table.Columns.Add("Balance");
        table.Columns.Add("Percentage Paid");

        // The cycle is read once and reused for every student's totals, so all rows describe the
        // same term.
        var cycle = DatabaseService.GetAcademicCycle();

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = """
                              SELECT
                                  Id,
                                  FirstName ||
                                      CASE WHEN trim(COALESCE(MiddleName, '')) = '' THEN '' ELSE ' ' || trim(MiddleName) END ||
                                      ' ' || LastName AS FullName,
                                  ClassLevel
                              FROM Students
                              WHERE ClassLevel = @classLevel
                              ORDER BY LastName, FirstName
                              """;

        command.Parameters.AddWithValue("@classLevel", classLevel);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            var id = Convert.ToInt32(reader["Id"]);
            // One totals lookup runs for each student in the class while the reader is still open.
            var totals = FinanceService.GetStudentTotals(id, cycle);

            // Students with no bill, or whose balance is zero or in credit, are not debtors and
            // are skipped.
            if (totals.TotalBillPesewas <= 0 || totals.BalancePesewas <= 0)
                continue;

            // Percentage paid is collected times 100 divided by bill, in decimal and rounded to
            // two places. A bill of 50000 pesewas with 12345 collected gives 24.69, which a cutoff
            // of 25 keeps and a cutoff of 20 drops.
            var percentage = totals.TotalBillPesewas == 0
                ? 0m
                : Math.Round((decimal)totals.TotalCollectedPesewas * 100 / totals.TotalBillPesewas, 2);

            // The cutoff is inclusive, so a student at exactly cutoffPercent is listed.
            if (percentage > cutoffPercent)
                continue;

            table.Rows.Add(
                id,
                reader["FullName"].ToString(),
                reader["ClassLevel"].ToString(),
                Money.Format(totals.TotalBillPesewas),
                Money.Format(totals.TotalCollectedPesewas),
                Money.Format(totals.BalancePesewas),
                $"{percentage}%");
        }

        return new ReportResult
        {
            Title = "Debtors List",
            Subtitle = $"{classLevel} - paid up to {cutoffPercent}%",
            Data = table,
            TotalText = $"Total Debtors: {table.Rows.Count}"
        };
    }

    /// <summary>
    /// Lists every payment dated from startDate through endDate, both whole days included, with the
    /// student's name and class, and sums the amounts. The caller supplies the title and an
    /// optional subtitle suffix.
    /// </summary>
    public static ReportResult IncomeReport(string title, DateTime startDate, DateTime endDate, string subtitleSuffix = "")
    {
        var table = new DataTable();
        long total = 0;

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();

        // SQLite's date() reduces both the stored PaymentDate and the parameters to a day, so the
        // range compares days only and a payment made late on endDate still counts.
        command.CommandText = """
                              SELECT
                                  p.Id,
                                  s.FirstName ||
                                      CASE WHEN trim(COALESCE(s.MiddleName, '')) = '' THEN '' ELSE ' ' || trim(s.MiddleName) END ||
                                      ' ' || s.LastName AS Student,
                                  s.ClassLevel AS Class,
                                  p.FeeType AS PaidFor,
                                  p.AmountPesewas,
                                  p.PaymentDate
                              FROM Payments p
                              INNER JOIN Students s ON s.Id = p.StudentId
                              WHERE date(p.PaymentDate) >= date(@startDate)
                                AND date(p.PaymentDate) <= date(@endDate)
                              ORDER BY p.PaymentDate
                              """;

        // Only the day part of each bound is sent, so any time of day in startDate or endDate is
        // ignored.
        command.Parameters.AddWithValue("@startDate", startDate.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("@endDate", endDate.ToString("yyyy-MM-dd"));

        using var reader = command.ExecuteReader();
        table.Columns.Add("Student");
        table.Columns.Add("Class");
        table.Columns.Add("Paid For");
        table.Columns.Add("Amount");
        table.Columns.Add("Date");
        table.Columns.Add("Time");

        while (reader.Read())
        {
            var amount = Convert.ToInt64(reader["AmountPesewas"]);
            // Amounts stay in integer pesewas while they are summed and are formatted only for
            // display.
            total += amount;

            // If PaymentDate does not parse, paidAt keeps its default value and the row shows the
            // stored text as the date with a blank time. A parsed value is moved to local time,
            // and its time is shown on a 12-hour clock with AM or PM.
            DateTimeOffset.TryParse(reader["PaymentDate"].ToString(), out var paidAt);

            table.Rows.Add(
                reader["Student"].ToString(),
                reader["Class"].ToString(),
                reader["PaidFor"].ToString(),
                Money.Format(amount),
                paidAt == default ? reader["PaymentDate"].ToString() : paidAt.ToLocalTime().ToString("yyyy-MM-dd"),
                paidAt == default ? "" : paidAt.ToLocalTime().ToString("hh:mm tt"));
        }

        // The suffix is added after a dash only when it is non-blank.
        return new ReportResult
        {
            Title = title,
            Subtitle = $"{startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}" + (string.IsNullOrWhiteSpace(subtitleSuffix) ? "" : " - " + subtitleSuffix),
            Data = table,
            TotalText = "Total Income: " + Money.Format(total)
        };
    }

    /// <summary>
    /// Lists payments recorded against one academic year and term for students in one class, oldest
    /// first, with the summed amount. The class test uses the student's ClassLevel in Students, not
    /// a value stored on the payment.
    /// </summary>
    public static ReportResult PastPaymentRecords(AcademicCycle cycle, string classLevel)
    {
        var table = new DataTable();
        long total = 0;
        table.Columns.Add("Date");
        table.Columns.Add("Time");
        table.Columns.Add("Student");
        table.Columns.Add("Class");
        table.Columns.Add("Payment Type");
        table.Columns.Add("Amount");

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = """
                              SELECT
                                  p.PaymentDate,
                                  p.FeeType,
                                  p.AmountPesewas,
                                  s.FirstName ||
                                      CASE WHEN trim(COALESCE(s.MiddleName, '')) = '' THEN '' ELSE ' ' || trim(s.MiddleName) END ||
                                      ' ' || s.LastName AS Student,
                                  s.ClassLevel
                              FROM Payments p
                              INNER JOIN Students s ON s.Id = p.StudentId
                              WHERE p.AcademicYear = @year
                                AND p.Term = @term
                                AND s.ClassLevel = @classLevel
                              ORDER BY p.PaymentDate
                              """;

        command.Parameters.AddWithValue("@year", cycle.Year);
        command.Parameters.AddWithValue("@term", cycle.Term);
        command.Parameters.AddWithValue("@classLevel", classLevel);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            var amount = Convert.ToInt64(reader["AmountPesewas"]);
            total += amount;
            // An unparsed date appears as the stored text with no time, as in IncomeReport.
            DateTimeOffset.TryParse(reader["PaymentDate"].ToString(), out var paidAt);

            table.Rows.Add(
                paidAt == default ? reader["PaymentDate"].ToString() : paidAt.ToLocalTime().ToString("yyyy-MM-dd"),
                paidAt == default ? "" : paidAt.ToLocalTime().ToString("hh:mm tt"),
                reader["Student"].ToString(),
                reader["ClassLevel"].ToString(),
                reader["FeeType"].ToString(),
                Money.Format(amount));
        }

        return new ReportResult
        {
            Title = "Past Payment Records",
            Subtitle = $"{cycle.Year} / {cycle.Term} - {classLevel}",
            Data = table,
            TotalText = "Total Payments: " + Money.Format(total)
        };
    }

    /// <summary>
    /// Lists the students now in a class who had enrolled by the given cycle. The SQL selects by
    /// class only, and the cycle test runs in code on each row.
    /// </summary>
    public static ReportResult PastClassList(AcademicCycle cycle, string classLevel)
    {
        var table = new DataTable();
        table.Columns.Add("Id", typeof(int));
        table.Columns.Add("Student");
        table.Columns.Add("Gender");
        table.Columns.Add("Class");
        table.Columns.Add("Group");
        table.Columns.Add("Enrollment Year");
        table.Columns.Add("Enrollment Term");
        table.Columns.Add("Father");
        table.Columns.Add("Mother");

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = """
                              SELECT
                                  Id,
                                  FirstName ||
                                      CASE WHEN trim(COALESCE(MiddleName, '')) = '' THEN '' ELSE ' ' || trim(MiddleName) END ||
                                      ' ' || LastName AS FullName,
                                  Gender,
                                  ClassLevel,
                                  StudentGroup,
                                  EnrollmentAcademicYear,
                                  EnrollmentTerm,
                                  FatherName,
                                  MotherName
                              FROM Students
                              WHERE ClassLevel = @classLevel
                              ORDER BY ClassLevel, LastName, FirstName
                              """;

        command.Parameters.AddWithValue("@classLevel", classLevel);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // ToString on a database NULL gives an empty string, and the ?? keeps the value
            // non-null for the check and the output columns.
            var enrollmentYear = reader["EnrollmentAcademicYear"].ToString() ?? "";
            var enrollmentTerm = reader["EnrollmentTerm"].ToString() ?? "";

            // Rows for which AcademicCalendar.IsOnOrBefore returns false against the cycle are
            // left out, so the total counts only the rows kept.
            if (!AcademicCalendar.IsOnOrBefore(enrollmentYear, enrollmentTerm, cycle))
                continue;

            table.Rows.Add(
                Convert.ToInt32(reader["Id"]),
                reader["FullName"].ToString(),
                reader["Gender"].ToString(),
                reader["ClassLevel"].ToString(),
                reader["StudentGroup"].ToString(),
                enrollmentYear,
                enrollmentTerm,
                reader["FatherName"].ToString(),
                reader["MotherName"].ToString());
        }

        return new ReportResult
        {
            Title = "Past Class List",
            Subtitle = $"{cycle.Year} / {cycle.Term} - {classLevel}",
            Data = table,
            TotalText = $"Total Students: {table.Rows.Count}"
        };
    }

    /// <summary>
    /// Lists every staff row with its details and the base salary as formatted text. The query has
    /// no cycle filter; the cycle only labels the subtitle.
    /// </summary>
    public static ReportResult PastStaffInformation(AcademicCycle cycle)
    {
        var table = new DataTable();

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = """
                              SELECT
                                  Id,
                                  FirstName || ' ' || LastName AS Staff,
                                  Phone,
                                  Category,
                                  Section,
                                  Subjects,
                                  AssignedClasses,
                                  BaseSalaryPesewas,
                                  HireDate
                              FROM Staff
                              ORDER BY LastName, FirstName
                              """;

        using var reader = command.ExecuteReader();

        table.Columns.Add("Id", typeof(int));
        table.Columns.Add("Staff");
        table.Columns.Add("Phone");
        table.Columns.Add("Category");
        table.Columns.Add("Section");
        table.Columns.Add("Subjects");
        table.Columns.Add("Assigned Classes");
        table.Columns.Add("Base Salary");
        table.Columns.Add("Hire Date");

        while (reader.Read())
        {
            table.Rows.Add(
                Convert.ToInt32(reader["Id"]),
                reader["Staff"].ToString(),
                reader["Phone"].ToString(),
                reader["Category"].ToString(),
                reader["Section"].ToString(),
                reader["Subjects"].ToString(),
                reader["AssignedClasses"].ToString(),
                Money.Format(Convert.ToInt64(reader["BaseSalaryPesewas"])),
                reader["HireDate"].ToString());
        }

        return new ReportResult
        {
            Title = "Staff Information",
            Subtitle = cycle.Year + " / " + cycle.Term,
            Data = table,
            TotalText = $"Total Staff: {table.Rows.Count}"
        };
    }

    /// <summary>
    /// Lists salary payments and sums their net amounts. When allMonthsInTerm is true it takes
    /// payments whose PaidAt falls in the term's configured start and end; when it is false it
    /// takes one MonthKey.
    /// </summary>
    public static ReportResult PastSalaryPaidRecords(AcademicCycle cycle, bool allMonthsInTerm, string monthKey)
    {
        var table = new DataTable();
        long total = 0;

        // The term window comes from stored settings, and either bound may be null.
        GetTermDateRange(cycle, out var startDate, out var endDate);

        table.Columns.Add("Paid At");
        table.Columns.Add("Month");
        table.Columns.Add("Staff");
        table.Columns.Add("Base Salary");
        table.Columns.Add("Deductions");
        table.Columns.Add("Additions");
        table.Columns.Add("Net Salary");

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();

        // @allMonths chooses between the two OR branches. In term mode a null bound turns its own
        // test off, so with no dates configured every salary payment is returned. In month mode
        // only MonthKey must match, and PaidAt is not checked.
        command.CommandText = """
                              SELECT
                                  p.MonthKey,
                                  p.BaseSalaryPesewas,
                                  p.DeductionsPesewas,
                                  p.AdditionsPesewas,
                                  p.NetSalaryPesewas,
                                  p.PaidAt,
                                  s.FirstName || ' ' || s.LastName AS Staff
                              FROM StaffSalaryPayments p
                              INNER JOIN Staff s ON s.Id = p.StaffId
                              WHERE (
                                      @allMonths = 1
                                      AND (@startDate IS NULL OR date(p.PaidAt) >= date(@startDate))
                                      AND (@endDate IS NULL OR date(p.PaidAt) <= date(@endDate))
                                    )
                                 OR (
                                      @allMonths = 0
                                      AND p.MonthKey = @monthKey
                                    )
                              ORDER BY p.PaidAt
                              """;

        // All four parameters are bound in both modes, because the SQL text names each of them. A
        // blank monthKey is sent as an empty string, not NULL.
        command.Parameters.AddWithValue("@allMonths", allMonthsInTerm ? 1 : 0);
        command.Parameters.AddWithValue("@monthKey", string.IsNullOrWhiteSpace(monthKey) ? "" : monthKey);
        command.Parameters.AddWithValue("@startDate", startDate.HasValue ? startDate.Value.ToString("yyyy-MM-dd") : DBNull.Value);
        command.Parameters.AddWithValue("@endDate", endDate.HasValue ? endDate.Value.ToString("yyyy-MM-dd") : DBNull.Value);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            var net = Convert.ToInt64(reader["NetSalaryPesewas"]);
            // The total sums NetSalaryPesewas as stored; base, deductions and additions are only
            // displayed.
            total += net;

            // PaidAt is shown as its stored text, without the date parsing the payment reports
            // apply.
            table.Rows.Add(
                reader["PaidAt"].ToString(),
                reader["MonthKey"].ToString(),
                reader["Staff"].ToString(),
                Money.Format(Convert.ToInt64(reader["BaseSalaryPesewas"])),
                Money.Format(Convert.ToInt64(reader["DeductionsPesewas"])),
                Money.Format(Convert.ToInt64(reader["AdditionsPesewas"])),
                Money.Format(net));
        }

        // With both bounds set, the subtitle names the date range; otherwise it uses the fallback
        // text. In month mode the month key replaces whichever text was chosen.
        var period = startDate.HasValue && endDate.HasValue
            ? $"{startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}"
            : "Term dates not configured; showing all salary records";

        if (!allMonthsInTerm)
            period = "Month: " + monthKey;

        return new ReportResult
        {
            Title = "Salary Paid Records",
            Subtitle = $"{cycle.Year} / {cycle.Term} - {period}",
            Data = table,
            TotalText = "Total Net Salary Paid: " + Money.Format(total)
        };
    }

    /// <summary>
    /// Lists the bill lines set for one academic year and term, ordered by category, department,
    /// class and bill name. The total sums every line, whatever its class.
    /// </summary>
    public static ReportResult PastBillingRecords(AcademicCycle cycle)
    {
        var table = new DataTable();
        long total = 0;

        table.Columns.Add("Category");
        table.Columns.Add("Department");
        table.Columns.Add("Bill Type");
        table.Columns.Add("Class");
        table.Columns.Add("Bill Name");
        table.Columns.Add("Amount");

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = """
                              SELECT Category, Department, BillType, ClassLevel, BillName, AmountPesewas
                              FROM TermBills
                              WHERE AcademicYear = @year AND Term = @term
                              ORDER BY Category, Department, ClassLevel, BillName
                              """;

        command.Parameters.AddWithValue("@year", cycle.Year);
        command.Parameters.AddWithValue("@term", cycle.Term);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            var amount = Convert.ToInt64(reader["AmountPesewas"]);
            total += amount;

            table.Rows.Add(
                reader["Category"].ToString(),
                reader["Department"].ToString(),
                reader["BillType"].ToString(),
                reader["ClassLevel"].ToString(),
                reader["BillName"].ToString(),
                Money.Format(amount));
        }

        return new ReportResult
        {
            Title = "Past Billing Records",
            Subtitle = cycle.Year + " / " + cycle.Term,
            Data = table,
            TotalText = "Total Bills: " + Money.Format(total)
        };
    }

    /// <summary>
    /// Reads the term's start and end from settings keyed by the cycle's prefix plus StartDate or
    /// EndDate. A missing or unparseable setting gives null, and a parsed value keeps only its date
    /// part.
    /// </summary>
    private static void GetTermDateRange(AcademicCycle cycle, out DateTime? startDate, out DateTime? endDate)
    {
        var prefix = DatabaseService.GetTermSettingPrefix(cycle);

        startDate = DateTime.TryParse(DatabaseService.GetSetting($"{prefix}StartDate", ""), out var parsedStart)
            ? parsedStart.Date
            : null;

        endDate = DateTime.TryParse(DatabaseService.GetSetting($"{prefix}EndDate", ""), out var parsedEnd)
            ? parsedEnd.Date
            : null;
    }
}

/// <summary>
/// Holds one staff salary payment with amounts in integer pesewas. The four string properties call
/// Money.Format each time they are read, so they always follow the current long values.
/// </summary>
public sealed class SalaryPaymentResult
{
    public int StaffId { get; set; }
    public string StaffName { get; set; }
    public string Phone { get; set; }
    public string MonthKey { get; set; }
    public long BaseSalaryPesewas { get; set; }
    public long DeductionsPesewas { get; set; }
    public long AdditionsPesewas { get; set; }
    public long NetSalaryPesewas { get; set; }
    public string PaidAt { get; set; }

    public string BaseSalary => Money.Format(BaseSalaryPesewas);
    public string Deductions => Money.Format(DeductionsPesewas);
    public string Additions => Money.Format(AdditionsPesewas);
    public string NetSalary => Money.Format(NetSalaryPesewas);
}
