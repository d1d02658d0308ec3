/*
 * Decides whether a Console event falls on a local date, encodes edited start and end values, and
 * derives reminder lists and a time zone for saving. All-day events use an exclusive end date:
 * Interval writes the day after the last day, and OnDate checks that the date is before that end.
 * Timed events are stored as UTC instants, and OnDate converts them back to local calendar days.
 * Reminders reads the reminders an event already has, and ApplyReminderChoices layers the user's
 * toggles on top of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace veldevel;

/// <summary>Pure helpers for preserving and constructing Console calendar events.</summary>
internal static class CalendarEditing
{
    /// <summary>Returns true when a local date falls on, or intersects, the item's exclusive interval.</summary>
    public static bool OnDate(JsonNode item, DateOnly date, TimeZoneInfo? local = null)
    {
        // All-day items compare dates directly with no time-zone conversion, so the range
        // 2024-03-01 to 2024-03-03 covers only the 1st and 2nd, and a missing date gives false.
        if (Data.Flag(item, "allDay"))
        {
            var start = FISPointsData.Date(Data.Text(item, "startsAt"));
            var end = FISPointsData.Date(Data.Text(item, "endsAt"));
            return start is { } from && end is { } to && from <= date && date < to;
        }
        local ??= TimeZoneInfo.Local;
        // An unparseable time, or an end that is not after the start, means the item is on no
        // date.
        if (!DateTimeOffset.TryParse(Data.Text(item, "startsAt"),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var starts) ||
            !DateTimeOffset.TryParse(Data.Text(item, "endsAt"),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var ends) || ends <= starts)
        {
            return false;
        }
        var first = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(starts, local).DateTime);
        // One tick is removed so an event ending exactly at local midnight, such as 09:00 to
        // 00:00, does not also match the following day.
        var last = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(ends.AddTicks(-1), local).DateTime);
        return first <= date && date <= last;
    }

    /// <summary>Encodes dates as Console-native all-day dates, or local wall times as UTC instants.</summary>
    public static (string StartsAt, string EndsAt) Interval(DateTime first, DateTime last, bool allDay,
        string startTime, string endTime, TimeZoneInfo? local = null)
    {
        if (allDay)
        {
            if (last.Date < first.Date)
            {
                throw new InvalidOperationException("The last day must be on or after the first day.");
            }
            // Adding a day keeps the end exclusive, so first and last day 2024-03-01 encode as
            // "2024-03-01" and "2024-03-02", which OnDate reads back as that one day.
            return (first.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                last.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        local ??= TimeZoneInfo.Local;
        if (!TimeOnly.TryParseExact(startTime, "HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var start) ||
            !TimeOnly.TryParseExact(endTime, "HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var end))
        {
            throw new InvalidOperationException("Enter valid times in HH:mm format.");
        }
        // Unspecified kind makes ConvertTimeToUtc read the value as wall time in the given zone
        // instead of as machine-local or UTC time.
        var begin = DateTime.SpecifyKind(first.Date.Add(start.ToTimeSpan()), DateTimeKind.Unspecified);
        var stop = DateTime.SpecifyKind(last.Date.Add(end.ToTimeSpan()), DateTimeKind.Unspecified);
        // Invalid wall times make conversion throw, and ambiguous ones map to two instants, so
        // both are rejected here with a readable message.
        if (local.IsInvalidTime(begin) || local.IsInvalidTime(stop) ||
            local.IsAmbiguousTime(begin) || local.IsAmbiguousTime(stop))
        {
            throw new InvalidOperationException("These local times cross a daylight-saving clock change. Choose an unambiguous time.");
        }
        var from = TimeZoneInfo.ConvertTimeToUtc(begin, local);
        var to = TimeZoneInfo.ConvertTimeToUtc(stop, local);
        // This check runs after conversion, so a same-day 10:00 to 09:00 fails, while 22:00 to
        // 01:00 across two days passes.
        if (to <= from) throw new InvalidOperationException("The end must be after the start.");
        return (from.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            to.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A new training event notifies by default. When editing, preserve whichever of Console's two
    /// reminder representations the mobile app returned: training-specific defaults or the event's own list.
    /// </summary>
    public static int[] Reminders(JsonNode? existing, bool defaults)
    {
        // A new event gets 10080 and 1440 minutes, one week and one day before.
        if (existing is null) return [10080, 1440];
        // The training defaults are used only when the caller asks for them and the array is
        // present; otherwise the event's own list is used.
        var source = defaults && existing["defaultReminders"] is JsonArray defaultsList
            ? defaultsList
            : existing["reminders"];
        if (source is JsonArray reminders)
        {
            // Duplicates are dropped and the largest comes first, and an element that is not an
            // integer makes int.Parse throw.
            return Data.Items(reminders).Select(value => int.Parse(value.ToString(),
                    CultureInfo.InvariantCulture))
                .Distinct().OrderDescending().ToArray();
        }
        // If there is no list, a single reminderMinutes value is used, and a missing value gives
        // an empty array.
        return int.TryParse(Data.Text(existing, "reminderMinutes"), out var one)
            ? [one] : Array.Empty<int>();
    }

    /// <summary>Returns one descending active reminder set without losing saved values hidden by presets.</summary>
    public static int[] ApplyReminderChoices(IEnumerable<int> saved, IReadOnlyDictionary<int, bool> choices)
    {
        // Saved values that have no choice entry survive, so saved {30, 10080} with choices {1440:
        // on, 10080: off} gives [1440, 30].
        var values = saved.ToHashSet();
        foreach (var (value, enabled) in choices)
        {
            if (enabled) values.Add(value);
            else values.Remove(value);
        }
        return values.OrderDescending().ToArray();
    }

    /// <summary>Console stores event times in Europe/Oslo or an equivalent IANA zone.</summary>
    public static string TimeZoneFor(JsonNode? existing, TimeZoneInfo? local = null)
    {
        // An existing event keeps its stored zone unchanged.
        var current = Data.Text(existing, "timeZone");
        if (current.Length > 0) return current;
        local ??= TimeZoneInfo.Local;
        if (local.HasIanaId) return local.Id;
        // Windows zone ids are converted to IANA ids, and a failed conversion stops the save
        // instead of storing a Windows id.
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out var iana)
            ? iana
            : throw new InvalidOperationException(
                "Your device time zone could not be identified. Check Windows date and time settings.");
    }
}
