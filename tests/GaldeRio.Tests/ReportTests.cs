/*
 * Tests of the reports and academics services (ReportService, SbaGradingService, SbaReportService)
 * on students, bills, payments and SBA scores written with the same SQL as RegistrationWindow,
 * BillingWindow, PaymentWindow and SbaWindow. Each test uses its own department or class, so rows
 * of other tests in the shared database do not reach it.
 */
using GaldeRio.Services;
using Xunit;

namespace GaldeRio.Tests;

/// <summary>
/// Each test writes students, bills, payments or SBA scores through WindowRows, calls one report or
/// grading method, then checks the returned table's rows and columns, its Subtitle and its
/// TotalText. Class and department names come from Unique, so filters match only this test's rows.
/// The unfiltered student list is checked with Subset rather than equality because it also holds
/// other tests' students. Grade boundaries are checked directly on SbaGradingService.Grade. The
/// broadsheet and terminal report cases build a small class whose expected ranks and positions can
/// be traced by hand.
/// </summary>
public class ReportTests
{
    /// <summary>
    /// Adds the first eight hex digits of a new GUID ("N" format has no hyphens), so each call
    /// gives the prefix, a space and a different short suffix.
    /// </summary>
    private static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public void StudentList_ListsAllByDepartmentAndByClass()
    {
        var department = Unique("Dept");
        var classA = Unique("Class");
        var classB = Unique("Class");
        // The middle name is only spaces, and the byClass assertion expects "Ama Mensah" with no
        // doubled space, so a blank middle name must be dropped from FullName.
        var ama = WindowRows.SaveStudent("Ama", "Mensah", department, classA, middle: "  ");
        var kofi = WindowRows.SaveStudent("Kofi", "Boateng", department, classA, middle: "Yaw");
        var esi = WindowRows.SaveStudent("Esi", "Owusu", department, classB);

        var all = ReportService.StudentList();
        var byDepartment = ReportService.StudentList(department: department);
        var byClass = ReportService.StudentList(classLevel: classA);

        var allIds = all.Data!.Rows.Cast<System.Data.DataRow>().Select(row => Convert.ToInt32(row["Id"])).ToList();
        Assert.Subset(allIds.ToHashSet(), new HashSet<int> { ama, kofi, esi });
        // With no filter the subtitle names the whole school; with a department filter it is the
        // department itself.
        Assert.Equal("Entire School", all.Subtitle);
        Assert.Equal(3, byDepartment.Data!.Rows.Count);
        Assert.Equal(department, byDepartment.Subtitle);
        var names = byClass.Data!.Rows.Cast<System.Data.DataRow>().Select(row => row["FullName"].ToString()).ToList();
        // The expected order is neither first-name nor save order; it follows the surnames,
        // Boateng before Mensah.
        Assert.Equal(["Kofi Yaw Boateng", "Ama Mensah"], names);
        Assert.Equal("Total Students: 2", byClass.TotalText);
    }

    [Fact]
    public void DebtorsList_KeepsStudentsAtOrBelowTheCutoffWhoStillOwe()
    {
        var department = Unique("Dept");
        var classLevel = Unique("Class");
        var cycle = DatabaseService.GetAcademicCycle();
        // One bill of 50000 for the current cycle and this department, so each of the four
        // students owes 50000 before payments.
        WindowRows.SaveBill(cycle.Year, cycle.Term, department, 50000);
        var half = WindowRows.SaveStudent("Half", "Paid", department, classLevel);
        var over = WindowRows.SaveStudent("Over", "Cutoff", department, classLevel);
        var full = WindowRows.SaveStudent("Full", "Paid", department, classLevel);
        var none = WindowRows.SaveStudent("Nothing", "Paid", department, classLevel);
        WindowRows.SavePayment(half, 25000);
        WindowRows.SavePayment(over, 30000);
        WindowRows.SavePayment(full, 50000);

        // The test name treats 50 as a percentage paid. Paying 25000 is exactly 50% and is kept;
        // 30000 is 60% and is dropped; 50000 owes nothing and is dropped; no payment is 0% and is
        // kept.
        var report = ReportService.DebtorsList(classLevel, 50);

        var rows = report.Data!.Rows.Cast<System.Data.DataRow>().ToList();
        // Both sides are sorted because only the set of debtors is checked, not their row order.
        Assert.Equal(new[] { half, none }.Order(), rows.Select(row => (int)row["Id"]).Order());
        // The balance is 50000 - 25000 = 25000, stored as the formatted money text rather than a
        // number.
        Assert.Equal(Money.Format(25000), rows.Single(row => (int)row["Id"] == half)["Balance"]);
        Assert.Equal("Total Debtors: 2", report.TotalText);
    }

