/*
 * Tests the services that startup, the dashboard and the owner information window call: the
 * schema and seed data from Initialize, the licence gate with no stored licence, the term week
 * count from the saved calendar, the school finance totals and the owner profile.
 */
using GaldeRio.Services;
using Xunit;

namespace GaldeRio.Tests;

public class StartupTests
{
    [Fact]
    public void Initialize_CreatesSchemaAndSeedsCycleAndAdmin()
    {
        DatabaseService.Initialize();

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('Students', 'Staff', 'SystemSettings', 'TermBills', 'Payments', 'Attendance', 'Users', 'SbaScores')";
        Assert.Equal(8L, command.ExecuteScalar());
        command.CommandText = "SELECT Role FROM Users WHERE Username = 'admin'";
        Assert.Equal("System Admin", command.ExecuteScalar());

        Assert.NotEqual("", DatabaseService.GetSetting("ActiveYear", ""));
        Assert.NotEqual("", DatabaseService.GetSetting("ActiveTerm", ""));
    }

    [Fact]
    public async Task CheckLicense_WithNoStoredLicense_IsLocked()
    {
        DatabaseService.SaveSetting("License:PayloadJson", "");
        DatabaseService.SaveSetting("License:Signature", "");

        var result = await LicenseService.CheckLicenseAsync();

        Assert.False(result.IsValid);
        Assert.Contains("No active license found", result.Message);
    }

    [Fact]
    public void GetActiveTermInfo_CountsWeeksAndCurrentWeekFromCalendar()
    {
        var prefix = DatabaseService.GetTermSettingPrefix(DatabaseService.GetAcademicCycle());
        // The Monday two weeks before this week's Monday, so today is in week 3 on any weekday.
        var start = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7) - 14);
        DatabaseService.SaveSetting(prefix + "StartDate", start.ToString("yyyy-MM-dd"));
        DatabaseService.SaveSetting(prefix + "EndDate", start.AddDays(7 * 11 + 4).ToString("yyyy-MM-dd"));
        DatabaseService.SaveSetting(prefix + "Weeks", "");

        var info = DatabaseService.GetActiveTermInfo();
        Assert.Equal(12, info.WeekCount);
        Assert.Equal(3, info.CurrentWeek);
        Assert.Equal(12, info.WeekLabels.Count);

        // A saved week count wins over the dates and caps the current week.
        DatabaseService.SaveSetting(prefix + "Weeks", "2");
        info = DatabaseService.GetActiveTermInfo();
        Assert.Equal(2, info.WeekCount);
        Assert.Equal(2, info.CurrentWeek);
    }

    [Fact]
    public void GetSchoolTotals_SumsBillsAndPaymentsUpToTheCycle()
    {
        var cycle = DatabaseService.GetAcademicCycle();
        var department = "Dept-" + Guid.NewGuid().ToString("N");
        var before = FinanceService.GetSchoolTotals(cycle);

        var firstStudent = WindowRows.SaveStudent("Totals", "Pupil", department, "Basic 1");
        WindowRows.SaveStudent("Totals", "Pupil", department, "Basic 1");
        // One bill in the cycle (charged to both students) and one in a far later cycle.
        WindowRows.SaveBill(cycle.Year, cycle.Term, department, 50000L);
        WindowRows.SaveBill("2999-3000", cycle.Term, department, 70000L);
        WindowRows.SavePayment(firstStudent, 30000L, cycle.Year, cycle.Term);
        WindowRows.SavePayment(firstStudent, 9000L, "2999-3000", cycle.Term);

        var after = FinanceService.GetSchoolTotals(cycle);
        Assert.Equal(100000L, after.TotalBillPesewas - before.TotalBillPesewas);
        Assert.Equal(30000L, after.TotalCollectedPesewas - before.TotalCollectedPesewas);
        Assert.Equal(70000L, after.BalancePesewas - before.BalancePesewas);
    }

    [Fact]
    public void OwnerProfile_SavesTrimmedFieldsAndCopiesTheLogo()
    {
        var logo = Path.Combine(Path.GetTempPath(), "crest-" + Guid.NewGuid().ToString("N") + ".PNG");
        File.WriteAllBytes(logo, [1, 2, 3]);

        OwnerProfileService.SaveProfile(new OwnerProfile
        {
            SchoolName = "  Startup Academy ",
            SchoolAddress = "Box 1, Accra",
            OwnerName = " Ama Owner",
            OwnerNumber = "0240000000 ",
            SchoolLogoPath = logo
        }, logo);

        var profile = OwnerProfileService.GetProfile();
        Assert.Equal("Startup Academy", profile.SchoolName);
        Assert.Equal("Box 1, Accra", profile.SchoolAddress);
        Assert.Equal("Ama Owner", profile.OwnerName);
        Assert.Equal("0240000000", profile.OwnerNumber);
        Assert.Equal("SchoolLogo.png", Path.GetFileName(profile.SchoolLogoPath));
        Assert.NotEqual(logo, profile.SchoolLogoPath);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(profile.SchoolLogoPath!));
    }
}
