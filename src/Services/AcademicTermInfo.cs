/*
 * Holds a term's start and end dates, its week count, the current week and a label for each week.
 */
using System;
using System.Collections.Generic;

namespace GaldeRio.Services;

public sealed class AcademicTermInfo
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int WeekCount { get; set; }
    public int CurrentWeek { get; set; }
    public List<string> WeekLabels { get; set; } = [];
}