    [Fact]
    public void IncomeReport_CountsPaymentsOfTheDayRangeAndTotalsThem()
    {
        var student = WindowRows.SaveStudent("Income", "Payer", Unique("Dept"), Unique("Class"));
        // Noon UTC keeps each payment on the same calendar date in any time zone within twelve
        // hours of UTC.
        WindowRows.SavePayment(student, 12050, paymentDate: new DateTimeOffset(2003, 2, 10, 12, 0, 0, TimeSpan.Zero));
        WindowRows.SavePayment(student, 7950, paymentDate: new DateTimeOffset(2003, 2, 11, 12, 0, 0, TimeSpan.Zero));
        WindowRows.SavePayment(student, 99900, paymentDate: new DateTimeOffset(2003, 2, 12, 12, 0, 0, TimeSpan.Zero));

        // The end date is inclusive, so the 10th and 11th count (12050 + 7950 = 20000) and the
        // 12th is left out.
        var report = ReportService.IncomeReport("Test Income", new DateTime(2003, 2, 10), new DateTime(2003, 2, 11), "Week 1");

        Assert.Equal(2, report.Data!.Rows.Count);
        Assert.Equal("Total Income: " + Money.Format(20000), report.TotalText);
        Assert.Equal("2003-02-10 to 2003-02-11 - Week 1", report.Subtitle);
    }

    [Theory]
    [InlineData("90", "A+")]
    [InlineData("89.99", "A")]
    [InlineData("80", "A")]
    [InlineData("70", "B+")]
    [InlineData("60", "B")]
    [InlineData("50", "C+")]
    [InlineData("40", "C")]
    [InlineData("35", "D")]
    [InlineData("34.99", "E")]
    public void Grade_ChangesAtEachInclusiveBound(string totalScore, string expected)
    {
        // The scores are strings because a decimal cannot be an attribute argument. Parsing with
        // InvariantCulture keeps "89.99" valid where the decimal separator is a comma. Each pair
        // sits on or just below a bound: 90 and up is A+, 80 is A, down to 35 for D, and below 35
        // is E.
        Assert.Equal(expected, SbaGradingService.Grade(decimal.Parse(totalScore, System.Globalization.CultureInfo.InvariantCulture)).Grade);
    }

    [Fact]
    public void BroadsheetReport_RanksTotalsWithADottedSubjectAndSharesTiedPositions()
    {
        var classLevel = Unique("Class");
        var ama = WindowRows.SaveStudent("Ama", "Asante", classLevel, classLevel);
        var kofi = WindowRows.SaveStudent("Kofi", "Badu", classLevel, classLevel);
        var esi = WindowRows.SaveStudent("Esi", "Cobbina", classLevel, classLevel);
        WindowRows.SaveStudent("Yaw", "Dankwa", classLevel, classLevel);
        // The expected totals fit each subject score being the mean of the two numbers. This
        // student gets 80 in R.M.E and 70 in Mathematics, 150 in all.
        WindowRows.SaveSba(classLevel, "R.M.E", (ama, 80, 80), (esi, 60, 60));
        WindowRows.SaveSba(classLevel, "Mathematics", (ama, 70, 70), (kofi, 90, 90), (esi, 30, 30));

        var report = SbaReportService.BroadsheetReport(classLevel);

        var rows = report.Data!.Rows.Cast<System.Data.DataRow>().ToList();
        // Subject columns are in alphabetical order between the name and the total columns, and
        // the dotted name "R.M.E" is kept as a column name.
        Assert.Equal(["Student Name", "Mathematics", "R.M.E", "Total Score", "Position"],
            report.Data.Columns.Cast<System.Data.DataColumn>().Select(column => column.ColumnName));
        // The student with no scores is still listed with total 0. At the tie of 90 the order
        // follows first names, since the surnames Badu and Cobbina would give the other order.
        Assert.Equal(["Ama Asante", "Esi Cobbina", "Kofi Badu", "Yaw Dankwa"], rows.Select(row => row["Student Name"].ToString()));
        Assert.Equal(["150", "90", "90", "0"], rows.Select(row => row["Total Score"].ToString()));
        // Tied totals share "2nd", and the next position skips to "4th".
        Assert.Equal(["1st", "2nd", "2nd", "4th"], rows.Select(row => row["Position"].ToString()));
        // A student with no score in a subject shows an empty cell, not 0.
        Assert.Equal(["80", "60", "", ""], rows.Select(row => row["R.M.E"].ToString()));
    }

