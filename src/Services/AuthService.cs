/*
 * Signs staff in against the Users table, keeps the signed-in account in a static session, and
 * lists, saves, resets, changes and deactivates accounts. New passwords are stored as salted
 * PBKDF2-SHA256 strings that carry their own iteration count and salt. Older rows may instead hold
 * an unsalted SHA-256 Base64 hash or a plain-text column. Login and the admin check accept all
 * three forms and then rewrite the row in the salted form with the plain text cleared. Each method
 * opens its own connection from DatabaseService, so calls need no set order, but CurrentUser is
 * set only by Login and cleared only by Logout.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GaldeRio.Services
{
    public static class AuthService
    {
        /// <summary>
        /// Makes the temporary password given to a new account or at a reset: ten random letters
        /// and digits, drawn afresh each time, with look-alikes such as O, 0, l and 1 left out.
        /// ChangePassword rejects the account's current password, so the must-change flag can only
        /// be cleared with a different one.
        /// </summary>
        private static string NewTemporaryPassword() =>
            RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789", 10);
        private const string PasswordHashPrefix = "PBKDF2-SHA256";
        /// <summary>
        /// These constants only shape newly written hashes. The iteration count is also embedded in
        /// each stored string, and VerifyPassword reads the count and hash length back from that
        /// string, so changing these values leaves existing hashes verifiable.
        /// </summary>
        private const int PasswordHashIterations = 120000;
        private const int PasswordSaltBytes = 16;
        private const int PasswordHashBytes = 32;

        /// <summary>
        /// Null until a successful Login and again after Logout. ResetPassword and ChangePassword
        /// update its MustChangePassword flag when they touch the signed-in user's row, so the
        /// session stays in step with the database.
        /// </summary>
        public static UserSession? CurrentUser { get; private set; }

        public static bool Login(string username, string password, out string message)
        {
            message = "";

            using var connection = DatabaseService.OpenConnection();
            using var command = connection.CreateCommand();
            // The username match ignores case because lower() is applied to both sides, and the
            // input is trimmed first. Deactivated rows are excluded, so a deleted account fails
            // like an unknown name. The LEFT JOIN keeps accounts with no staff link, and COALESCE
            // turns a null flag into 0 and missing classes into empty text.
            command.CommandText = @"
                    SELECT u.Id, u.Username, u.FullName, u.Role, u.PasswordHash, u.PasswordText, u.StaffId,
                           COALESCE(u.MustChangePassword, 0) AS MustChangePassword,
                           COALESCE(s.AssignedClasses, '') AS AssignedClasses
                    FROM Users u
                    LEFT JOIN Staff s ON s.Id = u.StaffId
                    WHERE lower(u.Username) = lower(@username) AND u.IsActive = 1";
            command.Parameters.AddWithValue("@username", username.Trim());

            using var reader = command.ExecuteReader();

            // Unknown or inactive usernames get the same text as a wrong password, so the caller
            // cannot tell which part failed.
            if (!reader.Read())
            {
                message = "Invalid username or password.";
                return false;
            }

            var storedHash = reader["PasswordHash"].ToString() ?? "";
            var legacyPassword = reader["PasswordText"].ToString() ?? "";
            // Either the stored hash verifies, or the plain-text column is non-empty and equal
            // with an ordinal, case-sensitive comparison. An empty plain-text column never
            // matches, so a blank password cannot pass through that branch.
            var passwordIsValid = VerifyPassword(password, storedHash) ||
                                  (!string.IsNullOrEmpty(legacyPassword) && string.Equals(legacyPassword, password, StringComparison.Ordinal));

            if (!passwordIsValid)
            {
                message = "Invalid username or password.";
                return false;
            }

            var userId = Convert.ToInt32(reader["Id"]);
            // Upgrades the row whenever the hash lacks the salted prefix or any plain text
            // remains. For example, a row with a bare SHA-256 Base64 hash and empty plain text is
            // rewritten, while an already prefixed row with empty plain text is left alone. The
            // must-change flag read from the row is carried over unchanged.
            if (!IsModernPasswordHash(storedHash) || !string.IsNullOrEmpty(legacyPassword))
            {
                UpdatePasswordStorage(userId, password, Convert.ToInt32(reader["MustChangePassword"]) == 1);
            }

            // Built from the same row that passed the check. StaffId stays null for accounts with
            // no staff link.
            CurrentUser = new UserSession
            {
                Id = userId,
                Username = reader["Username"].ToString() ?? "",
                FullName = reader["FullName"].ToString() ?? "",
                Role = reader["Role"].ToString() ?? "",
                StaffId = reader["StaffId"] == DBNull.Value ? null : Convert.ToInt32(reader["StaffId"]),
                AssignedClasses = reader["AssignedClasses"].ToString() ?? "",
                MustChangePassword = Convert.ToInt32(reader["MustChangePassword"]) == 1
            };

            return true;
        }

        public static void Logout()
        {
            CurrentUser = null;
        }

        /// <summary>
        /// Tries the password against every active System Admin row and stops at the first match.
        /// It upgrades that row's storage exactly as Login does but never touches CurrentUser. It
        /// returns false when no row matches or no active admin exists.
        /// </summary>
        public static bool VerifySystemAdminPassword(string password)
        {
            using var connection = DatabaseService.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
                    SELECT Id, PasswordHash, PasswordText, COALESCE(MustChangePassword, 0) AS MustChangePassword
                    FROM Users
                    WHERE Role = @role
                      AND IsActive = 1";
            command.Parameters.AddWithValue("@role", "System Admin");

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var storedHash = reader["PasswordHash"].ToString() ?? "";
                var legacyPassword = reader["PasswordText"].ToString() ?? "";
                var passwordIsValid = VerifyPassword(password, storedHash) ||
                                      (!string.IsNullOrEmpty(legacyPassword) && string.Equals(legacyPassword, password, StringComparison.Ordinal));

                if (passwordIsValid)
                {
                    var userId = Convert.ToInt32(reader["Id"]);
                    if (!IsModernPasswordHash(storedHash) || !string.IsNullOrEmpty(legacyPassword))
                    {
                        UpdatePasswordStorage(userId, password, Convert.ToInt32(reader["MustChangePassword"]) == 1);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns active accounts ordered by role, then full name. No password columns are
        /// selected, so these sessions carry no credential data.
        /// </summary>
        public static List<UserSession> GetUsers()
        {
            var users = new List<UserSession>();

            using var connection = DatabaseService.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
                    SELECT u.Id, u.Username, u.FullName, u.Role, u.StaffId,
                           COALESCE(u.MustChangePassword, 0) AS MustChangePassword,
                           COALESCE(s.AssignedClasses, '') AS AssignedClasses
                    FROM Users u
                    LEFT JOIN Staff s ON s.Id = u.StaffId
                    WHERE u.IsActive = 1
                    ORDER BY u.Role, u.FullName";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                users.Add(new UserSession
                {
                    Id = Convert.ToInt32(reader["Id"]),
                    Username = reader["Username"].ToString() ?? "",
                    FullName = reader["FullName"].ToString() ?? "",
                    Role = reader["Role"].ToString() ?? "",
                    StaffId = reader["StaffId"] == DBNull.Value ? null : Convert.ToInt32(reader["StaffId"]),
                    AssignedClasses = reader["AssignedClasses"].ToString() ?? "",
                    MustChangePassword = Convert.ToInt32(reader["MustChangePassword"]) == 1
                });
            }

            return users;
        }

        /// <summary>
        /// A positive id updates name, full name, role and staff link, and the password when a
        /// non-blank one is given. Otherwise it inserts a new active account with the must-change
        /// flag set to 1 and an empty plain-text column. Returns the new account's temporary
        /// password, or "" for an update.
        /// </summary>
        public static string SaveUser(int userId, string username, string fullName, string password, string role, int? staffId)
        {
            using var connection = DatabaseService.OpenConnection();
            using var command = connection.CreateCommand();

            if (userId > 0)
            {
                command.CommandText = @"UPDATE Users SET Username = @username, FullName = @fullName, Role = @role, StaffId = @staffId" +
                    (string.IsNullOrWhiteSpace(password) ? "" : ", PasswordHash = @passwordHash, PasswordText = ''") + " WHERE Id = @id";
                command.Parameters.AddWithValue("@id", userId);
            }
            else
            {
                command.CommandText = @"
                        INSERT INTO Users (Username, FullName, PasswordHash, PasswordText, MustChangePassword, Role, StaffId, IsActive, CreatedAt)
                        VALUES (@username, @fullName, @passwordHash, '', 1, @role, @staffId, 1, @createdAt)";
                // Stored as round-trip ISO 8601 text carrying the local offset.
                command.Parameters.AddWithValue("@createdAt", DateTimeOffset.Now.ToString("O"));
            }

            command.Parameters.AddWithValue("@username", username.Trim());
            command.Parameters.AddWithValue("@fullName", fullName.Trim());
            command.Parameters.AddWithValue("@role", role);
            // A missing staff id is written as DBNull, so the column is NULL rather than 0.
            command.Parameters.AddWithValue("@staffId", staffId.HasValue ? staffId.Value : DBNull.Value);

            // A new account (id 0) always gets a fresh temporary password; any supplied password
            // is ignored. For example, SaveUser(0, "amy", "Amy", "secret1", role, null) stores the
            // temporary password's hash with the must-change flag set. For existing ids the hash
            // parameter is only added when a non-blank password is given.
            var temporaryPassword = userId == 0 ? NewTemporaryPassword() : "";
            if (userId == 0 || !string.IsNullOrWhiteSpace(password))
            {
                var actualPassword = userId == 0 ? temporaryPassword : password;
                command.Parameters.AddWithValue("@passwordHash", HashPassword(actualPassword));
            }

            command.ExecuteNonQuery();
            return temporaryPassword;
        }

        /// <summary>
        /// Sets a fresh temporary password, clears plain text, forces a password change and returns
        /// the temporary password. An unknown or deactivated id matches no row, and nothing reports
        /// that.
        /// </summary>
        public static string ResetPassword(int userId)
        {
            var temporaryPassword = NewTemporaryPassword();
            using var connection = DatabaseService.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
                    UPDATE Users
                    SET PasswordHash = @passwordHash,
                        PasswordText = '',
                        MustChangePassword = 1
                    WHERE Id = @id AND IsActive = 1";
            command.Parameters.AddWithValue("@id", userId);
            command.Parameters.AddWithValue("@passwordHash", HashPassword(temporaryPassword));
            command.ExecuteNonQuery();

            if (CurrentUser != null && CurrentUser.Id == userId)
            {
                CurrentUser.MustChangePassword = true;
            }

            return temporaryPassword;
        }

        /// <summary>
        /// Validates before writing. Null counts as empty, fewer than 6 characters is rejected (so
        /// five letters fail and six pass), and the account's current password, such as the
        /// temporary one, is refused.
        /// </summary>
        public static bool ChangePassword(int userId, string newPassword, out string message)
        {
            message = "";
            var passwordToSave = newPassword ?? "";

            if (passwordToSave.Length < 6)
            {
                message = "Password must be at least 6 characters.";
                return false;
            }

            using var connection = DatabaseService.OpenConnection();
            using var currentHashCommand = connection.CreateCommand();
            currentHashCommand.CommandText = "SELECT PasswordHash FROM Users WHERE Id = @id";
            currentHashCommand.Parameters.AddWithValue("@id", userId);
            if (VerifyPassword(passwordToSave, currentHashCommand.ExecuteScalar()?.ToString() ?? ""))
            {
                message = "Please choose a password different from the current password.";
                return false;
            }

            using var command = connection.CreateCommand();
            command.CommandText = @"
                    UPDATE Users
                    SET PasswordHash = @passwordHash,
                        PasswordText = '',
                        MustChangePassword = 0
                    WHERE Id = @id AND IsActive = 1";
            command.Parameters.AddWithValue("@id", userId);
            command.Parameters.AddWithValue("@passwordHash", HashPassword(passwordToSave));

            // Zero affected rows means the id does not exist or the account is deactivated. In
            // that case the session flag is left as it was.
            if (command.ExecuteNonQuery() == 0)
            {
                message = "User account could not be updated.";
                return false;
            }

            if (CurrentUser != null && CurrentUser.Id == userId)
            {
                CurrentUser.MustChangePassword = false;
            }

            return true;
        }

        /// <summary>
        /// Soft delete: the row and its hashes remain, but every query here filters on IsActive =
        /// 1, so the account can no longer sign in, be listed, reset or changed.
        /// </summary>
        public static void DeleteUser(int userId)
        {
            using var connection = DatabaseService.OpenConnection();
            using var command = connection.CreateCommand();

            command.CommandText = @"UPDATE Users SET IsActive = 0 WHERE Id = @id";
            command.Parameters.AddWithValue("@id", userId);


            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Produces prefix$iterations$salt$hash. The 16-byte salt becomes 24 Base64 characters and
        /// the 32-byte hash becomes 44. Each call draws a fresh random salt, so hashing the same
        /// password twice gives different strings. Stored values must therefore be checked through
        /// VerifyPassword, never by string comparison.
        /// </summary>
        public static string HashPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(PasswordSaltBytes);
            var hash = Rfc2898DeriveBytes.Pbkdf2(
                password ?? "",
                salt,
                PasswordHashIterations,
                HashAlgorithmName.SHA256,
                PasswordHashBytes);

            return $"{PasswordHashPrefix}${PasswordHashIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
        }

        private static bool VerifyPassword(string password, string storedHash)
        {
            // A null or blank stored hash never matches, whatever the password.
            if (string.IsNullOrWhiteSpace(storedHash))
            {
                return false;
            }

            if (IsModernPasswordHash(storedHash))
            {
                try
                {
                    var parts = storedHash.Split('$');
                    // The Base64 alphabet has no '$', so a well-formed string splits into exactly
                    // four parts. The iteration count comes from the string rather than the
                    // constant.
                    if (parts.Length != 4 || !int.TryParse(parts[1], out var iterations))
                    {
                        return false;
                    }

                    var salt = Convert.FromBase64String(parts[2]);
                    var expectedHash = Convert.FromBase64String(parts[3]);
                    // Derives the same number of bytes as the stored hash, so hashes of any stored
                    // length still compare byte for byte.
                    var actualHash = Rfc2898DeriveBytes.Pbkdf2(
                        password ?? "",
                        salt,
                        iterations,
                        HashAlgorithmName.SHA256,
                        expectedHash.Length);

                    // Takes the same time wherever the first differing byte is. Malformed Base64
                    // or a non-positive iteration count throws inside the try and is reported as a
                    // failed match.
                    return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
                }
                catch
                {
                    return false;
                }
            }

            // Any non-blank, unprefixed hash is treated as the Base64 SHA-256 of the UTF-8
            // password, a 44-character string.
            return string.Equals(storedHash, LegacySha256Hash(password), StringComparison.Ordinal);
        }

        private static bool IsModernPasswordHash(string storedHash)
        {
            return (storedHash ?? "").StartsWith($"{PasswordHashPrefix}$", StringComparison.Ordinal);
        }

        private static string LegacySha256Hash(string password)
        {
            using var sha256 = SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""));
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Rewrites the row with a fresh salted hash, clears plain text and keeps the must-change
        /// flag passed in. Unlike the other updates it does not filter on IsActive.
        /// </summary>
        private static void UpdatePasswordStorage(int userId, string password, bool mustChangePassword)
        {
            using var connection = DatabaseService.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
                    UPDATE Users
                    SET PasswordHash = @passwordHash,
                        PasswordText = '',
                        MustChangePassword = @mustChangePassword
                    WHERE Id = @id";
            command.Parameters.AddWithValue("@id", userId);
            command.Parameters.AddWithValue("@passwordHash", HashPassword(password));
            command.Parameters.AddWithValue("@mustChangePassword", mustChangePassword ? 1 : 0);
            command.ExecuteNonQuery();
        }
    }
}
