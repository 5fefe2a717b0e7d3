/*
 * Finds and removes duplicate students in SQLite by comparing normalised keys built from whichever
 * fields the caller selects. BuildMatchColumns turns the criteria into key column names, which are
 * spliced into a shared normalized CTE for grouping. FindDuplicateStudents lists every member of
 * each group, while DeleteDuplicateCopies keeps the lowest Id per group and deletes the rest. All
 * deletions go through DeleteStudentIds inside one transaction, removing attendance and payments
 * before the student. Each delete path calls DisablePaymentProtectionTriggers first and
 * EnablePaymentProtectionTriggers in a finally block.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace GaldeRio.Services;

/// <summary>
/// Errors has no setter and starts empty, so callers append messages rather than replace the list.
/// </summary>
public sealed class StudentImportResult
{
    public int ImportedCount { get; set; }
    public int SkippedCount { get; set; }
    public List<string> Errors { get; } = [];
}

public static class StudentMaintenanceService
{
    public static List<DuplicateStudentItem> FindDuplicateStudents(DuplicateMatchCriteria criteria)
    {
        // With no criteria, the GROUP BY and join clauses would be empty and the SQL invalid, so
        // this case is rejected up front.
        if (criteria == null || !criteria.HasAnySelection())
        {
            throw new InvalidOperationException("Select at least one duplicate matching criterion.");
        }

        var duplicates = new List<DuplicateStudentItem>();
        // Example with first and last name selected: row is 'FirstNameKey, LastNameKey', sameAll
        // is 'd.FirstNameKey = n.FirstNameKey AND d.LastNameKey = n.LastNameKey', and duplicateKey
        // joins both keys with ' | ' between them.
        var matchColumns = BuildMatchColumns(criteria);
        var row = string.Join(", ", matchColumns);
        var sameAll = string.Join(" AND ", matchColumns.ConvertAll(column => $"d.{column} = n.{column}"));
        var duplicateKey = string.Join(" || ' | ' || ", matchColumns.ConvertAll(column => $"n.{column}"));

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        // Names are compared lower-cased and trimmed and DOB only trimmed. Parent keys join the
        // lowered name and the phone stripped of spaces, dashes and plus signs, so 'Ama ' with
        // '024-555' matches 'ama' with '024555'. duplicate_groups keeps key combinations seen more
        // than once, and the join back lists every student in them, ordered by name, DOB and Id.
        command.CommandText = $"""
                    WITH normalized AS (
                        SELECT
                            Id,
                            lower(trim(FirstName)) AS FirstNameKey,
                            lower(trim(LastName)) AS LastNameKey,
                            trim(DOB) AS DobKey,
                            lower(trim(FatherName)) || ':' || replace(replace(replace(trim(FatherPhone), ' ', ''), '-', ''), '+', '') AS FatherKey,
                            lower(trim(MotherName)) || ':' || replace(replace(replace(trim(MotherPhone), ' ', ''), '-', ''), '+', '') AS MotherKey
                        FROM Students
                    ),
                    duplicate_groups AS (
                        SELECT {row}
                        FROM normalized
                        GROUP BY {row}
                        HAVING COUNT(*) > 1
                    )
                    SELECT
                        s.Id,
                        s.FirstName,
                        s.MiddleName,
                        s.LastName,
                        s.DOB,
                        s.Gender,
                        s.ClassLevel,
                        s.StudentGroup,
                        s.FatherName,
                        s.FatherPhone,
                        s.MotherName,
                        s.MotherPhone,
                        {duplicateKey} AS DuplicateKey
                    FROM Students s
                    INNER JOIN normalized n ON n.Id = s.Id
                    INNER JOIN duplicate_groups d ON {sameAll}
                    ORDER BY s.LastName, s.FirstName, s.DOB, s.Id
                    """;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            duplicates.Add(ReadDuplicateStudent(reader));
        }

        // Empty when no key combination occurs more than once.
        return duplicates;
    }

    public static int DeleteDuplicateCopies(DuplicateMatchCriteria criteria)
    {
        if (criteria == null || !criteria.HasAnySelection())
        {
            throw new InvalidOperationException("Select at least one duplicate matching criterion.");
        }

        var matchColumns = BuildMatchColumns(criteria);
        var row = string.Join(", ", matchColumns);
        var sameAll = string.Join(" AND ", matchColumns.ConvertAll(column => $"groupMember.{column} = n.{column}"));

        using var connection = DatabaseService.OpenConnection();
        // Called before the transaction begins and paired with the call in finally, so the enable
        // step runs whether the delete commits, rolls back or throws.
        DatabaseService.DisablePaymentProtectionTriggers(connection);
        using var transaction = connection.BeginTransaction();
        try
        {
            var studentIds = new List<int>();
            using (var findCommand = connection.CreateCommand())
            {
                findCommand.Transaction = transaction;
                // Keeps MIN(Id) of each group and selects every other row that shares all selected
                // keys with a different row. With Ids 4, 9 and 12 matching, 4 stays, 9 and 12 are
                // deleted, and 2 is returned.
                findCommand.CommandText = $"""
                                WITH normalized AS (
                                    SELECT
                                        Id,
                                        lower(trim(FirstName)) AS FirstNameKey,
                                        lower(trim(LastName)) AS LastNameKey,
                                        trim(DOB) AS DobKey,
                                        lower(trim(FatherName)) || ':' || replace(replace(replace(trim(FatherPhone), ' ', ''), '-', ''), '+', '') AS FatherKey,
                                        lower(trim(MotherName)) || ':' || replace(replace(replace(trim(MotherPhone), ' ', ''), '-', ''), '+', '') AS MotherKey
                                    FROM Students
                                )
                                SELECT n.Id
                                FROM normalized n
                                WHERE n.Id NOT IN (
                                    SELECT MIN(Id)
                                    FROM normalized
                                    GROUP BY {row}
                                )
                                AND EXISTS (
                                    SELECT 1
                                    FROM normalized groupMember
                                    WHERE {sameAll}
                                      AND groupMember.Id <> n.Id
                                )
                                """;

                using var reader = findCommand.ExecuteReader();
                while (reader.Read())
                {
                    studentIds.Add(Convert.ToInt32(reader["Id"]));
                }
            }

            // Ids are collected in full and the reader closed before deleting, since the deletes
            // run on the same connection.
            DeleteStudentIds(connection, transaction, studentIds);
            transaction.Commit();
            return studentIds.Count;
        }
        catch
        {
            // Rollback undoes any rows already deleted, then the original exception is rethrown to
            // the caller.
            transaction.Rollback();
            throw;
        }
        finally
        {
            DatabaseService.EnablePaymentProtectionTriggers(connection);
        }
    }

    public static int DeleteStudents(IEnumerable<int> studentIds)
    {
        // Copied once so the input is enumerated a single time. The count returned is the number
        // of ids passed in, including repeats and ids with no matching student.
        var ids = new List<int>(studentIds);
        if (ids.Count == 0)
        {
            return 0;
        }

        using var connection = DatabaseService.OpenConnection();
        DatabaseService.DisablePaymentProtectionTriggers(connection);
        using var transaction = connection.BeginTransaction();
        try
        {
            DeleteStudentIds(connection, transaction, ids);
            transaction.Commit();
            return ids.Count;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
        finally
        {
            DatabaseService.EnablePaymentProtectionTriggers(connection);
        }
    }

    public static void ClearStudentDatabase()
    {
        using var connection = DatabaseService.OpenConnection();
        DatabaseService.DisablePaymentProtectionTriggers(connection);
        using var transaction = connection.BeginTransaction();
        try
        {
            // Child tables are emptied before Students, the same order DeleteStudentIds uses for
            // each student. SBA marks and teacher comments go too, since the restarted ids would
            // otherwise hand them to the next students.
            Execute(connection, transaction, "DELETE FROM Attendance");
            Execute(connection, transaction, "DELETE FROM Payments");
            Execute(connection, transaction, "DELETE FROM SbaScores");
            Execute(connection, transaction, "DELETE FROM TerminalReportComments");
            Execute(connection, transaction, "DELETE FROM Students");
            // Removing these sqlite_sequence rows resets the AUTOINCREMENT counters, so new
            // students, payments and attendance records start numbering from 1 again.
            Execute(connection, transaction, "DELETE FROM sqlite_sequence WHERE name IN ('Students', 'Payments', 'Attendance')");
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
        finally
        {
            DatabaseService.EnablePaymentProtectionTriggers(connection);
        }
    }

    /// <summary>
    /// Deletes each student's rows in dependency order (attendance, then payments, then the
    /// student), so no remaining attendance or payment row refers to a removed student id.
    /// All-or-nothing behaviour comes from the caller's transaction.
    /// </summary>
    private static void DeleteStudentIds(SqliteConnection connection, SqliteTransaction transaction, IEnumerable<int> studentIds)
    {
        foreach (var studentId in studentIds)
        {
            using (var attendanceCommand = connection.CreateCommand())
            {
                attendanceCommand.Transaction = transaction;
                attendanceCommand.CommandText = "DELETE FROM Attendance WHERE StudentId = @studentId";
                attendanceCommand.Parameters.AddWithValue("@studentId", studentId);
                attendanceCommand.ExecuteNonQuery();
            }

            using (var paymentsCommand = connection.CreateCommand())
            {
                paymentsCommand.Transaction = transaction;
                paymentsCommand.CommandText = "DELETE FROM Payments WHERE StudentId = @studentId";
                paymentsCommand.Parameters.AddWithValue("@studentId", studentId);
                paymentsCommand.ExecuteNonQuery();
            }

            using var studentCommand = connection.CreateCommand();
            studentCommand.Transaction = transaction;
            studentCommand.CommandText = "DELETE FROM Students WHERE Id = @studentId";
            studentCommand.Parameters.AddWithValue("@studentId", studentId);
            studentCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Runs fixed SQL text without parameters inside the given transaction, which
    /// Microsoft.Data.Sqlite requires to be set while a transaction is open.
    /// </summary>
    private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// DuplicateKey is the joined normalised key, so rows with equal values belong to the same
    /// group. SQL NULL fields read back as empty strings, since DBNull converts to an empty string.
    /// </summary>
    private static DuplicateStudentItem ReadDuplicateStudent(SqliteDataReader reader)
    {
        return new DuplicateStudentItem
        {
            Id = Convert.ToInt32(reader["Id"]),
            DuplicateKey = reader["DuplicateKey"].ToString() ?? "",
            FirstName = reader["FirstName"].ToString() ?? "",
            MiddleName = reader["MiddleName"].ToString() ?? "",
            LastName = reader["LastName"].ToString() ?? "",
            DOB = reader["DOB"].ToString() ?? "",
            Gender = reader["Gender"].ToString() ?? "",
            ClassLevel = reader["ClassLevel"].ToString() ?? "",
            StudentGroup = reader["StudentGroup"].ToString() ?? "",
            FatherName = reader["FatherName"].ToString() ?? "",
            FatherPhone = reader["FatherPhone"].ToString() ?? "",
            MotherName = reader["MotherName"].ToString() ?? "",
            MotherPhone = reader["MotherPhone"].ToString() ?? ""
        };
    }

    /// <summary>
    /// Column order follows the checks below, not the order of the caller's choices, so the same
    /// selection always yields the same GROUP BY and key text. Only names from this fixed set are
    /// spliced into the SQL.
    /// </summary>
    private static List<string> BuildMatchColumns(DuplicateMatchCriteria criteria)
    {
        var columns = new List<string>();
        if (criteria.FirstName)
        {
            columns.Add("FirstNameKey");
        }

        if (criteria.LastName)
        {
            columns.Add("LastNameKey");
        }

        if (criteria.DateOfBirth)
        {
            columns.Add("DobKey");
        }

        if (criteria.Father)
        {
            columns.Add("FatherKey");
        }

        if (criteria.Mother)
        {
            columns.Add("MotherKey");
        }

        return columns;
    }
}
