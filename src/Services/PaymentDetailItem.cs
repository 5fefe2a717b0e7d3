/*
 * Holds one payment row for detail reports and shows its stored date string in local time.
 */
namespace GaldeRio.Services;

public sealed class PaymentDetailItem
{
    public string? AcademicYear { get; set; }
    public string? Term { get; set; }
    public string? FeeType { get; set; }
    public string? PaymentDate { get; set; }
    public long AmountPesewas { get; set; }

    /// <summary>
    /// An unparseable stored value is returned as-is here, while Time then shows nothing. A parsed
    /// 14:45 appears in Time as 02:45 PM.
    /// </summary>
    public string? Date
    {
        get
        {
            if (!TryParsePaymentDate(out var parsed))
            {
                return PaymentDate;
            }

            return parsed.ToLocalTime().ToString("yyyy-MM-dd");
        }
    }

    public string Time
    {
        get
        {
            if (!TryParsePaymentDate(out var parsed))
            {
                return "";
            }

            return parsed.ToLocalTime().ToString("hh:mm tt");
        }
    }

    public string Amount => Money.Format(AmountPesewas);

    private bool TryParsePaymentDate(out DateTimeOffset date)
    {
        return DateTimeOffset.TryParse(PaymentDate, out date);
    }
}