    [Fact]
    public void BroadsheetReport_CountsASubjectSavedInTwoLetterCasesOnce()
    {
        var classLevel = Unique("Class");
        var ama = WindowRows.SaveStudent("Ama", "Asante", classLevel, classLevel);
        var kofi = WindowRows.SaveStudent("Kofi", "Badu", classLevel, classLevel);
        WindowRows.SaveSba(classLevel, "Mathematics", (ama, 70, 70));
        WindowRows.SaveSba(classLevel, "mathematics", (kofi, 60, 60));

        var report = SbaReportService.BroadsheetReport(classLevel);

        var rows = report.Data!.Rows.Cast<System.Data.DataRow>().ToList();
        // The two spellings become a single column spelled "Mathematics", so each student has one
        // subject total.
        Assert.Equal(["Student Name", "Mathematics", "Total Score", "Position"],
            report.Data.Columns.Cast<System.Data.DataColumn>().Select(column => column.ColumnName));
        Assert.Equal(["70", "60"], rows.Select(row => row["Total Score"].ToString()));
    }

    [Fact]
    public void GetTerminalReport_GivesSubjectLinesWithPositionsAndTheClassRank()
    {
        var classLevel = Unique("Class");
        var ama = WindowRows.SaveStudent("Ama", "Asante", classLevel, classLevel);
        var kofi = WindowRows.SaveStudent("Kofi", "Badu", classLevel, classLevel);
        // The pairs average to 45 and 90 in O.W.O.P and to 85 and 60 in Science. That gives totals
        // of 130 and 150, so the first student ranks 2nd of 2.
        WindowRows.SaveSba(classLevel, "O.W.O.P", (ama, 50, 40), (kofi, 90, 90));
        WindowRows.SaveSba(classLevel, "Science", (ama, 90, 80), (kofi, 60, 60));

        var report = SbaReportService.GetTerminalReport(ama);

        Assert.Equal(2, report.ClassPopulation);
        Assert.Equal("2nd", report.Position);
        Assert.Equal(130m, report.TotalScore);
        Assert.Equal(["O.W.O.P", "Science"], report.Subjects.Select(subject => subject.Subject));
        // Subject positions are ranked within each subject: 45 is below 90 (2nd) and 85 is above
        // 60 (1st).
        Assert.Equal(["2nd", "1st"], report.Subjects.Select(subject => subject.SubjectPositionText));
        // The subject averages 45 and 85 fall in the C band (40 and up) and the A band (80 and
        // up).
        Assert.Equal(["C", "A"], report.Subjects.Select(subject => subject.Grade));
    }

    [Fact]
    public void SaveComment_IsReadBackByGetCommentAndOverwrittenOnTheNextSave()
    {
        var student = WindowRows.SaveStudent("Comment", "Holder", Unique("Dept"), "BASIC ONE");
        var comment = new SbaReportService.TerminalReportComment
        {
            StudentId = student,
            Conduct = "Good",
            Attitude = "Eager",
            Interest = "Football",
            ClassTeacherRemarks = "Keep it up",
            PromoteTo = "BASIC TWO"
        };

        SbaReportService.SaveComment(comment);
        Assert.Equal("BASIC TWO", SbaReportService.GetComment(student).PromoteTo);
        comment.PromoteTo = "";
        comment.Conduct = "Very good";
        // Saving again for the same student replaces the stored comment. An empty PromoteTo is
        // stored as empty rather than keeping the earlier "BASIC TWO".
        SbaReportService.SaveComment(comment);
        var stored = SbaReportService.GetComment(student);

        Assert.Equal(("Very good", "Eager", "Football", "Keep it up", ""),
            (stored.Conduct, stored.Attitude, stored.Interest, stored.ClassTeacherRemarks, stored.PromoteTo));
        // The academic year is taken from the active cycle at save time; the test never sets it on
        // the comment.
        Assert.Equal(DatabaseService.GetAcademicCycle().Year, stored.AcademicYear);
    }
}
