/*
 * Carries a report's title, subtitle, table of rows and formatted total together.
 */
using System.Data;

namespace GaldeRio.Services;

public sealed class ReportResult
{
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public DataTable? Data { get; set; }
    public string? TotalText { get; set; }
}
