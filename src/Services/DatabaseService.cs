/*
 * Keeps one SQLite file under the user's local application data folder and brings its schema up to
 * date before use. Initialize runs once per process: it creates tables, adds columns that older
 * files lack, drops the payment triggers so the money backfill can update Payments, removes
 * duplicate rows and builds indexes, restores the triggers, and then seeds settings and a first
 * user. Every public reader calls OpenConnection, which copies a bundled database file into place
 * on first use, and each reader disposes its own connection. GetAcademicCycle reads the active
 * year and term from SystemSettings and, on every call, moves New students enrolled in an earlier
 * cycle to Existing. GetActiveTermInfo builds on it to count term weeks.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;

namespace GaldeRio.Services;

/// <summary>
/// Every member is static and the only state is the initialized flag, so each operation opens and
/// disposes its own connection.
/// </summary>
public static class DatabaseService
{
    /// <summary>
    /// These values are used as column defaults in UpgradeTables and as fallbacks for the
    /// ActiveYear and ActiveTerm settings. The CREATE TABLE statements repeat the same values as
    /// literals, so changing a constant changes only upgraded columns and fallbacks.
    /// </summary>
    public const string DefaultAcademicYear = "2026-2027";
    public const string DefaultTerm = "First-Term";

    /// <summary>
    /// The same name serves as the copy target and as the bundled copies that
    /// EnsureDatabaseLocation looks for.
    /// </summary>
    private const string DatabaseFileName = "zennebex.db";
    /// <summary>
    /// The flag is set only after every step of Initialize has finished. If a step throws, it stays
    /// false and the next call reruns the whole sequence, which every step tolerates through IF NOT
    /// EXISTS checks, ON CONFLICT clauses or WHERE filters.
    /// </summary>
    private static bool initialized;

    public static string DatabasePath
    {
        get
        {
            // The path is recomputed on each access from LocalApplicationData plus a GaldeRio
            // subfolder, and nothing is cached.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GaldeRio");

            return Path.Combine(folder, DatabaseFileName);
        }
    }

    /// <summary>
    /// Returns an open connection that the caller must dispose. ForeignKeys = true makes the
    /// provider turn on foreign key enforcement for this connection. If no file exists at
    /// DatabasePath after EnsureDatabaseLocation, opening in the default mode creates an empty one,
    /// which Initialize then fills with tables.
    /// </summary>
    public static SqliteConnection OpenConnection()
    {
        EnsureDatabaseLocation();

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            ForeignKeys = true
        };

        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    public static void Initialize()
    {
        // After the first complete run in this process, the method returns at once.
        // GetAcademicCycle calls it, so code on that path needs no separate call.
        if (initialized)
        {
            return;
        }

        EnsureDatabaseLocation();

        using var connection = OpenConnection();
        ExecuteNonQuery(connection, "PRAGMA foreign_keys = ON;");
        // WAL mode is recorded in the database file itself, so it carries over to connections that
        // OpenConnection opens later.
        ExecuteNonQuery(connection, "PRAGMA journal_mode = WAL;");
        // Order matters here: the tables must exist before UpgradeTables inspects their columns,
        // and the added columns must exist before the backfill and index statements refer to them.
        CreateTables(connection);
        UpgradeTables(connection);
        // The BEFORE UPDATE trigger on Payments would abort the backfill's UPDATE, so both
        // triggers are dropped first and rebuilt after the backfill and index steps, even when a
        // step in between throws.
        DisablePaymentProtectionTriggers(connection);
        try
        {
            BackfillMoneyColumns(connection);
            CreateIndexes(connection);
        }
        finally
        {
            EnablePaymentProtectionTriggers(connection);
        }
        // Seeding runs last, so SystemSettings and Users already have their final columns.
        SeedDefaultSettings(connection);
        initialized = true;
    }

    /// <summary>
    /// Gets the active academic cycle and promotes eligible new students whose
    /// enrollment cycle started before the current cycle.
    /// </summary>
    public static AcademicCycle GetAcademicCycle()
    {
        // The schema must exist before this point, because the promotion below writes to Students.
        Initialize();
        var year = GetSetting("ActiveYear", DefaultAcademicYear);
        var term = GetSetting("ActiveTerm", DefaultTerm);
        var cycle = new AcademicCycle(year, term);
        // This runs on every call, so reading the cycle also writes to Students. After ActiveYear
        // or ActiveTerm changes, the next call moves the students who now qualify.
        PromoteNewStudentsForCycle(cycle);
        return cycle;
    }

    /// <summary>
    /// Reads a system setting by key, returning the fallback if the key is missing or empty.
    /// </summary>
    public static string GetSetting(string key, string fallback)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT SettingValue FROM SystemSettings WHERE SettingKey = @key";
        command.Parameters.AddWithValue("@key", key);

        var value = command.ExecuteScalar();
        // ExecuteScalar returns null when no row matches. Only a missing row or a NULL value
        // yields the fallback, and a stored empty string comes back as an empty string.
        return value is null or DBNull ? fallback : value.ToString()!;
    }

    /// <summary>
    /// Saves or updates a system setting by key.
    /// </summary>
    public static void SaveSetting(string key, string value)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The UNIQUE constraint on SettingKey drives the upsert: a new key inserts a row, and an
        // existing key keeps its Id and gets the new value.
        command.CommandText =
            """
            INSERT INTO SystemSettings (SettingKey, SettingValue)
            VALUES (@key, @value)
            ON CONFLICT(SettingKey) DO UPDATE SET SettingValue = excluded.SettingValue
            """;
        command.Parameters.AddWithValue("@key", key);
        command.Parameters.AddWithValue("@value", value);
        command.ExecuteNonQuery();
    }

    public static AcademicTermInfo GetActiveTermInfo()
    {
        var cycle = GetAcademicCycle();
        // Each term's calendar lives under its own keys, namely this prefix followed by StartDate,
        // EndDate or Weeks.
        var prefix = GetTermSettingPrefix(cycle);
        var startText = GetSetting(prefix + "StartDate", "");
        var endText = GetSetting(prefix + "EndDate", "");
        var weeksText = GetSetting(prefix + "Weeks", "0");

        // Empty or unparseable text leaves the date null. Parsing follows the current culture, and
        // the time part is dropped.
        DateTime? startDate = DateTime.TryParse(startText, out var parsedStart)
            ? parsedStart.Date
            : null;
        DateTime? endDate = DateTime.TryParse(endText, out var parsedEnd)
            ? parsedEnd.Date
            : null;

        // A positive stored Weeks value always wins. Only when it is missing, zero, negative or
        // unparseable are the weeks derived from the two dates, and without both dates the count
        // stays 0.
        var weekCount = int.TryParse(weeksText, out var parsedWeeks) ? parsedWeeks : 0;
        if (weekCount <= 0 && startDate.HasValue && endDate.HasValue)
        {
            weekCount = CalculateSchoolWeeks(startDate.Value, endDate.Value);
        }

        var currentWeek = 0;
        // CurrentWeek stays 0 when there is no start date or no weeks. It is also 0 before the
        // start date, through CalculateCurrentSchoolWeek.
        if (startDate.HasValue && weekCount > 0)
        {
            currentWeek = CalculateCurrentSchoolWeek(
                startDate.Value,
                DateTime.Today,
                weekCount);
        }

        var weekLabels = new List<string>();
        // Labels run from Week 1 to Week N, and with a WeekCount of 0 the list is empty.
        for (var weekNo = 1; weekNo <= weekCount; weekNo++)
        {
            weekLabels.Add($"Week {weekNo}");
        }

        return new AcademicTermInfo
        {
            StartDate = startDate,
            EndDate = endDate,
            WeekCount = weekCount,
            CurrentWeek = currentWeek,
            WeekLabels = weekLabels
        };
    }

    /// <summary>
    /// Builds the SystemSettings key prefix for a given academic cycle's calendar dates.
    /// </summary>
    public static string GetTermSettingPrefix(AcademicCycle cycle)
    {
        // For the default cycle this gives TermCalendar:<year>:First-Term:. The keys therefore
        // change whenever ActiveYear or ActiveTerm changes, and each term keeps its own dates.
        return $"TermCalendar:{cycle.Year}:{cycle.Term}:";
    }

    /// <summary>
    /// Counts the school weeks between two dates inclusive, as weekdays (Mon–Fri) divided by five and rounded up.
    /// </summary>
    public static int CalculateSchoolWeeks(DateTime startDate, DateTime endDate)
    {
        // A reversed range counts as zero weeks rather than throwing.
        if (endDate < startDate)
        {
            return 0;
        }

        var schoolDays = 0;
        // The loop walks day by day, so its cost grows with the span. Both ends are included, the
        // time of day is ignored, and only Saturdays and Sundays are skipped.
        for (var day = startDate.Date; day <= endDate.Date; day = day.AddDays(1))
        {
            if (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday)
            {
                schoolDays++;
            }
        }

        // Example: starting on a Monday and ending on the Wednesday of the next week gives 8
        // weekdays, and 8 / 5.0 = 1.6 rounds up to 2 weeks. A range that holds only a weekend
        // gives 0.
        return (int)Math.Ceiling(schoolDays / 5.0);
    }

    /// <summary>
    /// Returns the current school week number (1-based) based on weekday count from start, capped at maxWeeks.
    /// </summary>
    public static int CalculateCurrentSchoolWeek(DateTime startDate, DateTime currentDate, int maxWeeks)
    {
        // Before the start date, or with no weeks, the result is 0.
        if (currentDate.Date < startDate.Date || maxWeeks <= 0)
        {
            return 0;
        }

        var schoolDays = 0;
        for (var day = startDate.Date; day <= currentDate.Date; day = day.AddDays(1))
        {
            if (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday)
            {
                schoolDays++;
            }
        }

        // Example: starting on a Monday with today being the Tuesday of the following week gives 7
        // weekdays, and 1.4 rounds up to week 2. Max keeps the result at 1 or more when the term
        // starts on a weekend and no weekday has passed yet, and Min holds it at maxWeeks once the
        // term's weekdays run out.
        return Math.Min(maxWeeks, Math.Max(1, (int)Math.Ceiling(schoolDays / 5.0)));
    }

    public static bool ColumnExists(SqliteConnection connection, string tableName, string columnName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info(@table)";
        command.Parameters.AddWithValue("@table", tableName);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The comparison ignores case, as SQLite does for column names.
            if (string.Equals(reader["name"].ToString(), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ensures the database folder exists in LocalApplicationData, copying the file from the app directory or working directory if needed.
    /// </summary>
    private static void EnsureDatabaseLocation()
    {
        // This creates the GaldeRio folder when needed and does nothing when the folder already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);

        // An existing file is never overwritten, so a bundled copy only seeds the first run.
        if (File.Exists(DatabasePath))
        {
            return;
        }

        // The application's base folder is tried before the working directory. The first match is
        // copied and the search stops, and when neither exists nothing is copied.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, DatabaseFileName),
            Path.Combine(Environment.CurrentDirectory, DatabaseFileName)
        };

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                File.Copy(candidate, DatabasePath);
                return;
            }
        }
    }

    /// <summary>
    /// Creates all database tables if they don't already exist.
    /// </summary>
    private static void CreateTables(SqliteConnection connection)
    {
        // EntryGroup defaults to Existing, and the enrollment cycle columns default to literal
        // values. PromoteNewStudentsForCycle reads EnrollmentAcademicYear and EnrollmentTerm to
        // decide which New students to move.
        ExecuteNonQuery(connection,
            """
                CREATE TABLE IF NOT EXISTS Students (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    FirstName TEXT NOT NULL,
                    MiddleName TEXT,
                    LastName TEXT NOT NULL,
                    DOB TEXT NOT NULL,
                    Gender TEXT NOT NULL,
                    StudentGroup TEXT NOT NULL,
                    EntryGroup TEXT NOT NULL DEFAULT 'Existing',
                    EnrollmentAcademicYear TEXT NOT NULL DEFAULT '2026-2027',
                    EnrollmentTerm TEXT NOT NULL DEFAULT 'First-Term',
                    Age INTEGER,
                    Department TEXT NOT NULL,
                    ClassLevel TEXT NOT NULL,
                    Address TEXT NOT NULL,
                    FatherName TEXT NOT NULL,
                    FatherPhone TEXT NOT NULL,
                    MotherName TEXT NOT NULL,
                    MotherPhone TEXT NOT NULL,
                    SpecialConditions TEXT
                )
                """);

        // BaseSalary holds the REAL amount, and BaseSalaryPesewas holds the same amount times 100
        // as an integer. BackfillMoneyColumns fills the second column from the first.
        ExecuteNonQuery(connection,
            """
                CREATE TABLE IF NOT EXISTS Staff (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    FirstName TEXT NOT NULL,
                    LastName TEXT NOT NULL,
                    Phone TEXT NOT NULL,
                    Category TEXT NOT NULL,
                    BaseSalary REAL NOT NULL DEFAULT 0,
                    BaseSalaryPesewas INTEGER NOT NULL DEFAULT 0,
                    HireDate TEXT NOT NULL,
                    Section TEXT,
                    Subjects TEXT,
                    AssignedClasses TEXT NOT NULL DEFAULT ''
                )
                """);

        // This key-value table is read by GetSetting. Its UNIQUE SettingKey is the target of the
        // ON CONFLICT clauses in SaveSetting and SeedDefaultSettings.
        ExecuteNonQuery(connection,
            """
                CREATE TABLE IF NOT EXISTS SystemSettings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    SettingKey TEXT NOT NULL UNIQUE,
                    SettingValue TEXT NOT NULL
                )
                """);

        // CreateIndexes makes rows unique on year, term, category, department, bill type, class
        // level and bill name.
        ExecuteNonQuery(connection,
            """
                CREATE TABLE IF NOT EXISTS TermBills (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    AcademicYear TEXT NOT NULL DEFAULT '2026-2027',
                    Term TEXT NOT NULL,
                    Category TEXT NOT NULL,
                    Department TEXT NOT NULL DEFAULT 'All',
                    BillType TEXT NOT NULL DEFAULT 'Tuition / Main Fee',
                    ClassLevel TEXT NOT NULL DEFAULT 'All',
                    BillName TEXT NOT NULL DEFAULT '',
                    Amount REAL NOT NULL DEFAULT 0,
                    AmountPesewas INTEGER NOT NULL DEFAULT 0
                )
                """);

        // Payments declares no foreign key to Students. Once Initialize has run, triggers reject
        // every UPDATE and DELETE on this table.
        ExecuteNonQuery(connection,
            """
                CREATE TABLE IF NOT EXISTS Payments (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StudentId INTEGER NOT NULL,
                    FeeType TEXT NOT NULL,
                    Amount REAL NOT NULL DEFAULT 0,
                    AmountPesewas INTEGER NOT NULL DEFAULT 0,
                    PaymentDate TEXT NOT NULL,
                    Term TEXT NOT NULL DEFAULT 'First-Term',
                    AcademicYear TEXT NOT NULL DEFAULT '2026-2027'
                )
                """);

        // CreateIndexes makes rows unique per student, date, term and year.
        ExecuteNonQuery(connection,
            """
                CREATE TABLE IF NOT EXISTS Attendance (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StudentId INTEGER NOT NULL,
                    Date TEXT NOT NULL,
                    Status TEXT NOT NULL,
                    Term TEXT NOT NULL,
                    AcademicYear TEXT NOT NULL
                )
                """);

        // A unique index allows one row per staff member and month key, and all amounts are
        // integer pesewas.
        ExecuteNonQuery(connection,
            """
                CREATE TABLE IF NOT EXISTS StaffSalaryAdjustments (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StaffId INTEGER NOT NULL,
                    MonthKey TEXT NOT NULL,
                    TaxPesewas INTEGER NOT NULL DEFAULT 0,
                    LoanPesewas INTEGER NOT NULL DEFAULT 0,
                    SanctionPesewas INTEGER NOT NULL DEFAULT 0,
                    OverTimePesewas INTEGER NOT NULL DEFAULT 0,
                    RefundPesewas INTEGER NOT NULL DEFAULT 0,
                    AllowancePesewas INTEGER NOT NULL DEFAULT 0,
                    BonusPesewas INTEGER NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL
                )
                """);

        ExecuteNonQuery(connection,
            """
                CREATE TABLE IF NOT EXISTS StaffSalaryPayments (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StaffId INTEGER NOT NULL,
                    MonthKey TEXT NOT NULL,
                    BaseSalaryPesewas INTEGER NOT NULL DEFAULT 0,
                    DeductionsPesewas INTEGER NOT NULL DEFAULT 0,
                    AdditionsPesewas INTEGER NOT NULL DEFAULT 0,
                    NetSalaryPesewas INTEGER NOT NULL DEFAULT 0,
                    PaidAt TEXT NOT NULL
                )
                """);

        // Username is unique. Every Initialize blanks PasswordText, and the seeded user is written
        // with an empty value.
        ExecuteNonQuery(connection,
            """
                CREATE TABLE IF NOT EXISTS Users (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Username TEXT NOT NULL UNIQUE,
                    FullName TEXT NOT NULL,
                    PasswordHash TEXT NOT NULL,
                    PasswordText TEXT NOT NULL DEFAULT '',
                    MustChangePassword INTEGER NOT NULL DEFAULT 0,
                    Role TEXT NOT NULL,
                    StaffId INTEGER,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    CreatedAt TEXT NOT NULL
                )
                """);

        // A unique index allows one row per student, subject, term and year.
        ExecuteNonQuery(connection,
            """
                CREATE TABLE IF NOT EXISTS SbaScores (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StudentId INTEGER NOT NULL,
                    AcademicYear TEXT NOT NULL,
                    Term TEXT NOT NULL,
                    ClassLevel TEXT NOT NULL,
                    Subject TEXT NOT NULL,
                    ClassTest1 REAL NOT NULL DEFAULT 0,
                    ClassTest2 REAL NOT NULL DEFAULT 0,
                    ClassTest3 REAL NOT NULL DEFAULT 0,
                    ClassTest4 REAL NOT NULL DEFAULT 0,
                    MidTerm REAL NOT NULL DEFAULT 0,
                    HomeProject REAL NOT NULL DEFAULT 0,
                    SubTotal REAL NOT NULL DEFAULT 0,
                    ClassScore REAL NOT NULL DEFAULT 0,
                    ExamMark REAL NOT NULL DEFAULT 0,
                    ExamScore REAL NOT NULL DEFAULT 0,
                    TotalScore REAL NOT NULL DEFAULT 0,
                    Grade TEXT NOT NULL DEFAULT '',
                    Remark TEXT NOT NULL DEFAULT '',
                    SubjectPosition INTEGER NOT NULL DEFAULT 0,
                    UpdatedAt TEXT NOT NULL
                )
                """);

        // A unique index allows one row per student, term and year.
        ExecuteNonQuery(connection,
            """
                CREATE TABLE IF NOT EXISTS TerminalReportComments (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StudentId INTEGER NOT NULL,
                    AcademicYear TEXT NOT NULL,
                    Term TEXT NOT NULL,
                    Conduct TEXT NOT NULL DEFAULT '',
                    Attitude TEXT NOT NULL DEFAULT '',
                    Interest TEXT NOT NULL DEFAULT '',
                    ClassTeacherRemarks TEXT NOT NULL DEFAULT '',
                    PromoteTo TEXT NOT NULL DEFAULT '',
                    UpdatedAt TEXT NOT NULL
                )
                """);
    }

    /// <summary>
    /// Adds missing columns to existing tables (e.g. BaseSalaryPesewas, SubjectPosition) for older databases.
    /// </summary>
    private static void UpgradeTables(SqliteConnection connection)
    {
        // Each NOT NULL definition carries a DEFAULT, which SQLite requires when adding a NOT NULL
        // column to a table that may already hold rows.
        AddColumnIfMissing(connection, "Staff", "Section", "TEXT");
        AddColumnIfMissing(connection, "Staff", "Subjects", "TEXT");
        AddColumnIfMissing(connection, "Staff", "BaseSalaryPesewas", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(connection, "Staff", "AssignedClasses", "TEXT NOT NULL DEFAULT ''");

        AddColumnIfMissing(connection, "Students", "EnrollmentAcademicYear", $"TEXT NOT NULL DEFAULT '{DefaultAcademicYear}'");
        AddColumnIfMissing(connection, "Students", "EnrollmentTerm", $"TEXT NOT NULL DEFAULT '{DefaultTerm}'");
        AddColumnIfMissing(connection, "Students", "EntryGroup", "TEXT NOT NULL DEFAULT 'Existing'");
        // This copies New into EntryGroup for rows that received the Existing default when the
        // column was added but are still New. EntryGroup then keeps the entry group after
        // promotion changes StudentGroup, while rows promoted before the column existed keep
        // Existing.
        ExecuteNonQuery(connection,
            """
            UPDATE Students
            SET EntryGroup = StudentGroup
            WHERE EntryGroup = 'Existing' AND StudentGroup = 'New'
            """);
        AddColumnIfMissing(connection, "TermBills", "AcademicYear", $"TEXT NOT NULL DEFAULT '{DefaultAcademicYear}'");
        AddColumnIfMissing(connection, "TermBills", "Department", "TEXT NOT NULL DEFAULT 'All'");
        AddColumnIfMissing(connection, "TermBills", "BillType", "TEXT NOT NULL DEFAULT 'Tuition / Main Fee'");
        AddColumnIfMissing(connection, "TermBills", "ClassLevel", "TEXT NOT NULL DEFAULT 'All'");
        AddColumnIfMissing(connection, "TermBills", "BillName", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "TermBills", "Amount", "REAL NOT NULL DEFAULT 0");
        AddColumnIfMissing(connection, "TermBills", "AmountPesewas", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(connection, "Payments", "Term", $"TEXT NOT NULL DEFAULT '{DefaultTerm}'");
        AddColumnIfMissing(connection, "Payments", "AcademicYear", $"TEXT NOT NULL DEFAULT '{DefaultAcademicYear}'");
        AddColumnIfMissing(connection, "Payments", "Amount", "REAL NOT NULL DEFAULT 0");
        AddColumnIfMissing(connection, "Payments", "AmountPesewas", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(connection, "Users", "PasswordText", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "Users", "MustChangePassword", "INTEGER NOT NULL DEFAULT 0");
        // This runs on every Initialize and blanks any non-empty PasswordText, leaving only
        // PasswordHash filled.
        ExecuteNonQuery(connection, "UPDATE Users SET PasswordText = '' WHERE PasswordText IS NOT NULL AND PasswordText <> ''");
        AddColumnIfMissing(connection, "SbaScores", "SubjectPosition", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(connection, "TerminalReportComments", "Conduct", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "TerminalReportComments", "Attitude", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "TerminalReportComments", "Interest", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "TerminalReportComments", "ClassTeacherRemarks", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "TerminalReportComments", "PromoteTo", "TEXT NOT NULL DEFAULT ''");
    }

    /// <summary>
    /// Backfills the AmountPesewas columns from their REAL Amount counterparts for rows where Pesewas is still zero.
    /// </summary>
    private static void BackfillMoneyColumns(SqliteConnection connection)
    {
        // Example: an Amount of 12.5 becomes ROUND(1250.0) = 1250. The WHERE clause skips rows
        // that already hold a pesewas value, so repeated runs never overwrite one, and a zero or
        // negative Amount leaves the column at 0.
        ExecuteNonQuery(connection,
            """
            UPDATE TermBills
            SET AmountPesewas = CAST(ROUND(Amount * 100) AS INTEGER)
            WHERE AmountPesewas = 0 AND Amount > 0
            """);

        // This UPDATE on Payments is why Initialize drops the no-update trigger before calling
        // this method.
        ExecuteNonQuery(connection,
            """
            UPDATE Payments
            SET AmountPesewas = CAST(ROUND(Amount * 100) AS INTEGER)
            WHERE AmountPesewas = 0 AND Amount > 0
            """);

        ExecuteNonQuery(connection,
            """
            UPDATE Staff
            SET BaseSalaryPesewas = CAST(ROUND(BaseSalary * 100) AS INTEGER)
            WHERE BaseSalaryPesewas = 0 AND BaseSalary > 0
            """);
    }

    /// <summary>
    /// Creates unique and non-unique indexes on TermBills, Attendance, Payments, Students, and SBA/salary tables.
    /// </summary>
    private static void CreateIndexes(SqliteConnection connection)
    {
        // Remove duplicate bill rows, keeping the latest entry for each unique cycle/detail combination.
        ExecuteNonQuery(connection,
            """
                DELETE FROM TermBills
                WHERE Id NOT IN (
                    SELECT MAX(Id)
                    FROM TermBills
                    GROUP BY AcademicYear, Term, Category, Department, BillType, ClassLevel, BillName
                )
                """);

        // Remove duplicate attendance rows, keeping the latest entry for each student/date/cycle combination.
        ExecuteNonQuery(connection,
            """
                DELETE FROM Attendance
                WHERE Id NOT IN (
                    SELECT MAX(Id)
                    FROM Attendance
                    GROUP BY StudentId, Date, Term, AcademicYear
                )
                """);

        // UX_TermBills_Cycle is dropped if present, so only UX_TermBills_CycleDetail constrains
        // TermBills. The duplicate deletes above must come first, or CREATE UNIQUE INDEX fails on
        // the repeated rows.
        ExecuteNonQuery(connection, "DROP INDEX IF EXISTS UX_TermBills_Cycle");
        ExecuteNonQuery(connection, "CREATE UNIQUE INDEX IF NOT EXISTS UX_TermBills_CycleDetail ON TermBills (AcademicYear, Term, Category, Department, BillType, ClassLevel, BillName)");
        ExecuteNonQuery(connection, "CREATE UNIQUE INDEX IF NOT EXISTS UX_Attendance_StudentDateCycle ON Attendance (StudentId, Date, Term, AcademicYear)");
        // These are plain lookup indexes by student and cycle, by class level and by enrollment
        // cycle, and they enforce nothing.
        ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS IX_Payments_StudentCycle ON Payments (StudentId, AcademicYear, Term)");
        ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS IX_Students_ClassLevel ON Students (ClassLevel)");
        ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS IX_Students_EnrollmentCycle ON Students (EnrollmentAcademicYear, EnrollmentTerm)");
        // No delete step precedes this and the three unique indexes after it, so any existing pair
        // of rows sharing a key makes the CREATE statement throw out of Initialize.
        ExecuteNonQuery(connection, "CREATE UNIQUE INDEX IF NOT EXISTS UX_StaffSalaryAdjustments_Month ON StaffSalaryAdjustments (StaffId, MonthKey)");
        ExecuteNonQuery(connection, "CREATE UNIQUE INDEX IF NOT EXISTS UX_StaffSalaryPayments_Month ON StaffSalaryPayments (StaffId, MonthKey)");
        ExecuteNonQuery(connection, "CREATE UNIQUE INDEX IF NOT EXISTS UX_SbaScores_StudentSubjectCycle ON SbaScores (StudentId, AcademicYear, Term, Subject)");
        ExecuteNonQuery(connection, "CREATE UNIQUE INDEX IF NOT EXISTS UX_TerminalReportComments_StudentCycle ON TerminalReportComments (StudentId, AcademicYear, Term)");
    }
    /// <summary>
    /// Drops the database triggers that prevent UPDATE and DELETE operations on the Payments table.
    /// </summary>
    public static void DisablePaymentProtectionTriggers(SqliteConnection connection)
    {
        // IF EXISTS lets this run even when the triggers are already gone. Until
        // EnablePaymentProtectionTriggers runs again, UPDATE and DELETE on Payments succeed.
        ExecuteNonQuery(connection, "DROP TRIGGER IF EXISTS TRG_Payments_NoUpdate");
        ExecuteNonQuery(connection, "DROP TRIGGER IF EXISTS TRG_Payments_NoDelete");
    }

    public static void EnablePaymentProtectionTriggers(SqliteConnection connection)
    {
        // RAISE(ABORT) cancels the offending statement and undoes its changes, and
        // Microsoft.Data.Sqlite reports it as a SqliteException carrying the message. IF NOT
        // EXISTS leaves an existing trigger unchanged.
        ExecuteNonQuery(connection,
            """
                CREATE TRIGGER IF NOT EXISTS TRG_Payments_NoUpdate
                BEFORE UPDATE ON Payments
                BEGIN
                    SELECT RAISE(ABORT, 'Saved payments cannot be edited.');
                END
                """);

        ExecuteNonQuery(connection,
            """
                CREATE TRIGGER IF NOT EXISTS TRG_Payments_NoDelete
                BEFORE DELETE ON Payments
                BEGIN
                    SELECT RAISE(ABORT, 'Saved payments cannot be deleted.');
                END
                """);
    }

    /// <summary>
    /// Inserts any missing default academic cycle settings and an initial admin user if no active user exists.
    /// </summary>
    private static void SeedDefaultSettings(SqliteConnection connection)
    {
        // DO NOTHING keeps any value already saved, so seeding only fills in missing keys and
        // never resets the active cycle.
        var defaults = new Dictionary<string, string>
        {
            ["ActiveYear"] = DefaultAcademicYear,
            ["ActiveTerm"] = DefaultTerm
        };

        foreach (var item in defaults)
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                INSERT INTO SystemSettings (SettingKey, SettingValue)
                VALUES (@key, @value)
                ON CONFLICT(SettingKey) DO NOTHING
                """;
            command.Parameters.AddWithValue("@key", item.Key);
            command.Parameters.AddWithValue("@value", item.Value);
            command.ExecuteNonQuery();
        }

        using var adminCommand = connection.CreateCommand();
        // The insert happens only when no user has IsActive = 1, so deactivating every user makes
        // the next Initialize add this account again. If an inactive user already holds the admin
        // username, the UNIQUE constraint makes the insert fail and Initialize throws.
        adminCommand.CommandText =
            """
            INSERT INTO Users (Username, FullName, PasswordHash, PasswordText, MustChangePassword, Role, IsActive, CreatedAt)
            SELECT @username, @fullName, @passwordHash, '', 1, @role, 1, @createdAt
            WHERE NOT EXISTS (SELECT 1 FROM Users WHERE IsActive = 1)
            """;
        adminCommand.Parameters.AddWithValue("@username", "admin");
        adminCommand.Parameters.AddWithValue("@fullName", "System Administrator");
        // Only the result of AuthService.HashPassword is stored, PasswordText stays empty and
        // MustChangePassword is 1, so the seeded password must be changed at the first sign-in.
        adminCommand.Parameters.AddWithValue("@passwordHash", AuthService.HashPassword("admin123"));
        adminCommand.Parameters.AddWithValue("@role", "System Admin");
        // The round-trip O format keeps the local offset in CreatedAt.
        adminCommand.Parameters.AddWithValue("@createdAt", DateTimeOffset.Now.ToString("O"));
        adminCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Executes an ALTER TABLE ADD COLUMN statement only if the column does not already exist.
    /// </summary>
    private static void AddColumnIfMissing(SqliteConnection connection, string tableName, string columnName, string columnDefinition)
    {
        // tableName, columnName and columnDefinition are spliced into the SQL text, and the only
        // caller, UpgradeTables, passes fixed values.
        if (ColumnExists(connection, tableName, columnName))
        {
            return;
        }

        ExecuteNonQuery(connection, $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition}");
    }

    /// <summary>
    /// Executes a non-query SQL command against the given connection.
    /// </summary>
    private static void ExecuteNonQuery(SqliteConnection connection, string sql)
    {
        // This binds no parameters, so every caller passes complete SQL text.
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Changes eligible New students to Existing when their enrollment cycle starts before the active cycle.
    /// </summary>
    private static void PromoteNewStudentsForCycle(AcademicCycle activeCycle)
    {
        using var connection = OpenConnection();
        using var selectCommand = connection.CreateCommand();
        selectCommand.CommandText =
            """
            SELECT Id, EnrollmentAcademicYear, EnrollmentTerm
            FROM Students
            WHERE StudentGroup = 'New'
            """;

        // IDs are collected first, and the updates run only after the reader is disposed, so no
        // write happens while the SELECT is still reading Students.
        var promoteIds = new List<int>();
        using (var reader = selectCommand.ExecuteReader())
        {
            while (reader.Read())
            {
                var year = reader["EnrollmentAcademicYear"].ToString()!;
                var term = reader["EnrollmentTerm"].ToString()!;
                // Only students for which AcademicCalendar.IsBefore returns true for their
                // enrollment year and term are queued.
                if (AcademicCalendar.IsBefore(year, term, activeCycle))
                {
                    promoteIds.Add(Convert.ToInt32(reader["Id"]));
                }
            }
        }

        foreach (var id in promoteIds)
        {
            using var updateCommand = connection.CreateCommand();
            // Each ID gets its own statement with no enclosing transaction. EntryGroup is left as
            // it is, so it still records New.
            updateCommand.CommandText = "UPDATE Students SET StudentGroup = 'Existing' WHERE Id = @id";
            updateCommand.Parameters.AddWithValue("@id", id);
            updateCommand.ExecuteNonQuery();
        }
    }
}
