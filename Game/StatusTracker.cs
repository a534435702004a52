/*
 * Keeps, for each target entity id, the statuses currently known on it, updated by game events
 * through Consume and read back as sorted StatusView lists through View. Status events add,
 * refresh or remove entries, skill displays add stance entries under a "skill:"-prefixed key, and
 * own-status changes go to the world's own entity when it is known. Entering a map clears
 * everything. View also deletes entries past expiry plus grace, so reading changes the stored
 * state.
 */
namespace Zenmelio.Game;

public sealed class StatusTracker
{
    public StatusCatalog Catalog { get; set; }

    public StatusTracker(StatusCatalog catalog)
    {
        Catalog = catalog;
    }

    /// <summary>
    /// Id is the bare status or skill id even when the dictionary key carries a prefix, and Since
    /// is kept on refresh and used by View for ordering.
    /// </summary>
    private sealed class Entry
    {
        public required string Id;
        public required StatusKind Kind;
        public required string? Icon;
        public DateTime? Expires;
        public double Total;
        public int Stacks;
        public int Level;
        public DateTime Since;
    }

    private readonly Dictionary<int, Dictionary<string, Entry>> _byTarget = new();
    /// <summary>
    /// How long past its expiry a status is still listed before View drops it.
    /// </summary>
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(0.6);
    /// <summary>
    /// Durations at or below this many seconds get no remaining-time value in View.
    /// </summary>
    private const double AuraSeconds = 1.5;

    public void Consume(GameEvent gameEvent, World world)
    {
        switch (gameEvent)
        {
            case MapEntered:
                _byTarget.Clear();
                break;
            case EntityLeft left:
                _byTarget.Remove(left.Entity.Id);
                break;
            case StatusesShown statuses:
                {
                    var entries = Target(statuses.TargetId);

                    // Removals run before applications, so an id both removed and applied in one
                    // event ends up present.
                    foreach (var id in statuses.Removed)
                        entries.Remove(id);
                    foreach (var display in statuses.Applied)
                        Show(entries, display, statuses.Time);
                    break;
                }
            case SkillDisplayChanged display:
                {
                    var id = "skill:" + display.SkillId;
                    var entries = Target(display.TargetId);

                    // An existing stance entry is left as is, so its level and Since stay from the
                    // first display.
                    if (!display.Shown)
                        entries.Remove(id);
                    else if (!entries.ContainsKey(id))
                        entries[id] = new Entry
                        {
                            Id = display.SkillId,
                            Kind = StatusKind.Stance,
                            Icon = Catalog.SkillIcon(display.SkillId),
                            Level = display.Level,
                            Since = display.Time
                        };
                    break;
                }
            case OwnStatusChanged change:
                if (world.Self is { } self)
                {
                    var entries = Target(self.Id);

                    if (!change.Applied)
                        entries.Remove(change.StatusId);
                    else if (!entries.ContainsKey(change.StatusId))
                        entries[change.StatusId] = NewEntry(change.StatusId, change.Level, change.Time);
                }
                break;
        }
    }

    /// <summary>
    /// Creates and stores an empty set on first use, so even a removal leaves an entry for the
    /// target.
    /// </summary>
    private Dictionary<string, Entry> Target(int id) =>
        _byTarget.TryGetValue(id, out var entries) ? entries : _byTarget[id] = [];

    private Entry NewEntry(string id, int level, DateTime time)
    {
        // The catalog may return null, and an unknown id then becomes a buff with no icon.
        var info = Catalog.Status(id);

        return new Entry
        {
            Id = id,
            Kind = info?.Debuff == true ? StatusKind.Debuff : StatusKind.Buff,
            Icon = info?.Icon,
            Level = level,
            Since = time
        };
    }

    private void Show(Dictionary<string, Entry> statuses, StatusDisplay display, DateTime time)
    {
        if (!statuses.TryGetValue(display.StatusId, out var entry))
            statuses[display.StatusId] = entry = NewEntry(display.StatusId, display.Level, time);

        entry.Level = display.Level;
        entry.Stacks = display.Stacks;

        // A positive duration restarts the timer from the event time, e.g. 30 s shown at 12:00:00
        // expires at 12:00:30; zero or less clears any earlier expiry.
        if (display.DurationSeconds > 0)
        {
            entry.Expires = time.AddSeconds(display.DurationSeconds);
            entry.Total = display.DurationSeconds;
        }
        else
        {
            entry.Expires = null;
            entry.Total = 0;
        }
    }

    public IReadOnlyList<StatusView> View(int targetId, DateTime now)
    {
        if (!_byTarget.TryGetValue(targetId, out var statuses))
            return Array.Empty<StatusView>();

        List<string>? expired = null;
        var views = new List<StatusView>(statuses.Count);

        foreach (var (key, entry) in statuses)
        {
            // Example: expiring at 10.0 s, the entry is still listed at 10.5 s, with remaining
            // clamped to 0, and removed at 10.7 s.
            if (entry.Expires is { } until && until + Grace < now)
            {
                (expired ??= []).Add(key);
                continue;
            }

            var remaining = entry.Expires is { } expires && entry.Total > AuraSeconds
                ? (double?)Math.Max(0, (expires - now).TotalSeconds)
                : null;

            views.Add(new StatusView(entry.Id, entry.Kind, entry.Icon, remaining, entry.Total, entry.Stacks, entry.Level));
        }

        // Removal waits until after the loop because the dictionary cannot change while it is
        // enumerated.
        if (expired is not null)
            foreach (var key in expired)
                statuses.Remove(key);

        // Orders by kind, then by creation time looked up again by key, rebuilding the "skill:"
        // key for stances; a miss uses now.
        return views
            .OrderBy(view => view.Kind)
            .ThenBy(view => statuses.TryGetValue(view.Kind == StatusKind.Stance ? "skill:" + view.Id : view.Id, out var entry)
                ? entry.Since
                : now)
            .ToList();
    }
}
