/*
 * Fixed map from each department name to its class levels, with a flattened list of every class
 * and a lookup of the department a class belongs to.
 */
namespace GaldeRio.Services;

public static class SchoolCatalog
{
    private static readonly IReadOnlyDictionary<string, string[]> departments =
        new Dictionary<string, string[]>
        {
            ["Pre-School"] = ["CRECHE", "NURSERY ONE", "NURSERY TWO", "KG ONE", "KG TWO"],
            ["Lower Primary"] = ["BASIC ONE", "BASIC TWO", "BASIC THREE"],
            ["Upper Primary"] = ["BASIC FOUR", "BASIC FIVE", "BASIC SIX"],
            ["J.H.S"] = ["BASIC 7", "BASIC 8", "BASIC 9"]
        };

    public static IReadOnlyDictionary<string, string[]> Departments => departments;

    /// <summary>
    /// Flattens every department's class array into one sequence of class names.
    /// </summary>
    public static IEnumerable<string> AllClasses => departments.Values.SelectMany(classes => classes);

    /// <summary>
    /// The match ignores letter case, so "basic one" finds Lower Primary. An unknown name returns
    /// false and sets department to an empty string.
    /// </summary>
    public static bool TryGetDepartmentForClass(string className, out string department)
    {
        foreach (var entry in departments)
        {
            if (entry.Value.Any(value => string.Equals(value, className, StringComparison.OrdinalIgnoreCase)))
            {
                department = entry.Key;
                return true;
            }
        }

        department = "";
        return false;
    }
}
