/*
 * Sends the school owner SMS totals of recorded fee income on a daily, weekly and termly schedule.
 * A one-minute WPF dispatcher timer runs a guarded check. The check tests each schedule against
 * the current time and a last-sent key kept in settings, sums Payments between exact timestamp
 * bounds, fills a template and sends it through SmsService. A key is saved only after a successful
 * send or a zero-income skip, so a failed send is tried again on the next tick. Errors and the
 * latest outcome go to settings rather than being thrown.
 */
using System.Windows.Threading;

namespace GaldeRio.Services;

public static class OwnerIncomeSmsService
{
    /// <summary>
    /// Local times of day from which each schedule is due; any check at or after the time, on the
    /// right day, qualifies.
    /// </summary>
    private static readonly TimeSpan DailySendTime = new TimeSpan(14, 45, 0);
    private static readonly TimeSpan WeeklySendTime = new TimeSpan(13, 45, 0);
    private static readonly TimeSpan TermlySendTime = new TimeSpan(12, 0, 0);
    private const int TermlyDaysBeforeEnd = 7;
    private const string OwnerSenderId = "ZENNEBEX 27";

    /// <summary>
    /// Created once by StartAutomaticOwnerIncomeSms; a non-null value means the schedule is already
    /// running.
    /// </summary>
    private static DispatcherTimer? timer;
    /// <summary>
    /// Set while a check is in progress. Ticks arrive on the UI thread, so this plain flag is
    /// enough to stop a slow async send from overlapping the next tick.
    /// </summary>
    private static bool isChecking;

    public static void StartAutomaticOwnerIncomeSms()
    {
        // Repeated calls return here, so only one timer ever ticks.
        if (timer is not null)
        {
            return;
        }

        timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(1)
        };

        timer.Tick += async (_, _) =>
        {
            await TrySendDueMessagesAsync();
        };

