/*
 * Lets staff find students, then list, overwrite or delete their recorded payments directly in
 * SQLite. GetStudents feeds the student picker, GetPayments lists one student's rows, and
 * UpdatePayment and DeletePayment change a single row by Id. Both writes turn the payment
 * protection triggers off on their own connection. They turn them back on in a finally block, so
 * the triggers are restored even when the statement throws.
 */
namespace GaldeRio.Services;

public static class PaymentMaintenanceService
{
    public sealed class PaymentEditStudent
    {
        public int Id { get; set; }
        public string? FullName { get; set; }
        public string? ClassLevel { get; set; }
    }

    public sealed class EditablePayment
    {
        public int Id { get; set; }
        public int StudentId { get; set; }
        public string? FeeType { get; set; }
        public long AmountPesewas { get; set; }
        public string Amount => Money.Format(AmountPesewas);
        public string? AcademicYear { get; set; }
        public string? Term { get; set; }
        public string? PaymentDate { get; set; }

        /// <summary>
        /// An unparseable stored date is shown exactly as stored; a parsed one is converted to
        /// local time in 12-hour form.
        /// </summary>
        public string? PaymentDateDisplay
        {
            get
            {
                if (!DateTimeOffset.TryParse(PaymentDate, out var parsed))
                {
                    return PaymentDate;
                }

                return parsed.ToLocalTime().ToString("yyyy-MM-dd hh:mm tt");
            }
        }
    }

    public static List<PaymentEditStudent> GetStudents(string? classLevel, string? searchText)
    {
        var items = new List<PaymentEditStudent>();

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();

        // FullName adds the middle name only when it is not blank. A first name, a null middle
        // name and a last name give "First Last" with a single space.
        command.CommandText = @"
                    SELECT
                        Id,
                        FirstName ||
                            CASE WHEN trim(COALESCE(MiddleName, '')) = '' THEN '' ELSE ' ' || trim(MiddleName) END ||
                            ' ' || LastName AS FullName,
                        ClassLevel
                    FROM Students
                    WHERE (@classLevel = '' OR ClassLevel = @classLevel)
                      AND (
                            @search = ''
                            OR CAST(Id AS TEXT) LIKE @searchLike
                            OR FirstName LIKE @searchLike
                            OR MiddleName LIKE @searchLike
                            OR LastName LIKE @searchLike
                            OR (FirstName || ' ' || LastName) LIKE @searchLike
                            OR (FirstName || ' ' || COALESCE(MiddleName, '') || ' ' || LastName) LIKE @searchLike
                      )
                    ORDER BY ClassLevel, LastName, FirstName";

        // An empty class level matches every class. The search is tested for emptiness untrimmed
        // but matched trimmed, so a search of only spaces passes the '' test yet becomes '%%',
        // which matches every row. Id is compared as text, so "12" also finds Id 112.
        command.Parameters.AddWithValue("@classLevel", classLevel ?? "");
        command.Parameters.AddWithValue("@search", searchText ?? "");
        command.Parameters.AddWithValue("@searchLike", "%" + (searchText ?? "").Trim() + "%");

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            items.Add(new PaymentEditStudent
            {
                Id = Convert.ToInt32(reader["Id"]),
                FullName = reader["FullName"].ToString(),
                ClassLevel = reader["ClassLevel"].ToString()
            });
        }

        return items;
    }

    public static List<EditablePayment> GetPayments(int studentId)
    {
        var items = new List<EditablePayment>();

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();

        // Newest first, ordered by the stored date text.
        command.CommandText = @"
                    SELECT Id, StudentId, FeeType, AmountPesewas, PaymentDate, Term, AcademicYear
                    FROM Payments
                    WHERE StudentId = @studentId
                    ORDER BY PaymentDate DESC";

        command.Parameters.AddWithValue("@studentId", studentId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            items.Add(new EditablePayment
            {
                Id = Convert.ToInt32(reader["Id"]),
                StudentId = Convert.ToInt32(reader["StudentId"]),
                FeeType = reader["FeeType"].ToString(),
                AmountPesewas = Convert.ToInt64(reader["AmountPesewas"]),
                PaymentDate = reader["PaymentDate"].ToString(),
                Term = reader["Term"].ToString(),
                AcademicYear = reader["AcademicYear"].ToString()
            });
        }

        return items;
    }

    /// <summary>
    /// Replaces the fee type, amount, year and term of one payment, leaving StudentId and
    /// PaymentDate as they were. An Id with no row updates nothing and raises no error.
    /// </summary>
    public static void UpdatePayment(int paymentId, string feeType, long amountPesewas, string academicYear, string term)
    {
        using var connection = DatabaseService.OpenConnection();

        try
        {
            DatabaseService.DisablePaymentProtectionTriggers(connection);

            using var command = connection.CreateCommand();

            // This is a complete replacement, not a mini-payment.
            // The entered amount becomes the total paid for that fee/term.
            // The fee bill remains unchanged.
            // Example:
            // Tuition bill: GHS 1,200.00, Amount = GHS 500.00, Balance = GHS 700.00
            // Entered amount: GHS 1,000.00, then Amount = GHS 1,000.00, Balance = GHS 200.00
            command.CommandText = @"
                            UPDATE Payments
                            SET FeeType = @feeType,
                                Amount = @legacyAmount,
                                AmountPesewas = @amountPesewas,
                                AcademicYear = @academicYear,
                                Term = @term
                            WHERE Id = @id";

            command.Parameters.AddWithValue("@id", paymentId);
            command.Parameters.AddWithValue("@feeType", feeType);
            // The amount is written to both the decimal Amount column and AmountPesewas, so
            // readers of either column see the new value.
            command.Parameters.AddWithValue("@legacyAmount", Money.ToDecimal(amountPesewas));
            command.Parameters.AddWithValue("@amountPesewas", amountPesewas);
            command.Parameters.AddWithValue("@academicYear", academicYear);
            command.Parameters.AddWithValue("@term", term);

            command.ExecuteNonQuery();
        }
        finally
        {
            DatabaseService.EnablePaymentProtectionTriggers(connection);
        }
    }

    /// <summary>
    /// Removes the row outright; an unknown Id deletes nothing and raises no error.
    /// </summary>
    public static void DeletePayment(int paymentId)
    {
        using var connection = DatabaseService.OpenConnection();

        try
        {
            DatabaseService.DisablePaymentProtectionTriggers(connection);

            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM Payments WHERE Id = @id";
            command.Parameters.AddWithValue("@id", paymentId);
            command.ExecuteNonQuery();
        }
        finally
        {
            DatabaseService.EnablePaymentProtectionTriggers(connection);
        }
    }
}
