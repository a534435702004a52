/*
 * Tallies kills, experience, gold, drops and active time per party context (member count plus drop
 * and exp share), alongside a stretch tally that restarts when the context changes. OnParty
 * derives the context. OnKill, OnGain and OnDrop first call Active to accrue time and timestamps,
 * then Apply the change to both the context stat and the stretch. Per-context stats load from a
 * JSON file at construction, and Save writes them back only after a change.
 */
using System.Text.Json;

namespace Zenmelio.Game;

/// Keeps party and solo earnings apart and remembers the restart boundary.
public sealed class PartyEarnings
{
    private static readonly TimeSpan PauseAfter = TimeSpan.FromMinutes(1);
    private readonly Dictionary<string, PartyEarningStat> _byContext = [];
    private readonly string? _file;
    private DateTime? _lastActive;
    private bool _dirty;

    public IReadOnlyCollection<PartyEarningStat> All => _byContext.Values;

    public PartyContext Current { get; private set; } = PartyContext.Solo;

    public PartyEarningStat Stretch { get; private set; } = new();

    public DateTime? StretchSince { get; private set; }

    public PartyEarnings(string? file)
    {
        _file = file;
        Load();
    }

    public void OnParty(PartyInfo? party, DateTime time)
    {
        // Only a party with more than one entry counts; members with a negative ObjectId are
        // excluded, so three entries with one at -1 give Members 2.
        var context = party is { Members.Count: > 1 }
            ? new PartyContext(Math.Max(1, party.Members.Count(member => member.ObjectId >= 0)),
                                party.DropShare is null ? null : (PartyShare)(byte)party.DropShare,
                                party.ExpShare is null ? null : (PartyShare)(byte)party.ExpShare)
            : PartyContext.Solo;

        // Only share or solo/party switches restart the measurement.
        if (context.Members == 1) context = PartyContext.Solo;
        // An unchanged context keeps the running stretch and its start time.
        if (context == Current) return;
        Current = context;
        Stretch = Fresh(context);
        StretchSince = time;
    }

    public void OnKill(DateTime time)
    {
        Active(time);
        Apply(stat => stat.Kills++);
    }

    public void OnGain(DateTime time, long exp, long jobExp, long gold)
    {
        Active(time);
        Apply(stat =>
        {
            stat.Exp += exp;
            stat.JobExp += jobExp;
            stat.Gold += gold;
        });
    }

    public void OnDrop(DateTime time, LootRarity rarity)
    {
        Active(time);
        // Rarity is clamped into the four drop slots, so any value above 3 is counted in slot 3.
        Apply(stat => stat.Drops[Math.Clamp((int)rarity, 0, 3)]++);
    }

    private void Active(DateTime time)
    {
        // Only gaps of at most one minute add active time: events 40 seconds apart add 40 seconds,
        // while a 90-second gap adds nothing but still moves _lastActive forward.
        if (_lastActive is { } last && time > last && time - last <= PauseAfter)
        {
            var seconds = (time - last).TotalSeconds;
            Apply(stat => stat.ActiveSeconds += seconds);
        }

        _lastActive = time;
        // After Reset the stretch start is null until the first activity sets it.
        StretchSince ??= time;
        var stat = Stat(Current);
        if (stat.FirstSeen == default) stat.FirstSeen = time;
        stat.LastSeen = time;
    }

    /// Applies one kill or gain to both the current context and the stretch
    /// since shares matched.
    private void Apply(Action<PartyEarningStat> change)
    {
        change(Stat(Current));
        change(Stretch);
        _dirty = true;
    }

    private PartyEarningStat Stat(PartyContext context)
    {
        if (!_byContext.TryGetValue(context.Key, out var stat))
            _byContext[context.Key] = stat = Fresh(context);
        return stat;
    }

    private static PartyEarningStat Fresh(PartyContext context) =>
        new() { Members = context.Members, DropShare = context.DropShare, ExpShare = context.ExpShare };

    /// Clears all recorded earnings and restarts the stretch.
    public void Reset()
    {
        _byContext.Clear();
        // Reset keeps the current context, so the new stretch carries its member count and shares.
        Stretch = Fresh(Current);
        StretchSince = null;
        _dirty = true;
        Save();
    }

    // A damaged file is ignored: the tool must not crash over it.
    private void Load()
    {
        try
        {
            if (_file is null || !File.Exists(_file)) return;
            foreach (var stat in JsonSerializer.Deserialize<List<PartyEarningStat>>(File.ReadAllText(_file)) ?? [])
                _byContext[stat.Context.Key] = stat;
        }
        catch (Exception) { }
    }

    public void Save()
    {
        if (_file is null || !_dirty) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Writing to a temp file and then moving it over the target means a failed write
            // leaves the previous file in place; on failure _dirty stays true, so a later Save
            // tries again.
            File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(_byContext.Values.ToList()));
            File.Move(_file + ".tmp", _file, overwrite: true);
            _dirty = false;
        }
        catch (Exception) { }
    }
}
