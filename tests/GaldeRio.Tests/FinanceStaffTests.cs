/*
 * Tests the finance and staff jobs through the services their windows call: term bills and fee
 * payments saved with the windows' own SQL, totals and history from FinanceService, payment edits
 * through PaymentMaintenanceService, the past-record reports and staff payroll. Each test uses its
 * own early academic year, whose bills are removed afterwards, or its own department and class, so
 * its bills never charge students of other tests.
 */
using System.Data;
using System.Xml.Linq;
using GaldeRio.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GaldeRio.Tests;

/// <summary>
/// Tests billing, payments, payroll and the past-record reports through the services and SQL the
/// finance and staff windows use. Amounts are pesewas written with a digit separator, so 500_00 is
/// 50000 pesewas, or GHS 500.00. Each test works in its own year from Years, or in a department and
/// class built from a new Guid, so no bill reaches another test's students. xUnit disposes the
/// class after each test, and Dispose then removes the TermBills of every year in Years, while
/// students, payments and staff stay.
/// </summary>
public sealed class FinanceStaffTests : IDisposable
{
    private static readonly string[] Years = ["1901-1902", "1902-1903", "1903-1904", "1904-1905", "1905-1906"];

    public void Dispose()
    {
        // One command and one parameter serve every year; only the parameter's value changes
        // between deletes.
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM TermBills WHERE AcademicYear = @year";
        var year = command.Parameters.Add("@year", SqliteType.Text);
        foreach (var value in Years)
        {
            year.Value = value;
            command.ExecuteNonQuery();
        }
    }

    [Fact]
    public void BillingAndPaymentViewsOfferTheNamesTheServicesRead()
    {
        // Walks up from the test output folder until it reaches the folder whose src holds
        // BillingWindow.xaml.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "BillingWindow.xaml"))) dir = dir.Parent!;
        // Finds a ComboBox by its Name attribute, matching local names so the XAML namespaces
        // don't matter, and lists the Content of its items in document order.
        List<string> Items(string file, string combo) => XDocument.Load(Path.Combine(dir.FullName, "src", file))
            .Descendants().Where(e => e.Name.LocalName == "ComboBox" && (string?)e.Attributes().FirstOrDefault(a => a.Name.LocalName == "Name") == combo)
            .Descendants().Select(e => (string)e.Attribute("Content")!).ToList();

        string[] terms = ["First-Term", "Second-Term", "Third-Term"];
        Assert.Equal(terms, Items("BillingWindow.xaml", "cmbTerm"));
        Assert.Equal(terms, Items("PaymentWindow.xaml", "cmbTerm"));
        Assert.Equal(["New Entrance Bill", "Existing Student Bill"], Items("BillingWindow.xaml", "cmbCategory"));
        // The department combo must list the catalog's keys in the same order.
        Assert.Equal(SchoolCatalog.Departments.Keys, Items("BillingWindow.xaml", "cmbDepartment"));
    }

    [Fact]
    public void NewEntrantAndExistingStudentAreChargedTheirOwnBills()
    {
        const string year = "1901-1902";
        // Five bills: a New Entrance Bill of 500 for "All", a term bill of 300, Books at 50 for
        // BASIC ONE and at 70 for BASIC TWO, and a Second-Term bill of 400.
        WindowRows.SaveBill(year, "First-Term", "All", 500_00, "New Entrance Bill", billName: "");
        WindowRows.SaveBill(year, "First-Term", "Lower Primary", 300_00);
        WindowRows.SaveBill(year, "First-Term", "Lower Primary", 50_00, billType: "Special Fee", classLevel: "BASIC ONE", billName: "Books");
        WindowRows.SaveBill(year, "First-Term", "Lower Primary", 70_00, billType: "Special Fee", classLevel: "BASIC TWO", billName: "Books");
        WindowRows.SaveBill(year, "Second-Term", "Lower Primary", 400_00);
        int newcomer = WindowRows.SaveStudent("Ama", "Finance", "Lower Primary", "BASIC ONE", "New", year, "First-Term");
        int existing = WindowRows.SaveStudent("Ama", "Finance", "Lower Primary", "BASIC ONE", "Existing", year, "First-Term");

        // The newcomer pays only the 500 entrance bill in First-Term. The existing pupil pays 300
        // plus BASIC ONE's 50 books, which is 350, and BASIC TWO's 70 is left out. By Second-Term
        // the newcomer's total is 900, the 500 plus the 400 bill.
        Assert.Equal(500_00, FinanceService.GetStudentTotals(newcomer, new AcademicCycle(year, "First-Term")).TotalBillPesewas);
        Assert.Equal(350_00, FinanceService.GetStudentTotals(existing, new AcademicCycle(year, "First-Term")).TotalBillPesewas);
        Assert.Equal(900_00, FinanceService.GetStudentTotals(newcomer, new AcademicCycle(year, "Second-Term")).TotalBillPesewas);
    }