        timer.Start();
        // Runs a first check at once instead of waiting a minute for the first tick. The task is
        // discarded because TrySendDueMessagesAsync catches its own errors.
        _ = TrySendDueMessagesAsync();
    }

    private static async Task TrySendDueMessagesAsync()
    {
        if (isChecking)
        {
            return;
        }

        isChecking = true;

        try
        {
            await CheckAndSendDueMessagesAsync(DateTime.Now);
        }
        catch (Exception ex)
        {
            // Exceptions are stored as the last error instead of escaping the async tick handler.
            DatabaseService.SaveSetting("OwnerIncomeSms:LastError", $"{DateTimeOffset.Now:O} - {ex.Message}");
        }
        finally
        {
            isChecking = false;
        }
    }

    /// <summary>
    /// Takes the moment to check as a parameter and does nothing without an owner number or a
    /// configured SMS service. The three schedules are tested independently, so one call may send
    /// more than one message.
    /// </summary>
    public static async Task CheckAndSendDueMessagesAsync(DateTime now)
    {
        var owner = OwnerProfileService.GetProfile();

        if (string.IsNullOrWhiteSpace(owner.OwnerNumber))
        {
            return;
        }

        if (!SmsService.IsConfigured)
        {
            return;
        }

        // Daily rule: one message every day at 2:45 PM.
        // Covers yesterday 2:45 PM up to today 2:45 PM.
        // No-income days are skipped so the owner is not charged.
        if (now.TimeOfDay >= DailySendTime)
        {
            // The key is the calendar date, so once a message is sent or skipped at 15:00, the
            // 15:01 check finds the key and sends nothing.
            var todayKey = now.ToString("yyyy-MM-dd");

            if (DatabaseService.GetSetting("OwnerIncomeSms:DailyLastSent", "") != todayKey)
            {
                var dailyBoundary = now.Date.Add(DailySendTime);
                var boundaryOffset = ToLocalOffset(dailyBoundary);
                // The window is always yesterday 14:45 (exclusive) to today 14:45 (inclusive),
                // whatever time the check runs. A check at 18:00 still stops at 14:45, and
                // payments after that fall into tomorrow's window.
                var dailyStart = boundaryOffset.AddDays(-1);

                await SendIncomeMessageAsync(
                    owner,
                    "Daily",
                    dailyStart,
                    boundaryOffset,
                    "OwnerIncomeSms:DailyLastSent",
                    todayKey,
                    skipWhenZero: true,
                    note: "This daily total covers payments recorded after yesterday 2:45 PM through today 2:45 PM. Payments recorded after 2:45 PM are carried into tomorrow's owner income SMS.");
            }
        }

        // Weekly rule: Friday at 1:45 PM, covering Monday through Friday.
        if (now.DayOfWeek == DayOfWeek.Friday && now.TimeOfDay >= WeeklySendTime)
        {
            // On a Friday, four days back is Monday, and that Monday's date keys the week so it is
            // sent once.
            var weekStart = now.Date.AddDays(-4); // Monday
            var weekKey = weekStart.ToString("yyyy-MM-dd");

            if (DatabaseService.GetSetting("OwnerIncomeSms:WeeklyLastSent", "") != weekKey)
            {
                // The start is one tick before Monday 00:00, so the exclusive bound still takes in
                // a payment stamped exactly at midnight. The end is the actual check time, not
                // 13:45.
                await SendIncomeMessageAsync(
                    owner,
                    "Weekly",
                    ToLocalOffset(weekStart.Date).AddTicks(-1),
                    ToLocalOffset(now),
                    "OwnerIncomeSms:WeeklyLastSent",
                    weekKey,
                    skipWhenZero: false,
                    note: "");
            }
        }

        // Termly rule: exactly 7 days before the real current term ends at 12:00 PM.
        var cycle = DatabaseService.GetAcademicCycle();
        var term = DatabaseService.GetActiveTermInfo();

        // The date match is exact, so the termly message is only considered on that one calendar
        // day, from 12:00 on; a term with no end date never qualifies.
        if (term.EndDate.HasValue && now.Date == term.EndDate.Value.Date.AddDays(-TermlyDaysBeforeEnd) && now.TimeOfDay >= TermlySendTime)
        {
            // Year, term and day offset together key the message, so each term is sent once.
            var termlyKey = $"{cycle.Year}|{cycle.Term}|{TermlyDaysBeforeEnd}DaysBeforeEnd";

            if (DatabaseService.GetSetting("OwnerIncomeSms:TermlyLastSent", "") != termlyKey)
            {
                // A term without a StartDate falls back to today's midnight, so the window then
                // covers only today.
                await SendIncomeMessageAsync(
                    owner,
                    "Termly",
                    ToLocalOffset((term.StartDate ?? now.Date).Date).AddTicks(-1),
                    ToLocalOffset(now),
                    "OwnerIncomeSms:TermlyLastSent",
                    termlyKey,
                    skipWhenZero: false,
                    note: "");
            }
        }
    }

    private static async Task SendIncomeMessageAsync(
        OwnerProfile owner,
        string period,
        DateTimeOffset startExclusive,
        DateTimeOffset endInclusive,
        string sentSettingKey,
        string sentSettingValue,
        bool skipWhenZero,
        string note)
    {
        var totalIncome = GetIncomeTotalPesewas(startExclusive, endInclusive);

        // A zero-income window still saves its key, so the skip is final for that period and is
        // not re-checked every minute.
        if (skipWhenZero && totalIncome <= 0)
        {
            DatabaseService.SaveSetting(sentSettingKey, sentSettingValue);
            DatabaseService.SaveSetting("OwnerIncomeSms:LastError", "");
            DatabaseService.SaveSetting("OwnerIncomeSms:LastSentMessage", $"{DateTimeOffset.Now:O} - {period} skipped - no income in reporting window");
            return;
        }

        var message = RenderMessage(owner, period, startExclusive.LocalDateTime, endInclusive.LocalDateTime, totalIncome, note);

        var result = await SmsService.SendSmsAsync(owner.OwnerNumber, message, OwnerSenderId);

        if (result.Success)
        {
            DatabaseService.SaveSetting(sentSettingKey, sentSettingValue);
            DatabaseService.SaveSetting("OwnerIncomeSms:LastError", "");
            DatabaseService.SaveSetting("OwnerIncomeSms:LastSentMessage", $"{DateTimeOffset.Now:O} - {period} - {Money.Format(totalIncome)}");
        }
        else
        {
            // The sent key is left unsaved, so the next tick retries the same period.
            DatabaseService.SaveSetting("OwnerIncomeSms:LastError", $"{DateTimeOffset.Now:O} - {period} - {result.Message}");
        }
    }

    private static long GetIncomeTotalPesewas(DateTimeOffset startExclusive, DateTimeOffset endInclusive)
    {
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();

        // COALESCE turns an empty window into 0 instead of NULL.
        command.CommandText = @"
                    SELECT COALESCE(SUM(AmountPesewas), 0)
                    FROM Payments
                    WHERE PaymentDate > @startDateTime
                      AND PaymentDate <= @endDateTime";

        // This deliberately uses exact timestamp boundaries.
        // No date-only comparison, because payments recorded after 2:45 PM must roll to the next period.
        command.Parameters.AddWithValue("@startDateTime", startExclusive.ToString("O"));
        // Bounds are round-trip strings with offsets, compared as text by SQLite. They order
        // correctly against stored PaymentDate values written in the same format and offset.
        command.Parameters.AddWithValue("@endDateTime", endInclusive.ToString("O"));

        return Convert.ToInt64(command.ExecuteScalar());
    }

    private static string RenderMessage(
        OwnerProfile owner,
        string period,
        DateTime startDate,
        DateTime endDate,
        long totalIncome,
        string note)
    {
        // Each period can have its own template setting, for example
        // OwnerIncomeSms:WeeklyTemplate, with the built-in text as the fallback.
        var template = DatabaseService.GetSetting(
            $"OwnerIncomeSms:{period}Template",
            "Dear {OwnerName}, {SchoolName} {Period} income update: {TotalIncome} collected from {StartDate} to {EndDate}. {Note}");

        var result = template
            .Replace("{OwnerName}", string.IsNullOrWhiteSpace(owner.OwnerName) ? "Owner" : owner.OwnerName.Trim())
            .Replace("{SchoolName}", string.IsNullOrWhiteSpace(owner.SchoolName) ? "your school" : owner.SchoolName.Trim())
            .Replace("{Period}", period.ToLowerInvariant())
            .Replace("{TotalIncome}", Money.Format(totalIncome))
            .Replace("{StartDate}", startDate.ToString("yyyy-MM-dd HH:mm"))
            .Replace("{EndDate}", endDate.ToString("yyyy-MM-dd HH:mm"))
            .Replace("{Note}", note ?? "");

        // A custom template without {Note} still gets a non-blank note appended. The final Trim
        // removes the trailing space the default template leaves when the note is empty.
        if (!string.IsNullOrWhiteSpace(note) && !result.Contains(note))
        {
            result = $"{result} {note}";
        }

        return result.Trim();
    }

    /// <summary>
    /// UTC values are shifted to local time, unspecified ones are taken as already local, and local
    /// ones pass through unchanged.
    /// </summary>
    private static DateTimeOffset ToLocalOffset(DateTime dateTime)
    {
        if (dateTime.Kind == DateTimeKind.Utc)
        {
            dateTime = dateTime.ToLocalTime();
        }
        else if (dateTime.Kind == DateTimeKind.Unspecified)
        {
            dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
        }

        return new DateTimeOffset(dateTime);
    }
}
