/*
 * Builds the whole window in code and talks to the service over HTTP. Refresh loads the workspace
 * through WorkspaceHistory.Fetch and fills the training list, the comparison's athlete list, the
 * FIS athlete box and the events that the calendar tab filters by day. Choosing an FIS athlete
 * fetches that athlete's lists into the lists field, and DrawPoints rebuilds the chart and list
 * from them whenever a filter changes. Save posts the edited event and merges the stored answer
 * back into events. User actions go through Run, so failures land in the status line, and each
 * kind of fetch has its own CancellationTokenSource that Restart replaces, so a newer request
 * cancels the older one.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace veldevel;

/// <summary>
/// The main window, built in code: it makes the service's requests and joins the training history,
/// the performance comparison, the FIS points trend and the calendar editor, one tab each.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// The service address comes from VELDEVEL_URL when it is set and non-empty, otherwise the
    /// local default; Get and Post pass relative paths that resolve against it.
    /// </summary>
    private readonly HttpClient client = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("VELDEVEL_URL") is { Length: > 0 } url ? url : "http://localhost:5080"),
    };
    private readonly TextBlock status = new() { Margin = new Thickness(6, 0, 6, 4), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Holds the season's first year; Season parses it and throws on anything that is not a whole
    /// number, and Run turns that into a status message.
    /// </summary>
    private readonly TextBox seasonBox = new() { Width = 60, Text = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture) };
    private readonly ListBox training = new();
    /// <summary>
    /// Index 0 means no discipline filter: Compare sends null for it and the item's text otherwise.
    /// </summary>
    private readonly ComboBox comparisonDiscipline = new() { ItemsSource = new[] { "All", "SL", "GS", "SG", "DH" }, SelectedIndex = 0 };
    /// <summary>
    /// Index 1 sends mode "averages"; index 0 sends no mode at all.
    /// </summary>
    private readonly ComboBox comparisonMode = new() { ItemsSource = new[] { "Shared ranking", "Season averages" }, SelectedIndex = 0 };
    /// <summary>
    /// Each item's Tag is an athlete id string, which Compare reads back with a cast.
    /// </summary>
    private readonly ListBox comparisonAthletes = new() { SelectionMode = SelectionMode.Multiple, Height = 90 };
    private readonly TextBlock comparison = new() { Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Each item's Tag is the whole athlete node, since LoadPoints needs its fields to choose the
    /// system and code.
    /// </summary>
    private readonly ComboBox fisAthlete = new() { Width = 200 };
    private readonly TextBlock federation = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox fisDiscipline = new() { ItemsSource = FISPointsData.Disciplines, SelectedIndex = 0 };
    private readonly CheckBox seasonOnly = new() { Content = "This season only" };
    private readonly CheckBox latest = new() { Content = "Latest 12 lists" };
    /// <summary>
    /// Place reads Width and Height to scale the trend, so the drawing follows this fixed size.
    /// </summary>
    private readonly Canvas chart = new() { Width = 640, Height = 220, Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ListBox fisPoints = new();
    private readonly Button official = new() { Content = "Open official list", IsEnabled = false };
    private readonly DatePicker day = new() { SelectedDate = DateTime.Today };
    private readonly ListBox dayEvents = new() { Height = 180 };
    private readonly TextBox title = new() { Width = 320 };
    private readonly DatePicker first = new(), last = new();
    private readonly CheckBox allDay = new() { Content = "All day" };
    private readonly TextBox startTime = new() { Width = 60 }, endTime = new() { Width = 60 };
    /// <summary>
    /// These boxes stand for the 10080-minute (week) and 1440-minute (day) reminder presets that
    /// Edit and Save use.
    /// </summary>
    private readonly CheckBox weekBefore = new() { Content = "1 week before" }, dayBefore = new() { Content = "1 day before" };
    /// <summary>
    /// The workspace's events: replaced by Refresh, updated in place by Save, and filtered by
    /// ShowDay.
    /// </summary>
    private List<JsonNode> events = [];
    /// <summary>
    /// The fetched lists of the chosen FIS athlete; null while none are loaded, and then DrawPoints
    /// leaves the chart and list empty.
    /// </summary>
    private JsonNode[]? lists;
    /// <summary>
    /// The event the editor was filled from, or null for a new one; Save clones it so fields the
    /// editor does not show are kept.
    /// </summary>
    private JsonNode? editing;
    /// <summary>
    /// The reminders read when the editor was filled; Save combines them with the two preset boxes.
    /// </summary>
    private int[] editingReminders = [];
    /// <summary>
    /// One source per kind of fetch, so Restart cancels only the older run of the same kind.
    /// </summary>
    private CancellationTokenSource? refreshing, comparing, fetchingPoints;

    public MainWindow()
    {
        Title = "veldevel";
        Width = 1000;
        Height = 740;
        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Training", Content = training });
        tabs.Items.Add(new TabItem
        {
            Header = "Comparison",
            Content = Docked(
                Row(new Label { Content = "Discipline" }, comparisonDiscipline, comparisonMode, Clickable("Compare", Compare)),
                new Label { Content = "Athletes (none chosen compares all)" },
                comparisonAthletes,
                new ScrollViewer { Content = comparison }),
        });
        tabs.Items.Add(new TabItem
        {
            Header = "FIS points",
            Content = Docked(Row(fisAthlete, federation, fisDiscipline, seasonOnly, latest), chart, Row(official), fisPoints),
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Calendar",
            Content = Docked(
                Row(new Label { Content = "Day" }, day, Clickable("New event", () => Edit(null))),
                dayEvents,
                Row(new Label { Content = "Title" }, title),
                Row(new Label { Content = "First day" }, first, new Label { Content = "Last day" }, last, allDay),
                Row(new Label { Content = "Start (HH:mm)" }, startTime, new Label { Content = "End (HH:mm)" }, endTime),
                Row(weekBefore, dayBefore, Clickable("Save", () => Run("Saving the event…", Save)))),
        });
        // The season row and status line sit above the tabs; as the last part passed to Docked,
        // the tabs take the rest of the window.
        Content = Docked(Row(new Label { Content = "Season" }, seasonBox, Clickable("Refresh", Refresh)), status, tabs);

        // Choosing an athlete is the only change here that fetches; LoadPoints wraps its own work
        // in Run.
        fisAthlete.SelectionChanged += (_, _) => LoadPoints();
        // The discipline, the season and the boxes only rebuild the trend from the lists already fetched.
        fisDiscipline.SelectionChanged += (_, _) => Run(DrawPoints);
        // DrawPoints reads Season only when the season box is ticked, so typing a non-number fails
        // only then, with the message in the status line.
        seasonBox.TextChanged += (_, _) => Run(DrawPoints);
        seasonOnly.Click += (_, _) => Run(DrawPoints);
        latest.Click += (_, _) => Run(DrawPoints);
        // The button is enabled only while the selected point's link passes
        // FISPointsData.OfficialUrl.
        fisPoints.SelectionChanged += (_, _) => official.IsEnabled = OfficialUrl() is not null;
        // The null-forgiving call rests on the button being enabled only when OfficialUrl gives a
        // link; UseShellExecute hands that link to the system's default handler.
        official.Click += (_, _) => Run(() => Process.Start(new ProcessStartInfo(OfficialUrl()!) { UseShellExecute = true }));
        day.SelectedDateChanged += (_, _) => ShowDay();
        dayEvents.SelectionChanged += (_, _) => Run(() =>
        {
            // Only items built by ShowDay carry an event in Tag; when the selection is cleared,
            // SelectedItem is null and the editor keeps its contents.
            if (dayEvents.SelectedItem is ListBoxItem { Tag: JsonNode item }) Edit(item);
        });
        Loaded += (_, _) => Refresh();
    }

    /// <summary>Fetches the whole training history; the workspace it merges feeds the other tabs.</summary>
    private void Refresh()
    {
        // The token is taken before Run, so a second Refresh cancels this one, and Run stays
        // silent about that cancellation because it checks this same token.
        var token = Restart(ref refreshing);
        Run("Loading the workspace…", async () =>
        {
            var workspace = await WorkspaceHistory.Fetch(Get, token);
            JsonNode[] athletes = [.. workspace["athletes"].Items()];
            // Falls back to the id when an athlete has no name.
            string Named(JsonNode athlete) => Data.Text(athlete, "name", Data.Text(athlete, "id"));
            events = [.. workspace["events"].Items()];
            // Each key of recordings is shown with the name of the athlete whose id matches it, or
            // with the key itself; a key a7 with no matching athlete and three entries reads "a7:
            // 3 recordings".
            training.ItemsSource = ((JsonObject)workspace["recordings"]!).Select(pair =>
                $"{Data.Text(athletes.FirstOrDefault(athlete => Data.Text(athlete, "id") == pair.Key), "name", pair.Key)}: {pair.Value.Items().Count()} recordings").ToArray();
            comparisonAthletes.ItemsSource = athletes.Select(athlete =>
                new ListBoxItem { Content = Named(athlete), Tag = Data.Text(athlete, "id") }).ToArray();
            fisAthlete.ItemsSource = athletes.Select(athlete =>
                new ComboBoxItem { Content = Named(athlete), Tag = athlete }).ToArray();
            ShowDay();
        }, token);
    }

    /// <summary>A newer comparison replaces a running one; each page is shown as soon as it is checked.</summary>
    private void Compare()
    {
        var token = Restart(ref comparing);
        // The selection is read at click time; an empty selection sends null, which asks for all
        // athletes.
        string[] chosen = [.. comparisonAthletes.SelectedItems.Cast<ListBoxItem>().Select(item => (string)item.Tag)];
        // Season() runs inside the job, so a bad season box fails in the status line instead of
        // escaping the click; ShowComparison is handed over as the callback that receives each
        // snapshot.
        Run("Comparing…", () => PerformanceComparisonData.Fetch(Get, Season(),
            comparisonDiscipline.SelectedIndex == 0 ? null : (string)comparisonDiscipline.SelectedItem,
            ShowComparison, token, athletes: chosen.Length > 0 ? chosen : null,
            mode: comparisonMode.SelectedIndex == 1 ? "averages" : null), token);
    }

    /// <summary>
    /// The blocks are the training description, one per training row, the race description, one per
    /// race row, then the coverage, separated by a blank line.
    /// </summary>
    private void ShowComparison(PerformanceComparisonSnapshot snapshot) =>
        comparison.Text = string.Join("\n\n", [snapshot.TrainingDescription, .. snapshot.Training.Select(Describe),
            snapshot.RaceDescription, .. snapshot.Races.Select(Describe), snapshot.Coverage]);

    /// <summary>
    /// The rank prefix appears only for ranked rows, and each detail follows on its own indented
    /// line; rank 2, name A, value 1.5 and a label give "#2  A   1.5   label".
    /// </summary>
    private static string Describe(PerformanceComparisonRow row) =>
        string.Join("\n      ", [$"{(row.Rank is { } rank ? $"#{rank}  " : "")}{row.Name}   {row.PrimaryValue}   {row.PrimaryLabel}", .. row.Details]);

    /// <summary>Fetches the chosen athlete's published lists under the system and code that apply to the season.</summary>
    private void LoadPoints()
    {
        // Only items built by Refresh carry an athlete in Tag; a cleared selection does nothing.
        if (fisAthlete.SelectedItem is not ComboBoxItem { Tag: JsonNode athlete }) return;
        var token = Restart(ref fetchingPoints);
        Run("Loading FIS points…", async () =>
        {
            // The system and code depend on the season as well as the athlete, so a changed season
            // box takes effect on the next athlete choice, not on its own.
            var (system, code) = FISPointsData.Federation(athlete, Season());
            federation.Text = $"{system} {code}";
            // The previous athlete's trend is cleared so it never stands beside this athlete's code.
            lists = null;
            DrawPoints();
            // Both values are escaped because they come from the athlete's data; Lists throws a
            // ServiceException with status 502 for an answer without a usable lists array, as the
            // tests show.
            lists = FISPointsData.Lists(await Get(
                $"/api/fis-points?system={Uri.EscapeDataString(system)}&code={Uri.EscapeDataString(code)}", token));
            DrawPoints();
        }, token);
    }

    /// <summary>Draws each segment of the trend as its own line, every point marked so a one-point segment shows.</summary>
    private void DrawPoints()
    {
        // Clearing first means the early return below leaves an empty chart and list.
        chart.Children.Clear();
        fisPoints.ItemsSource = null;
        if (lists is null) return;
        // The season box passes the season's end year, Season() + 1, so 2024 becomes 2025; Season
        // is read only when the box is ticked.
        var trend = FISPointsData.Build(lists, (string)fisDiscipline.SelectedItem,
            seasonOnly.IsChecked == true ? Season() + 1 : null, latest.IsChecked == true);
        // Where dates are used, a point without validFrom has no place on the axis: it is listed, not drawn.
        var plotted = trend.Plotted.Where(point => !trend.UsesDates || point.From is not null).ToArray();
        if (plotted.Length > 0)
        {
            // The x axis is the validFrom day number when the trend uses dates, otherwise the
            // point's index.
            double X(FISPoint point) => trend.UsesDates ? point.From!.Value.DayNumber : point.Index;
            var (left, right) = (plotted.Min(X), plotted.Max(X));
            var (low, high) = (plotted.Min(point => point.Value!.Value), plotted.Max(point => point.Value!.Value));
            // Maps x into 10..Width-10 and values from Height-10 up to 10, so higher values sit
            // higher; the Math.Max guards keep a single x or a flat line from dividing by zero.
            // With left 0, right 10 and Width 640, x 5 lands at 10 + 0.5 × 620 = 320.
            Point Place(FISPoint point) => new(
                10 + (X(point) - left) / Math.Max(right - left, 1) * (chart.Width - 20),
                chart.Height - 10 - (point.Value!.Value - low) / Math.Max(high - low, 1e-9) * (chart.Height - 20));
            // Grouping by Segment makes a gap in the values break the line instead of bridging it.
            foreach (var segment in plotted.GroupBy(point => point.Segment))
            {
                chart.Children.Add(new Polyline { Points = [.. segment.Select(Place)], Stroke = Brushes.SteelBlue, StrokeThickness = 2 });
            }
            foreach (var point in plotted)
            {
                // The 6-pixel dot is shifted by 3 pixels on each axis so that its centre sits on
                // the point.
                var (mark, at) = (new Ellipse { Width = 6, Height = 6, Fill = Brushes.SteelBlue }, Place(point));
                Canvas.SetLeft(mark, at.X - 3);
                Canvas.SetTop(mark, at.Y - 3);
                chart.Children.Add(mark);
            }
        }
        // The list shows every point, including those left off the chart, with a dash for a
        // missing value; Tag keeps the point for OfficialUrl.
        fisPoints.ItemsSource = trend.Points.Select(point => new ListBoxItem
        {
            Content = $"{point.Label}: {point.Value?.ToString(CultureInfo.CurrentCulture) ?? "—"}"
                + (point.From is { } from ? $" · from {from:d}" : "") + (point.To is { } to ? $" to {to:d}" : ""),
            Tag = point,
        }).ToArray();
    }

    /// <summary>
    /// Null without a selected point or when FISPointsData.OfficialUrl rejects its link; the tests
    /// show it keeps only https links on the FIS host with no port or user info.
    /// </summary>
    private string? OfficialUrl() =>
        fisPoints.SelectedItem is ListBoxItem { Tag: FISPoint point } ? FISPointsData.OfficialUrl(point.Url) : null;

    /// <summary>Lists the workspace's events that touch the chosen day.</summary>
    private void ShowDay()
    {
        // With no date picked, today is used.
        var date = DateOnly.FromDateTime(day.SelectedDate ?? DateTime.Today);
        dayEvents.ItemsSource = events.Where(item => CalendarEditing.OnDate(item, date)).Select(item =>
        {
            // Timed events show local date and short time, all-day ones their first and last day.
            var (starts, ends) = Bounds(item);
            return new ListBoxItem
            {
                Content = $"{Data.Text(item, "title")}   " + (Data.Flag(item, "allDay") ? $"all day, {starts:d} – {ends:d}" : $"{starts:g} – {ends:g}"),
                Tag = item,
            };
        }).ToArray();
    }

    /// <summary>Fills the editor from an event, or clears it for a new one (null).</summary>
    private void Edit(JsonNode? existing)
    {
        // Save reads editing to decide whether it updates a stored event or creates one.
        editing = existing;
        // The reminders are read once here, from the defaults or the stored list as
        // useDefaultReminders says; for a new event the tests show both presets.
        editingReminders = CalendarEditing.Reminders(existing, Data.Flag(existing, "useDefaultReminders"));
        var (starts, ends) = Bounds(existing);
        title.Text = Data.Text(existing, "title");
        allDay.IsChecked = Data.Flag(existing, "allDay");
        // A new event, or one without readable times, defaults both days to the picked day.
        first.SelectedDate = starts?.Date ?? day.SelectedDate;
        last.SelectedDate = ends?.Date ?? day.SelectedDate;
        // All-day events and missing times leave the time boxes empty.
        startTime.Text = allDay.IsChecked == true ? "" : starts?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "";
        endTime.Text = allDay.IsChecked == true ? "" : ends?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "";
        // The boxes show whether each preset is among the reminders; other values stay in
        // editingReminders untouched.
        weekBefore.IsChecked = editingReminders.Contains(10080);
        dayBefore.IsChecked = editingReminders.Contains(1440);
    }

    /// <summary>
    /// The first and last moment as the editor shows them: local times for a timed event, and for an
    /// all-day event its first day and the day before its exclusive end.
    /// </summary>
    private static (DateTime? Starts, DateTime? Ends) Bounds(JsonNode? item) => Data.Flag(item, "allDay")
        ? (FISPointsData.Date(Data.Text(item, "startsAt"))?.ToDateTime(TimeOnly.MinValue),
            FISPointsData.Date(Data.Text(item, "endsAt"))?.AddDays(-1).ToDateTime(TimeOnly.MinValue))
        : (Local(item, "startsAt"), Local(item, "endsAt"));

    /// <summary>
    /// A missing or unreadable timestamp gives null, so the editor and day list show nothing for
    /// it; a parsed offset is converted to this machine's local time.
    /// </summary>
    private static DateTime? Local(JsonNode? item, string key) =>
        DateTimeOffset.TryParse(Data.Text(item, key), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? at.LocalDateTime : null;

    /// <summary>Saves the editor's event; every refusal comes before the request, so nothing is sent then.</summary>
    private async Task Save()
    {
        // Interval throws InvalidOperationException for input with no single interval; the tests
        // cover a last day before the first, a time with a dot, a local time skipped by the clock
        // change, and an end before the start.
        var (startsAt, endsAt) = CalendarEditing.Interval(
            first.SelectedDate ?? throw new InvalidOperationException("Choose the first day."),
            last.SelectedDate ?? throw new InvalidOperationException("Choose the last day."),
            allDay.IsChecked == true, startTime.Text, endTime.Text);
        // Per the tests, ticked presets are added, unticked ones removed and other values kept:
        // stored 1440 and 60 with the week ticked and the day not give 10080 and 60.
        var reminders = CalendarEditing.ApplyReminderChoices(editingReminders,
            new Dictionary<int, bool> { [10080] = weekBefore.IsChecked == true, [1440] = dayBefore.IsChecked == true });
        // Cloning keeps the id and any fields the editor does not show; a new event starts as an
        // empty object, without an id.
        var body = editing?.DeepClone() ?? new JsonObject();
        body["title"] = title.Text;
        body["startsAt"] = startsAt;
        body["endsAt"] = endsAt;
        body["allDay"] = allDay.IsChecked == true;
        // An edited event keeps its stored zone name, as the tests show.
        body["timeZone"] = CalendarEditing.TimeZoneFor(editing);
        body["reminders"] = new JsonArray([.. reminders.Select(minutes => (JsonNode)minutes)]);
        // Set to false because the explicit list written above now holds every reminder, including
        // any defaults Edit read in.
        body["useDefaultReminders"] = false;
        var saved = await Post("/api/events", body);
        // The answer's id finds the event to replace; an id not yet in events is appended.
        var index = events.FindIndex(item => Data.Text(item, "id") == Data.Text(saved, "id"));
        if (index >= 0) events[index] = saved;
        else events.Add(saved);
        ShowDay();
        // The editor goes on with the stored event, so a second save replaces it instead of adding another.
        Edit(saved);
    }

    /// <summary>The season's first year, 2024 for 2024/25.</summary>
    private int Season() =>
        int.TryParse(seasonBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var season)
            ? season
            : throw new FormatException("Enter the season as a whole number, its first year: 2024 for 2024/25.");

    /// <summary>
    /// The token covers both the request and the reading of the body.
    /// </summary>
    private async Task<JsonNode> Get(string path, CancellationToken cancellation) =>
        await Read(await client.GetAsync(path, cancellation), cancellation);

    /// <summary>
    /// No token is passed, so a save runs to its end.
    /// </summary>
    private async Task<JsonNode> Post(string path, JsonNode body) => await Read(await client.PostAsJsonAsync(path, body), default);

    /// <summary>An answer that is not 2xx becomes a ServiceException with its status.</summary>
    private static async Task<JsonNode> Read(HttpResponseMessage response, CancellationToken cancellation)
    {
        // Disposing the response releases it whether reading succeeds or throws.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Run shows this message as it stands, such as "The service answered 404 Not
                // Found."
                throw new ServiceException((int)response.StatusCode,
                    $"The service answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            }
            // Parse throws on a body that is not JSON, and Run shows that message too.
            return JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellation))!;
        }
    }

    /// <summary>Cancels the run that a newer one replaces, so an older answer cannot overwrite a newer one.</summary>
    private static CancellationToken Restart(ref CancellationTokenSource? source)
    {
        source?.Cancel();
        // The new source is stored through the ref, so the caller's field itself is replaced.
        return (source = new CancellationTokenSource()).Token;
    }

    /// <summary>
    /// Runs a job of the user's: its progress and any failure go to the status line instead of
    /// ending the program, and a job that a newer one cancelled says nothing.
    /// </summary>
    private async void Run(string doing, Func<Task> job, CancellationToken token = default)
    {
        status.Text = doing;
        try
        {
            // The job's continuations return to the UI thread's context, so they can touch
            // controls.
            await job();
            // Cleared only if no other job has set the status since, so a later job's text or
            // error survives this one finishing.
            if (status.Text == doing) status.Text = "";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Every other failure, including a cancellation that this job's token did not ask for,
            // shows its message.
            status.Text = error.Message;
        }
    }

    /// <summary>
    /// Synchronous jobs carry an empty description, so starting one blanks whatever status another
    /// job was showing.
    /// </summary>
    private void Run(Action job) => Run("", () =>
    {
        job();
        return Task.CompletedTask;
    });

    private static Button Clickable(string text, Action click)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2) };
        button.Click += (_, _) => click();
        return button;
    }

    private static StackPanel Row(params FrameworkElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var item in items)
        {
            // Replaces each item's margin, so a margin set on an item beforehand is lost.
            item.Margin = new Thickness(4);
            row.Children.Add(item);
        }
        return row;
    }

    /// <summary>Stacks the parts from the top; the last one fills the rest.</summary>
    private static DockPanel Docked(params UIElement[] parts)
    {
        var panel = new DockPanel();
        foreach (var part in parts)
        {
            // DockPanel's LastChildFill, on by default, is what stretches the last part over the
            // remaining space.
            DockPanel.SetDock(part, Dock.Top);
            panel.Children.Add(part);
        }
        return panel;
    }
}