    [Fact]
    public void BillsOfCyclesBeforeEnrolmentAreNotCharged_TotalsAgreeWithHistory()
    {
        var cycle = DatabaseService.GetAcademicCycle();
        // A department and a class named after new Guids carry no other test's bills.
        string department = "Dept " + Guid.NewGuid().ToString("N"), classLevel = "Class " + Guid.NewGuid().ToString("N");
        // The academic year before the current one, for a bill dated before the student enrolled.
        string lastYear = AcademicCalendar.FormatAcademicYear(AcademicCalendar.GetAcademicYearStart(cycle.Year) - 1);
        WindowRows.SaveBill(lastYear, "First-Term", department, 700_00);
        WindowRows.SaveBill(cycle.Year, cycle.Term, "All", 1200_00, "New Entrance Bill", classLevel: classLevel, billName: "");
        // No year or term is given, so the test relies on the student being enrolled in the
        // current cycle, which leaves last year's 700 bill uncharged.
        int student = WindowRows.SaveStudent("Esi", "Finance", department, classLevel, "New");
        WindowRows.SavePayment(student, 1500_00);

        var totals = FinanceService.GetStudentTotals(student, cycle);
        var last = FinanceService.GetStudentTermHistory(student, cycle).Last();

        // The 1200 bill less the 1500 paid gives a balance of -300, so an overpayment shows as a
        // negative balance, and the history's last row must agree with it.
        Assert.Equal((1200_00, -300_00), (totals.TotalBillPesewas, totals.BalancePesewas));
        Assert.Equal(totals.BalancePesewas, last.BalancePesewas);
    }

    [Fact]
    public void PaymentLowersBalanceAndShowsInHistoryAndDetails()
    {
        const string year = "1902-1903";
        WindowRows.SaveBill(year, "First-Term", "J.H.S", 1000_00);
        int student = WindowRows.SaveStudent("Ama", "Finance", "J.H.S", "BASIC 8", "Existing", year, "First-Term");
        var cycle = new AcademicCycle(year, "First-Term");

        // The bill is 1000 and the payment 400, which leaves 600 in totals, in the single history
        // row and in the details.
        WindowRows.SavePayment(student, 400_00, year, "First-Term");

        Assert.Equal(600_00, FinanceService.GetStudentTotals(student, cycle).BalancePesewas);
        var row = Assert.Single(FinanceService.GetStudentTermHistory(student, cycle));
        Assert.Equal((1000_00, 400_00, 600_00), (row.BillPesewas, row.PaidPesewas, row.BalancePesewas));
        var detail = Assert.Single(FinanceService.GetPaymentDetails(student, cycle));
        // A payment saved without a fee type is shown as School Fees.
        Assert.Equal(("School Fees", 400_00), (detail.FeeType, detail.AmountPesewas));
    }

    [Fact]
    public void AmountText_ReadsADotDecimalWhereTheDotGroupsThousands_AndRefusesTooLargeAmounts()
    {
        // The culture is changed for this process, so finally puts it back for the tests that
        // follow.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // Under de-DE a comma is the decimal mark, yet "12.50" is still read as 12.50, which
            // is 1250 pesewas. "1.250,75" reads the dot as a group mark, giving 125075.
            Assert.True(Money.TryParsePesewas("12.50", out var dotDecimal));
            Assert.True(Money.TryParsePesewas("1.250,75", out var grouped));
            Assert.Equal((1250L, 125075L), (dotDecimal, grouped));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }

