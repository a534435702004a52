/*
 * Records tower runs as lists of timed floors from tower updates and floor titles, adds
 * experience, gold and kills to the floor in progress, and keeps the latest 200 runs in a JSON
 * file. The current run is the last one when it has no End; a lower floor number, a finish signal,
 * or an event more than 90 seconds after a map change with no new floor closes it. Each floor
 * change and close rewrites the file. Stats gives fastest and average time per floor over closed
 * floors.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zenmelio.Game;

public sealed class TowerFloor
{
    public int Floor { get; set; }

    public DateTime Start { get; set; }

    public DateTime? End { get; set; }

    /// <summary>
    /// Null while the floor is open, which keeps it out of Stats.
    /// </summary>
    public TimeSpan? Duration => End is not null ? End.Value - Start : null;

    public long Exp { get; set; }
    public long JobExp { get; set; }

    public long Gold { get; set; }

    public int Kills { get; set; }
}

public sealed class TowerRun
{
    public string Tower { get; set; } = "永恆之塔";

    public DateTime Start { get; set; }

    public DateTime? End { get; set; }

    public bool InProgress => End is null;

    public List<TowerFloor> Floors { get; set; } = [];

    public int FirstFloor => Floors.Count > 0 ? Floors[0].Floor : 0;

    public int LastFloor => Floors.Count > 0 ? Floors[^1].Floor : 0;

    public TimeSpan Total(DateTime now) => (End ?? now) - Start;

    /// <summary>
    /// These totals are summed from the floors on each read and not written to JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long Exp => Floors.Sum(static floor => floor.Exp);
    [System.Text.Json.Serialization.JsonIgnore]
    public long JobExp => Floors.Sum(static floor => floor.JobExp);
    [System.Text.Json.Serialization.JsonIgnore]
    public long Gold => Floors.Sum(static floor => floor.Gold);
    [System.Text.Json.Serialization.JsonIgnore]
    public int Kills => Floors.Sum(static floor => floor.Kills);
}

public sealed record FloorStats(int Floor, TimeSpan Fastest, TimeSpan Average, int Count);

public sealed partial class TowerTracker
{
    private const int KeepRuns = 200;
    private static readonly TimeSpan OutsideEnds = TimeSpan.FromSeconds(90);

    private readonly string? _file;
    private readonly List<TowerRun> _runs = [];
    /// <summary>
    /// Time of the first map change during the current run; any new floor or close clears it.
    /// </summary>
    private DateTime? _leftAt;

    public TowerTracker(string? file)
    {
        _file = file;

        try
        {
            if (file is not null && File.Exists(file))
                _runs.AddRange(JsonSerializer.Deserialize<List<TowerRun>>(File.ReadAllText(file)) ?? []);
        }
        catch (Exception)
        {
        }

        // Runs loaded still open are closed at their last floor's start, so that floor gets a zero
        // duration.
        foreach (var run in _runs.Where(run => run.InProgress))
            Close(run, run.Floors.LastOrDefault()?.Start ?? run.Start);
    }

    public IReadOnlyList<TowerRun> Runs => _runs;

    public TowerRun? Current => _runs.Count > 0 && _runs[^1].InProgress ? _runs[^1] : null;

    [GeneratedRegex(@"(?:Floor|樓層|第)\s*(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex FloorText();

    public static int? FloorOf(string title)
    {
        var match = FloorText().Match(title);

        return match is { Success: true } && int.TryParse(match.Groups[1].Value, out var floor) ? floor : null;
    }

    public void Consume(GameEvent gameEvent)
    {
        switch (gameEvent)
        {
            // A floor counts only in the accept or in-run state or when flagged inside the tower;
            // an update that also says finished records the floor and then closes the run.
            case TowerUpdate { Floor: > 0 } update when update.State is TowerState.Accept or TowerState.InRun || update.InTower == true:
                Floor(update.Floor!.Value, update.Time, null);
                if (update.Finished)
                    Finish(update.Time);
                break;

            // Reached only by updates that failed the first case; these close the run without
            // recording a floor.
            case TowerUpdate update when update.State == TowerState.Finished || update.InTower == false || update.Finished:
                Finish(update.Time);
                break;

            case TitleShown { Title: var title }:
                {
                    var match = FloorText().Match(title);

                    if (match is { Success: true } && int.TryParse(match.Groups[1].Value, out var floor))
                    {
                        // The title's first line names the tower unless it holds the floor text
                        // itself, e.g. "Abyss\nFloor 3" gives "Abyss" while "Floor 3" alone keeps
                        // the default; the name is used only when a new run starts.
                        var name = title.Split('\n')[0].Trim();

                        Floor(floor, gameEvent.Time, name.Length > 0 && !name.Contains(match.Value) ? name : null);
                    }
                }
                break;

            case MapEntered:
                // The ??= keeps the first map change, so later ones do not push the deadline back.
                if (Current is not null)
                    _leftAt ??= gameEvent.Time;
                break;
        }

        // Checked after every event, so closing waits for a later event, but the run ends at the
        // time the map changed.
        if (Current is { } run && _leftAt is { } left && gameEvent.Time - left > OutsideEnds)
            Close(run, left);
    }

    private void Floor(int floor, DateTime time, string? tower)
    {
        _leftAt = null;

        var run = Current;

        // Repeated reports of the same floor are ignored.
        if (run is not null && run.Floors.Count > 0 && floor == run.LastFloor)
            return;

        // Going down, e.g. from floor 5 to floor 1, closes the old run now and starts a new one.
        if (run is not null && floor < run.LastFloor)
            Close(run, time);

        run = Current;

        if (run is null)
        {
            run = new TowerRun { Start = time };

            if (tower is not null)
                run.Tower = tower;

            _runs.Add(run);

            while (_runs.Count > KeepRuns)
                _runs.RemoveAt(0);
        }

        // The previous floor ends when the next starts, so a skip from 3 to 5 gives floor 3 all
        // the time until 5.
        if (run.Floors.Count > 0)
            run.Floors[^1].End = time;

        run.Floors.Add(new TowerFloor { Floor = floor, Start = time });
        Save();
    }

    private void Finish(DateTime time)
    {
        if (Current is { } run)
            Close(run, time);
    }

    private void Close(TowerRun run, DateTime time)
    {
        if (run.Floors.Count > 0 && run.Floors[^1].End is null)
            run.Floors[^1].End = time;

        run.End = time;
        _leftAt = null;
        Save();
    }

    public void Flush()
    {
        Save();
    }

    public void OnGain(long exp, long jobExp, long gold)
    {
        var run = Current;

        // Gains with no open run or no floor yet are dropped.
        if (run is not { Floors: { Count: > 0 } floors })
            return;

        AddGain(floors[^1]);

        void AddGain(TowerFloor floor)
        {
            floor.Exp += exp;
            floor.JobExp += jobExp;
            floor.Gold += gold;
        }
    }

    public void OnKill()
    {
        var run = Current;

        if (run is { Floors.Count: > 0 })
            run.Floors[^1].Kills += 1;
    }

    /// <summary>
    /// Only floors with an End count; each floor number gets its minimum, mean and count across all
    /// given runs, ordered by floor.
    /// </summary>
    public static List<FloorStats> Stats(IEnumerable<TowerRun> runs) =>
        runs.SelectMany(static run => run.Floors.Where(static floor => floor.Duration is { }))
            .GroupBy(static floor => floor.Floor)
            .OrderBy(static group => group.Key)
            .Select(static group => new FloorStats(
                group.Key,
                group.Min(static floor => floor.Duration!.Value),
                TimeSpan.FromSeconds(group.Average(static floor => floor.Duration!.Value.TotalSeconds)),
                group.Count()))
            .ToList();

    private void Save()
    {
        if (_file is null)
            return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);

            // Writing a side file and moving it over the target leaves the old file in place if
            // the write fails; errors here and in loading are ignored.
            File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(_runs));
            File.Move(_file + ".tmp", _file, overwrite: true);
        }
        catch (Exception)
        {
        }
    }
}
