/*
 * These types hold the inputs and results of duplicate-student checks. DuplicateMatchCriteria
 * records which student fields must match, and DuplicateStudentItem carries one student's row
 * together with a DuplicateKey string.
 */
using System.Collections.Generic;

namespace GaldeRio.Services;

public sealed class DuplicateMatchCriteria
{
    public bool FirstName { get; set; } = true;
    public bool LastName { get; set; } = true;
    public bool DateOfBirth { get; set; } = true;
    public bool Father { get; set; } = true;
    public bool Mother { get; set; } = true;

    /// <summary>
    /// Returns false only when all five flags are off, and every flag starts true.
    /// </summary>
    public bool HasAnySelection()
    {
        return FirstName || LastName || DateOfBirth || Father || Mother;
    }

    /// <summary>
    /// Labels follow a fixed order from first name to mother, whatever order the flags were set in.
    /// </summary>
    public List<string> GetSelectedLabels()
    {
        var items = new List<string>();

        if (FirstName) items.Add("First Name");
        if (LastName) items.Add("Last Name");
        if (DateOfBirth) items.Add("Date of Birth");
        if (Father) items.Add("Father");
        if (Mother) items.Add("Mother");

        return items;
    }
}

/// <summary>
/// This is a plain data holder with the Students columns listed here and no behavior.
/// </summary>
public sealed class DuplicateStudentItem
{
    public int Id { get; set; }
    public string DuplicateKey { get; set; }

    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public string LastName { get; set; }
    public string DOB { get; set; }
    public string Gender { get; set; }
    public string ClassLevel { get; set; }
    public string StudentGroup { get; set; }

    public string FatherName { get; set; }
    public string FatherPhone { get; set; }
    public string MotherName { get; set; }
    public string MotherPhone { get; set; }
}
