/*
 * Orders academic cycles, each a year string and a term name. Years are compared by the first
 * four-digit number in their text, falling back to case-insensitive text order, and terms by a
 * fixed First, Second, Third rank. The before and on-or-before checks compare years first and look
 * at terms only when the years tie.
 */
using System;
using System.Text.RegularExpressions;

namespace GaldeRio.Services;

public sealed class AcademicCycle
{
    public AcademicCycle(string year, string term)
    {
        Year = year;
        Term = term;
    }

    public string Year { get; }
    public string Term { get; }
}

public static class AcademicCalendar
{
    /// <summary>
    /// Any name other than the three listed gets 0, which ranks it ahead of First-Term.
    /// </summary>
    public static int GetTermOrder(string term) =>
        string.Equals(term, "First-Term", StringComparison.OrdinalIgnoreCase) ? 1 :
        string.Equals(term, "Second-Term", StringComparison.OrdinalIgnoreCase) ? 2 :
        string.Equals(term, "Third-Term", StringComparison.OrdinalIgnoreCase) ? 3 :
        0;

    public static bool IsSameCycle(string year, string term, AcademicCycle cycle)
    {
        return string.Equals(year, cycle.Year, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(term, cycle.Term, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsOnOrBefore(string year, string term, AcademicCycle targetCycle)
    {
        // Example: "2024-2025" Second-Term against target "2024-2025" Third-Term gives equal
        // years, then 2 <= 3, so the result is true.
        int yearComparison = CompareAcademicYears(year, targetCycle.Year);
        if (yearComparison < 0) return true;
        if (yearComparison > 0) return false;
        return GetTermOrder(term) <= GetTermOrder(targetCycle.Term);
    }

    public static bool IsBefore(string year, string term, AcademicCycle targetCycle)
    {
        int yearComparison = CompareAcademicYears(year, targetCycle.Year);
        if (yearComparison < 0) return true;
        if (yearComparison > 0) return false;
        return GetTermOrder(term) < GetTermOrder(targetCycle.Term);
    }

    public static int CompareAcademicYears(string left, string right)
    {
        int leftStart = GetAcademicYearStart(left);
        int rightStart = GetAcademicYearStart(right);
        // Both years must have a four-digit start; "2023-2024" versus "2024-2025" compares 2023
        // with 2024 and is negative.
        if (leftStart != 0 && rightStart != 0)
            return leftStart.CompareTo(rightStart);

        // If either year has no four-digit group, the raw strings are compared case-insensitively,
        // and null is treated as empty.
        return string.Compare(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
    }

    public static int GetAcademicYearStart(string? academicYear)
    {
        if (string.IsNullOrWhiteSpace(academicYear)) return 0;

        // Takes the first four-digit run, so "2023/24" gives 2023; no match returns 0.
        var match = Regex.Match(academicYear, @"\d{4}");
        return match.Success && int.TryParse(match.Value, out int start) ? start : 0;
    }

    /// <summary>
    /// For example, 2024 gives "2024-2025".
    /// </summary>
    public static string FormatAcademicYear(int startYear) => $"{startYear}-{startYear + 1}";
}
