/*
 * Carries the figures for one payment receipt: who paid, for which year, term and fee, the bill,
 * amount paid and balance in pesewas, and when.
 */
namespace GaldeRio.Services;

public sealed class PaymentReceiptInfo
{
    public long ReceiptNumber { get; set; }
    public string? StudentName { get; set; }
    public string? ClassLevel { get; set; }
    public string? AcademicYear { get; set; }
    public string? Term { get; set; }
    public string? PaidFor { get; set; }
    public long TotalBillPesewas { get; set; }
    public long AmountPaidPesewas { get; set; }
    public long BalancePesewas { get; set; }
    public string? ProcessedBy { get; set; }
    public DateTimeOffset PaymentDate { get; set; }
}
