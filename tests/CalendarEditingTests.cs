/*
 * Checks CalendarEditing against a fixed zone, so results do not depend on the machine. It covers
 * which events fall on a date, how an editor's days and times become an interval, which inputs are
 * refused, how reminders are read from each stored form and adjusted by the preset boxes, and
 * which zone an event is saved with. Events are written as single-quoted JSON and turned into
 * nodes by Parse.
 */
using System.Globalization;
using static veldevel.Tests.Pages;

namespace veldevel.Tests;

public class CalendarEditingTests
{
    /// <summary>
    /// In winter Oslo is one hour ahead of UTC, so the local midnight that opens a day is 23:00 UTC
    /// of the day before.
    /// </summary>
    private static readonly TimeZoneInfo Oslo = TimeZoneInfo.FindSystemTimeZoneById("Europe/Oslo");

    private static DateTime Day(string day) => DateTime.Parse(day, CultureInfo.InvariantCulture);

    /// <summary>
    /// 22:00–23:30 UTC is 23:00–00:30 in Oslo and reaches the next day, while 21:00–23:00 UTC ends
    /// exactly at local midnight and misses it; an unreadable start or an end before the start is
    /// listed nowhere.
    /// </summary>
    [Theory]
    [InlineData("{'allDay':true,'startsAt':'2024-03-01','endsAt':'2024-03-03'}", "2024-03-02", true)]
    [InlineData("{'allDay':true,'startsAt':'2024-03-01','endsAt':'2024-03-03'}", "2024-03-03", false)] // the end is exclusive
    [InlineData("{'startsAt':'2024-03-01T22:00:00.000Z','endsAt':'2024-03-01T23:30:00.000Z'}", "2024-03-02", true)] // across local midnight
    [InlineData("{'startsAt':'2024-03-01T21:00:00.000Z','endsAt':'2024-03-01T23:00:00.000Z'}", "2024-03-02", false)] // ends at midnight
    [InlineData("{'startsAt':'soon','endsAt':'2024-03-01T23:00:00.000Z'}", "2024-03-01", false)]
    [InlineData("{'startsAt':'2024-03-01T12:00:00.000Z','endsAt':'2024-03-01T11:00:00.000Z'}", "2024-03-01", false)]
    public void OnDateListsTheDaysEvents(string item, string day, bool listed) =>
        Assert.Equal(listed, CalendarEditing.OnDate(Parse(item), DateOnly.FromDateTime(Day(day)), Oslo));

    [Fact]
    public void SavingAnEditedEventBuildsItsTimesRemindersAndZone()
    {
        // useDefaultReminders is on, so the defaults take the place of the stored reminders.
        var existing = Parse("{'id':'e1','allDay':false,'timeZone':'Europe/Oslo','useDefaultReminders':true,'defaultReminders':[60,1440],'reminders':[10080]}");

        // 17:00 and 18:30 in Oslo in winter are 16:00 and 17:30 UTC, written with milliseconds and
        // a Z.
        var (startsAt, endsAt) = CalendarEditing.Interval(Day("2024-03-01"), Day("2024-03-01"), false, "17:00", "18:30", Oslo);
        var saved = CalendarEditing.Reminders(existing, Data.Flag(existing, "useDefaultReminders"));
        var reminders = CalendarEditing.ApplyReminderChoices(saved, new Dictionary<int, bool> { [10080] = true, [1440] = false });

        Assert.Equal(("2024-03-01T16:00:00.000Z", "2024-03-01T17:30:00.000Z"), (startsAt, endsAt));
        // The defaults come back largest first, not in their stored order.
        Assert.Equal([1440, 60], saved);
        // 60 is no preset's, so it stays.
        Assert.Equal([10080, 60], reminders);
        // The stored zone wins over the zone passed in.
        Assert.Equal("Europe/Oslo", CalendarEditing.TimeZoneFor(existing, TimeZoneInfo.Utc));
    }

    /// <summary>
    /// The end date is the day after the last day, so a two-day event ends two days after it
    /// starts.
    /// </summary>
    [Fact]
    public void AnAllDayEventEndsTheDayAfterItsLastDay() =>
        Assert.Equal(("2024-03-01", "2024-03-03"), CalendarEditing.Interval(Day("2024-03-01"), Day("2024-03-02"), true, "", "", Oslo));

    [Theory]
    [InlineData("2024-03-02", "2024-03-01", true, "", "")]
    [InlineData("2024-03-01", "2024-03-01", false, "9.00", "10:00")]
    [InlineData("2024-03-31", "2024-03-31", false, "02:30", "04:00")] // in the spring-forward gap
    [InlineData("2024-03-01", "2024-03-01", false, "10:00", "09:00")]
    public void IntervalRefusesWhatHasNoSingleInterval(string first, string last, bool allDay, string start, string end) =>
        Assert.Throws<InvalidOperationException>(() => CalendarEditing.Interval(Day(first), Day(last), allDay, start, end, Oslo));

    /// <summary>
    /// Duplicates collapse and values come largest first; defaults replace the stored list only
    /// when present, a single reminderMinutes is read as well, and no reminder field gives none.
    /// </summary>
    [Theory]
    [InlineData(null, "10080 1440")] // a new event
    [InlineData("{'reminders':[1440,10080,1440]}", "10080 1440")]
    [InlineData("{'useDefaultReminders':true,'defaultReminders':[60],'reminders':[1440]}", "60")]
    [InlineData("{'useDefaultReminders':true,'reminders':[1440]}", "1440")] // defaults asked for but absent
    [InlineData("{'reminderMinutes':60}", "60")]
    [InlineData("{}", "")]
    public void RemindersReadEachForm(string? item, string expected)
    {
        var existing = item is null ? null : Parse(item);
        Assert.Equal(expected, string.Join(" ", CalendarEditing.Reminders(existing, Data.Flag(existing, "useDefaultReminders"))));
    }

    [Fact]
    public void ANewEventTakesTheZonesIanaId() => Assert.Equal("Europe/Oslo", CalendarEditing.TimeZoneFor(null, Oslo));
}
