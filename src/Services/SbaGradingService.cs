/*
 * Converts a total continuous assessment score into a letter grade with a remark by checking fixed
 * thresholds from highest to lowest.
 */
namespace GaldeRio.Services;

public sealed class SbaGrade
{
    public string Grade { get; set; }
    public string Remark { get; set; }
}

public static class SbaGradingService
{
    /// <summary>
    /// The bounds are inclusive and the first one met wins: 90 gives A+, 89.99 gives A, and 34.5 or
    /// any negative score falls through to E.
    /// </summary>
    public static SbaGrade Grade(decimal totalScore)
    {
        if (totalScore >= 90) return new SbaGrade { Grade = "A+", Remark = "Highest" };
        if (totalScore >= 80) return new SbaGrade { Grade = "A", Remark = "Higher" };
        if (totalScore >= 70) return new SbaGrade { Grade = "B+", Remark = "High" };
        if (totalScore >= 60) return new SbaGrade { Grade = "B", Remark = "High Average" };
        if (totalScore >= 50) return new SbaGrade { Grade = "C+", Remark = "Average" };
        if (totalScore >= 40) return new SbaGrade { Grade = "C", Remark = "Low Average" };
        if (totalScore >= 35) return new SbaGrade { Grade = "D", Remark = "Low" };
        return new SbaGrade { Grade = "E", Remark = "Lowest" };
    }
}
