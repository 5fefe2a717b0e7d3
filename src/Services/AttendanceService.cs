/*
 * Lists the students marked Absent on one date in one academic year and term. Each result carries
 * the student's full name, class and both parents' names and phones. A single query joins
 * Attendance to Students and orders the rows by class, then surname, then first name.
 */
using System;
using System.Collections.Generic;

namespace GaldeRio.Services;

/// <summary>
/// One absent student for the requested day; Date holds the queried date rather than a value read
/// from the database.
/// </summary>
public sealed class AbsenteeItem
{
    public int StudentId { get; set; }
    public string StudentName { get; set; } = "";
    public string ClassLevel { get; set; } = "";
    public string Date { get; set; } = "";
    public string FatherName { get; set; } = "";
    public string FatherPhone { get; set; } = "";
    public string MotherName { get; set; } = "";
    public string MotherPhone { get; set; } = "";
}

public static class AttendanceService
{
    public static List<AbsenteeItem> GetAbsentees(DateTime date, AcademicCycle cycle)
    {
        var items = new List<AbsenteeItem>();
        using var con = DatabaseService.OpenConnection();
        using var cmd = con.CreateCommand();
        // The name joins first, middle and last names, and a blank or null middle name adds no
        // extra space, so "Ada", "", "Obi" gives "Ada Obi".
        cmd.CommandText = @"
                    SELECT
                        s.Id,
                        s.FirstName ||
                            CASE
                                WHEN trim(COALESCE(s.MiddleName, '')) = '' THEN ''
                                ELSE ' ' || trim(s.MiddleName)
                            END ||
                            ' ' || s.LastName AS StudentName,
                        s.ClassLevel,
                        s.FatherName,
                        s.FatherPhone,
                        s.MotherName,
                        s.MotherPhone
                    FROM Attendance a
                    INNER JOIN Students s ON s.Id = a.StudentId
                    WHERE a.Date = @date
                      AND a.Term = @term
                      AND a.AcademicYear = @year
                      AND a.Status = 'Absent'
                    ORDER BY s.ClassLevel, s.LastName, s.FirstName";
        // The date is compared as text in yyyy-MM-dd form, so only attendance rows stored in that
        // exact form match.
        cmd.Parameters.AddWithValue("@date", date.ToString("yyyy-MM-dd"));
        // Term and year must match the stored values exactly, because the SQL equality does not
        // use AcademicCalendar's looser comparisons.
        cmd.Parameters.AddWithValue("@term", cycle.Term);
        cmd.Parameters.AddWithValue("@year", cycle.Year);

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new AbsenteeItem
            {
                StudentId = Convert.ToInt32(reader["Id"]),
                StudentName = reader["StudentName"].ToString() ?? "",
                ClassLevel = reader["ClassLevel"].ToString() ?? "",
                Date = date.ToString("yyyy-MM-dd"),
                FatherName = reader["FatherName"].ToString() ?? "",
                FatherPhone = reader["FatherPhone"].ToString() ?? "",
                MotherName = reader["MotherName"].ToString() ?? "",
                MotherPhone = reader["MotherPhone"].ToString() ?? ""
            });
        }
        return items;
    }
}