        // Twenty and twenty-eight digits, counted in pesewas, go past the range of a long and are
        // refused.
        Assert.False(Money.TryParsePesewas("99999999999999999999", out _));
        Assert.False(Money.TryParsePesewas("9999999999999999999999999999", out _));
    }

    [Fact]
    public void MaintenanceUpdatesAndDeletesPaymentsAndRestoresTheTriggers()
    {
        int student = WindowRows.SaveStudent("Ama", "Finance", "Upper Primary", "BASIC FIVE", "Existing", "1903-1904", "First-Term");
        long first = WindowRows.SavePayment(student, 100_00, "1903-1904", "First-Term");
        long second = WindowRows.SavePayment(student, 20_00, "1903-1904", "First-Term", "Other");

        // The first payment becomes Other, 250, Second-Term, and the second payment is deleted, so
        // one row is left.
        PaymentMaintenanceService.UpdatePayment((int)first, "Other", 250_00, "1903-1904", "Second-Term");
        PaymentMaintenanceService.DeletePayment((int)second);

        var saved = Assert.Single(PaymentMaintenanceService.GetPayments(student));
        Assert.Equal(("Other", 250_00, "Second-Term"), (saved.FeeType, saved.AmountPesewas, saved.Term));
        // A plain UPDATE or DELETE on Payments must still throw once the maintenance calls have
        // finished, which shows the blocking triggers are back in place.
        Assert.Throws<SqliteException>(() => Execute($"UPDATE Payments SET AmountPesewas = 1 WHERE Id = {first}"));
        Assert.Throws<SqliteException>(() => Execute($"DELETE FROM Payments WHERE Id = {first}"));
    }

    [Fact]
    public void PastPaymentClassListAndBillingRecordsShowTheCyclesRows()
    {
        const string year = "1904-1905";
        var cycle = new AcademicCycle(year, "Second-Term");
        // The Second-Term bills are 200 plus the 15 Diapers fee for CRECHE, which makes 215 in the
        // billing record.
        WindowRows.SaveBill(year, "Second-Term", "Pre-School", 200_00);
        WindowRows.SaveBill(year, "Second-Term", "Pre-School", 15_00, billType: "Special Fee", classLevel: "CRECHE", billName: "Diapers");
        int enrolled = WindowRows.SaveStudent("Ama", "Finance", "Pre-School", "CRECHE", "Existing", year, "First-Term");
        // This student enrols in Third-Term, after the reported cycle, and its payment is made in
        // Third-Term.
        int later = WindowRows.SaveStudent("Ama", "Finance", "Pre-School", "CRECHE", "New", year, "Third-Term");
        WindowRows.SavePayment(enrolled, 120_00, year, "Second-Term");
        WindowRows.SavePayment(later, 99_00, year, "Third-Term");

        var payments = ReportService.PastPaymentRecords(cycle, "CRECHE");
        // Only the Second-Term payment of 120 is listed, formatted as "GHS 120.00".
        Assert.Equal("GHS 120.00", Assert.Single(payments.Data!.AsEnumerable()).Field<string>("Amount"));

        var ids = ReportService.PastClassList(cycle, "CRECHE").Data!.AsEnumerable().Select(r => r.Field<int>("Id")).ToList();
        Assert.Contains(enrolled, ids);
        Assert.DoesNotContain(later, ids);

        var bills = ReportService.PastBillingRecords(cycle);
        Assert.Equal(2, bills.Data.Rows.Count);
        Assert.Equal("Total Bills: " + Money.Format(215_00), bills.TotalText);
    }

    [Fact]
    public void PayrollAppliesAdjustmentsAndShowsInPastStaffAndSalaryRecords()
    {
        const string month = "1905-03";
        int paid = AddStaff(1500_00);
        int indebted = AddStaff(1000_00);
        // The second save for the same staff member and month replaces this 999 tax, since the
        // totals below hold only the second save's amounts.
        StaffPayrollService.SaveAdjustment(new StaffPayrollAdjustment { StaffId = paid, MonthKey = month, TaxPesewas = 999_00 });
        StaffPayrollService.SaveAdjustment(new StaffPayrollAdjustment
        {
            StaffId = paid, MonthKey = month, TaxPesewas = 50_00, LoanPesewas = 100_00, SanctionPesewas = 50_00,
            OverTimePesewas = 20_00, RefundPesewas = 10_00, AllowancePesewas = 10_00, BonusPesewas = 10_00
        });
        StaffPayrollService.SaveAdjustment(new StaffPayrollAdjustment { StaffId = indebted, MonthKey = month, LoanPesewas = 1300_00 });
        StaffPayrollService.AssignClasses(paid, "BASIC ONE, BASIC TWO");

        var adjustment = StaffPayrollService.GetAdjustment(paid, month);
        // Deductions are tax 50 + loan 100 + sanction 50 = 200, and additions are overtime 20 +
        // refund 10 + allowance 10 + bonus 10 = 50. A month with no saved adjustment gives zero.
        Assert.Equal((200_00, 50_00), (adjustment.TotalDeductionsPesewas, adjustment.TotalAdditionsPesewas));
        Assert.Equal(0, StaffPayrollService.GetAdjustment(paid, "1905-04").TotalDeductionsPesewas);

        var results = StaffPayrollService.PaySalaries(month);
        // Net pay is 1500 − 200 + 50 = 1350. A 1300 loan against a 1000 salary gives 0, not a
        // negative amount.
        Assert.Equal(1350_00, results.Single(r => r.StaffId == paid).NetSalaryPesewas);
        Assert.Equal(0, results.Single(r => r.StaffId == indebted).NetSalaryPesewas);

        var staff = ReportService.PastStaffInformation(new AcademicCycle("1905-1906", "First-Term")).Data!.AsEnumerable();
        Assert.Equal("BASIC ONE, BASIC TWO", staff.Single(r => r.Field<int>("Id") == paid).Field<string>("Assigned Classes"));

        var byMonth = ReportService.PastSalaryPaidRecords(new AcademicCycle("1905-1906", "First-Term"), false, month);
        Assert.Contains(byMonth.Data!.AsEnumerable(), r => r.Field<string>("Net Salary") == Money.Format(1350_00));

        // Second-Term's dates are set around today, when PaySalaries ran, and Third-Term's lie in
        // 1906. With the flag true, month 1905-03 is expected only under Second-Term.
        var thisTerm = new AcademicCycle("1905-1906", "Second-Term");
        var prefix = DatabaseService.GetTermSettingPrefix(thisTerm);
        DatabaseService.SaveSetting(prefix + "StartDate", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"));
        DatabaseService.SaveSetting(prefix + "EndDate", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"));
        var pastTerm = new AcademicCycle("1905-1906", "Third-Term");
        DatabaseService.SaveSetting(DatabaseService.GetTermSettingPrefix(pastTerm) + "StartDate", "1906-01-01");
        DatabaseService.SaveSetting(DatabaseService.GetTermSettingPrefix(pastTerm) + "EndDate", "1906-03-31");
        Assert.Contains(ReportService.PastSalaryPaidRecords(thisTerm, true, "").Data!.AsEnumerable(), r => r.Field<string>("Month") == month);
        Assert.DoesNotContain(ReportService.PastSalaryPaidRecords(pastTerm, true, "").Data!.AsEnumerable(), r => r.Field<string>("Month") == month);
    }

    /// <summary>StaffWindow.btnSaveStaff_Click's insert.</summary>
    private static int AddStaff(long salaryPesewas)
    {
        // Inserts one store worker and returns the new Id from last_insert_rowid in the same
        // command. The salary is stored both as a decimal and in pesewas, and a random last name
        // keeps the rows apart.
        using var connection = DatabaseService.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
                        INSERT INTO Staff
                            (FirstName, LastName, Phone, Category, Section, Subjects, BaseSalary, BaseSalaryPesewas, HireDate)
                        VALUES
                            ('Yaw', @last, '0200000000', 'Non-Teaching Staff', 'Store', NULL, @legacySalary, @salaryPesewas, @hireDate);
                        SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@last", "Staff" + Guid.NewGuid().ToString("N")[..8]);
        cmd.Parameters.AddWithValue("@legacySalary", Money.ToDecimal(salaryPesewas));
        cmd.Parameters.AddWithValue("@salaryPesewas", salaryPesewas);
        cmd.Parameters.AddWithValue("@hireDate", DateTime.Today.ToString("yyyy-MM-dd"));
        // ExecuteScalar returns the value of the trailing SELECT, since the INSERT returns no
        // rows.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static void Execute(string sql)
    {
        // Runs raw SQL on its own connection and lets a SqliteException reach the caller, as the
        // trigger checks above need.
        using var connection = DatabaseService.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
