/*
 * Describes one account as AuthService reads it: the signed-in user, or a row of the user list.
 * The role flags are computed from Role and never stored.
 */
namespace GaldeRio.Services;

public sealed class UserSession
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Role { get; set; } = "";
    public int? StaffId { get; set; }
    /// <summary>
    /// Comma-separated class names from the linked staff row, or empty text.
    /// </summary>
    public string AssignedClasses { get; set; } = "";
    public bool MustChangePassword { get; set; }

    public bool IsSystemAdmin => Role == "System Admin";
    public bool IsAdminAccountant => Role == "Admin";
    public bool IsTeacher => Role == "Teacher";
    public bool IsHeadTeacher => Role == "Head Teacher";
}
