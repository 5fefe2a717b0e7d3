/*
 * Stores per-staff monthly pay adjustments and records salary payments in SQLite, keyed by staff
 * id and month key. Adjustments are upserted as one row per staff member and month. GetAdjustment
 * and LoadAdjustment return an all-zero adjustment when none exists, so the payroll arithmetic
 * needs no null checks. PaySalaries first reads every staff member, then inside one transaction
 * loads each adjustment, computes net pay and upserts a payment row, returning the same objects it
 * wrote. All amounts are whole pesewas held in long, so sums stay exact.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace GaldeRio.Services;

/// <summary>
/// One staff member's adjustments for one month. The two totals are computed from the stored parts
/// on each read and are never persisted in this table.
/// </summary>
public sealed class StaffPayrollAdjustment
{
    public int StaffId { get; set; }
    public string MonthKey { get; set; }
    public long TaxPesewas { get; set; }
    public long LoanPesewas { get; set; }
    public long SanctionPesewas { get; set; }
    public long OverTimePesewas { get; set; }
    public long RefundPesewas { get; set; }
    public long AllowancePesewas { get; set; }
    public long BonusPesewas { get; set; }
    /// <summary>
    /// Example: tax 5000, loan 10000 and sanction 0 give 15000 pesewas deducted; the four addition
    /// fields below sum the same way.
    /// </summary>
    public long TotalDeductionsPesewas => TaxPesewas + LoanPesewas + SanctionPesewas;
    public long TotalAdditionsPesewas => OverTimePesewas + RefundPesewas + AllowancePesewas + BonusPesewas;
}

public static class StaffPayrollService
{
    public static StaffPayrollAdjustment GetAdjustment(int staffId, string monthKey)
    {
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
                    SELECT StaffId, MonthKey, TaxPesewas, LoanPesewas, SanctionPesewas, OverTimePesewas, RefundPesewas, AllowancePesewas, BonusPesewas
                    FROM StaffSalaryAdjustments
                    WHERE StaffId = @staffId AND MonthKey = @monthKey
                    """;
        command.Parameters.AddWithValue("@staffId", staffId);
        command.Parameters.AddWithValue("@monthKey", monthKey);

        using var reader = command.ExecuteReader();
        if (reader.Read())
        {
            return ReadAdjustment(reader);
        }

        // With no stored row there is nothing to adjust, so the returned object carries the
        // requested keys and zero amounts, and both totals are 0.
        return new StaffPayrollAdjustment { StaffId = staffId, MonthKey = monthKey };
    }

    public static void SaveAdjustment(StaffPayrollAdjustment adjustment)
    {
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        // In SQLite the ON CONFLICT target needs a unique constraint on (StaffId, MonthKey).
        // Saving the same staff member and month again replaces every amount rather than adding a
        // row.
        command.CommandText = """
                    INSERT INTO StaffSalaryAdjustments
                        (StaffId, MonthKey, TaxPesewas, LoanPesewas, SanctionPesewas, OverTimePesewas, RefundPesewas, AllowancePesewas, BonusPesewas, CreatedAt)
                    VALUES
                        (@staffId, @monthKey, @tax, @loan, @sanction, @overtime, @refund, @allowance, @bonus, @createdAt)
                    ON CONFLICT(StaffId, MonthKey)
                    DO UPDATE SET
                        TaxPesewas = excluded.TaxPesewas,
                        LoanPesewas = excluded.LoanPesewas,
                        SanctionPesewas = excluded.SanctionPesewas,
                        OverTimePesewas = excluded.OverTimePesewas,
                        RefundPesewas = excluded.RefundPesewas,
                        AllowancePesewas = excluded.AllowancePesewas,
                        BonusPesewas = excluded.BonusPesewas,
                        CreatedAt = excluded.CreatedAt
                    """;
        command.Parameters.AddWithValue("@staffId", adjustment.StaffId);
        command.Parameters.AddWithValue("@monthKey", adjustment.MonthKey);
        command.Parameters.AddWithValue("@tax", adjustment.TaxPesewas);
        command.Parameters.AddWithValue("@loan", adjustment.LoanPesewas);
        command.Parameters.AddWithValue("@sanction", adjustment.SanctionPesewas);
        command.Parameters.AddWithValue("@overtime", adjustment.OverTimePesewas);
        command.Parameters.AddWithValue("@refund", adjustment.RefundPesewas);
        command.Parameters.AddWithValue("@allowance", adjustment.AllowancePesewas);
        command.Parameters.AddWithValue("@bonus", adjustment.BonusPesewas);
        // Overwritten on every save, so after an update CreatedAt holds the latest save time, not
        // the first, in round-trip ISO 8601 form.
        command.Parameters.AddWithValue("@createdAt", DateTimeOffset.Now.ToString("O"));
        command.ExecuteNonQuery();
    }

    public static void AssignClasses(int staffId, string assignedClasses)
    {
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE Staff SET AssignedClasses = @assignedClasses WHERE Id = @staffId";
        // Null is stored as an empty string. An unknown staff id updates no rows and raises no
        // error.
        command.Parameters.AddWithValue("@assignedClasses", assignedClasses ?? "");
        command.Parameters.AddWithValue("@staffId", staffId);
        command.ExecuteNonQuery();
    }

    public static List<SalaryPaymentResult> PaySalaries(string monthKey)
    {
        var results = new List<SalaryPaymentResult>();
        using var connection = DatabaseService.OpenConnection();

        var staffRows = new List<SalaryPaymentResult>();
        // All staff rows are read and the reader disposed before the transaction starts, so this
        // untransacted read is finished before any insert runs.
        using (var staffCommand = connection.CreateCommand())
        {
            staffCommand.CommandText = """
                        SELECT Id, FirstName, LastName, Phone, BaseSalaryPesewas
                        FROM Staff
                        ORDER BY LastName, FirstName
                        """;
            using var staffReader = staffCommand.ExecuteReader();
            while (staffReader.Read())
            {
                staffRows.Add(new SalaryPaymentResult
                {
                    StaffId = Convert.ToInt32(staffReader["Id"]),
                    StaffName = $"{staffReader["FirstName"]} {staffReader["LastName"]}",
                    Phone = staffReader["Phone"].ToString() ?? "",
                    MonthKey = monthKey,
                    BaseSalaryPesewas = Convert.ToInt64(staffReader["BaseSalaryPesewas"])
                });
            }
        }

        // Every payment row is written under this transaction. If any insert throws, Commit is
        // never reached and disposing the transaction rolls it back, so a month is recorded for
        // all staff or for none.
        using var transaction = connection.BeginTransaction();
        foreach (var staff in staffRows)
        {
            // Uses the transaction-aware loader because Microsoft.Data.Sqlite rejects a command on
            // a connection with an open transaction unless the command's Transaction is set.
            var adjustment = LoadAdjustment(connection, transaction, staff.StaffId, monthKey);
            staff.DeductionsPesewas = adjustment.TotalDeductionsPesewas;
            staff.AdditionsPesewas = adjustment.TotalAdditionsPesewas;
            // Floored at zero: base 150000, deductions 20000 and additions 5000 give 135000, while
            // base 100000 with 130000 deducted gives 0 rather than -30000.
            staff.NetSalaryPesewas = Math.Max(0, staff.BaseSalaryPesewas - staff.DeductionsPesewas + staff.AdditionsPesewas);
            // Stamped per staff member, so times differ slightly within one run.
            staff.PaidAt = DateTimeOffset.Now.ToString("O");

            using var insertCommand = connection.CreateCommand();
            insertCommand.Transaction = transaction;
            // Running payroll twice for the same month overwrites that month's payment row with
            // fresh figures and a new PaidAt instead of adding a second payment.
            insertCommand.CommandText = """
                                INSERT INTO StaffSalaryPayments
                                    (StaffId, MonthKey, BaseSalaryPesewas, DeductionsPesewas, AdditionsPesewas, NetSalaryPesewas, PaidAt)
                                VALUES
                                    (@staffId, @monthKey, @baseSalary, @deductions, @additions, @netSalary, @paidAt)
                                ON CONFLICT(StaffId, MonthKey)
                                DO UPDATE SET
                                    BaseSalaryPesewas = excluded.BaseSalaryPesewas,
                                    DeductionsPesewas = excluded.DeductionsPesewas,
                                    AdditionsPesewas = excluded.AdditionsPesewas,
                                    NetSalaryPesewas = excluded.NetSalaryPesewas,
                                    PaidAt = excluded.PaidAt
                                """;
            insertCommand.Parameters.AddWithValue("@staffId", staff.StaffId);
            insertCommand.Parameters.AddWithValue("@monthKey", staff.MonthKey);
            insertCommand.Parameters.AddWithValue("@baseSalary", staff.BaseSalaryPesewas);
            insertCommand.Parameters.AddWithValue("@deductions", staff.DeductionsPesewas);
            insertCommand.Parameters.AddWithValue("@additions", staff.AdditionsPesewas);
            insertCommand.Parameters.AddWithValue("@netSalary", staff.NetSalaryPesewas);
            insertCommand.Parameters.AddWithValue("@paidAt", staff.PaidAt);
            insertCommand.ExecuteNonQuery();

            results.Add(staff);
        }

        transaction.Commit();
        return results;
    }

    /// <summary>
    /// Same query as GetAdjustment, but on the caller's connection and transaction, so PaySalaries
    /// reads adjustments inside its own transaction.
    /// </summary>
    private static StaffPayrollAdjustment LoadAdjustment(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int staffId,
        string monthKey)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
                    SELECT StaffId, MonthKey, TaxPesewas, LoanPesewas, SanctionPesewas, OverTimePesewas, RefundPesewas, AllowancePesewas, BonusPesewas
                    FROM StaffSalaryAdjustments
                    WHERE StaffId = @staffId AND MonthKey = @monthKey
                    """;
        command.Parameters.AddWithValue("@staffId", staffId);
        command.Parameters.AddWithValue("@monthKey", monthKey);

        using var reader = command.ExecuteReader();
        if (reader.Read())
        {
            return ReadAdjustment(reader);
        }

        return new StaffPayrollAdjustment { StaffId = staffId, MonthKey = monthKey };
    }

    /// <summary>
    /// Column names must match the SELECT lists in GetAdjustment and LoadAdjustment, which both
    /// feed this reader.
    /// </summary>
    private static StaffPayrollAdjustment ReadAdjustment(SqliteDataReader reader)
    {
        return new StaffPayrollAdjustment
        {
            StaffId = Convert.ToInt32(reader["StaffId"]),
            MonthKey = reader["MonthKey"].ToString() ?? "",
            TaxPesewas = Convert.ToInt64(reader["TaxPesewas"]),
            LoanPesewas = Convert.ToInt64(reader["LoanPesewas"]),
            SanctionPesewas = Convert.ToInt64(reader["SanctionPesewas"]),
            OverTimePesewas = Convert.ToInt64(reader["OverTimePesewas"]),
            RefundPesewas = Convert.ToInt64(reader["RefundPesewas"]),
            AllowancePesewas = Convert.ToInt64(reader["AllowancePesewas"]),
            BonusPesewas = Convert.ToInt64(reader["BonusPesewas"])
        };
    }
}
