using System.Text.Json;

namespace Zenmelio.Game;

/// <summary>One finished kill and what it gave.</summary>
public sealed record KillReward(
    DateTime Time, string MonsterId, long Exp, long JobExp, long Gold);

/// <summary>One point on the earnings curve.</summary>
public sealed record EarningPoint(DateTime Time, long Exp, long JobExp, long Gold);

/// <summary>
/// An exponentially weighted rate per second with a twenty-second time constant.
/// </summary>
public sealed class RateMeter
{
    /// <summary>20 s: enough samples to smooth five-second kills, fresh enough to
    /// follow a change of pace.</summary>
    const double TimeConstant = 20;

    double _rate;
    DateTime? _last;

    public void Add(DateTime time, double amount)
    {
        Decay(time);
        _rate += amount / TimeConstant;
    }

    /// <summary>Decayed to now, not to the last sample, so a monster that went quiet reads
    /// as quiet.</summary>
    public double PerSecond(DateTime now) =>
        _last is { } last ? _rate * Math.Exp(-(now - last).TotalSeconds / TimeConstant) : 0;

    void Decay(DateTime time)
    {
        if (_last is { } last)
            _rate *= Math.Exp(-Math.Max(0, (time - last).TotalSeconds) / TimeConstant);
        _last = time;
    }

    public void Reset()
    {
        _rate = 0;
        _last = null;
    }
}

/// <summary>One monster's kill and reward totals within a <see cref="DayRecord"/>.</summary>
public sealed class DayMonster
{
    public int Kills { get; set; }
    public long Exp { get; set; }
    public long JobExp { get; set; }
    public long Gold { get; set; }
}

/// <summary>One day of rewards, bucketed by hour.</summary>
public sealed class DayRecord
{
    public long Gold { get; set; }
    public long Exp { get; set; }
    public long JobExp { get; set; }
    public int Kills { get; set; }

    /// <summary>Damage dealt that day.</summary>
    public long Damage { get; set; }

    /// <summary>Time observed in play, so a long gap between sessions (an evening off)
    /// does not deflate that day's rate.</summary>
    public double ActiveSeconds { get; set; }

    /// <summary>Gold per hour of observed play that day, or zero when there was no time
    /// to divide by.</summary>
    public double GoldPerHour => ActiveSeconds > 60 ? Gold / (ActiveSeconds / 3600) : 0;

    public double ExpPerHour => ActiveSeconds > 60 ? Exp / (ActiveSeconds / 3600) : 0;

    /// <summary>Local time, "yyyy-MM-dd".</summary>
    public string Date { get; set; } = "";

    public long[] HourGold { get; set; } = new long[24];
    public long[] HourExp { get; set; } = new long[24];
    public int[] HourKills { get; set; } = new int[24];
    public long[] HourDamage { get; set; } = new long[24];
    public Dictionary<string, DayMonster> Monsters { get; set; } = new();
}

/// <summary>
/// Game earnings by local day, kept in a JSON file for the last <see cref="KeepDays"/> days.
/// </summary>
public sealed class DailyEarnings
{
    /// <summary>Far enough back for a week's comparison and a month's, not so far that the
    /// file outgrows what a text editor opens.</summary>
    const int KeepDays = 90;

    readonly string? _file;
    readonly Dictionary<string, DayRecord> _days = new();
    DateTime? _lastActive;
    bool _dirty;

    public DailyEarnings(string? file)
    {
        _file = file;
        Load();
    }

    public IReadOnlyList<DayRecord> Days =>
        _days.Values.OrderByDescending(day => day.Date).ToList();

    /// <summary>Adds one gain of exp, job exp and gold to its day and hour.</summary>
    public void OnGain(DateTime time, long exp, long jobExp, long gold) => Change(time, (day, hour) =>
    {
        day.Exp += exp;
        day.JobExp += jobExp;
        day.Gold += gold;
        day.HourExp[hour] += exp;
        day.HourGold[hour] += gold;
    });

    public void OnKill(DateTime time) => Change(time, (day, hour) =>
    {
        day.Kills++;
        day.HourKills[hour]++;
    });

    /// <summary>Adds one monster's kills and rewards to that day's per-monster totals.</summary>
    public void OnMonster(DateTime time, string monster, int kills, long exp, long jobExp, long gold)
    {
        var local = time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
        var date = local.ToString("yyyy-MM-dd");
        if (!_days.TryGetValue(date, out var day))
            _days[date] = day = new DayRecord { Date = date };

        day.Monsters ??= new();
        if (!day.Monsters.TryGetValue(monster, out var entry)) day.Monsters[monster] = entry = new();
        entry.Kills += kills;
        entry.Exp += exp;
        entry.JobExp += jobExp;
        entry.Gold += gold;
        _dirty = true;
    }

    public void OnDamage(DateTime time, long amount) => Change(time, (day, hour) =>
    {
        day.Damage += amount;
        day.HourDamage[hour] += amount;
    });

    void Change(DateTime time, Action<DayRecord, int> change)
    {
        var local = time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
        var date = local.ToString("yyyy-MM-dd");
        if (!_days.TryGetValue(date, out var day))
            _days[date] = day = new DayRecord { Date = date };

        if (_lastActive is { } last && time > last && time - last <= PauseAfter)
            day.ActiveSeconds += (time - last).TotalSeconds;
        _lastActive = time;

        change(day, local.Hour);
        _dirty = true;
    }

    public void Reset()
    {
        _days.Clear();
        _dirty = true;
        Save();
    }

    void Load()
    {
        try
        {
            if (_file is null || !File.Exists(_file)) return;
            var days = JsonSerializer.Deserialize<List<DayRecord>>(File.ReadAllText(_file)) ?? [];
            foreach (var day in days) _days[day.Date] = day;
        }
        // A damaged file is an empty one: losing a day's total and starting counting again
        // is what a bad file means.
        catch (Exception) { }
    }

    public void Save()
    {
        if (_file is null || !_dirty) return;
        // Keep only the latest KeepDays days.
        foreach (var date in _days.Keys.OrderByDescending(date => date).Skip(KeepDays).ToList())
            _days.Remove(date);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(_days.Values.ToList()));
            File.Move(_file + ".tmp", _file, overwrite: true);
            _dirty = false;
        }
        catch (Exception) { }
    }

    static readonly TimeSpan PauseAfter = TimeSpan.FromMinutes(1);
}

/// <summary>One item the game announced dropping: what it was and how unlikely the game
/// thinks that was.</summary>
public sealed class DropRecord
{
    public DateTime Time { get; set; }
    public string Name { get; set; } = "";
    public LootRarity Rarity { get; set; }
    /// <summary>The drop chance the game announced.</summary>
    public double Chance { get; set; }
    /// <summary>The item's type code, for telling weapons from armour from cards.</summary>
    public int Type { get; set; }

    /// <summary>The monster whose death this followed closest, when one did.</summary>
    public string? Monster { get; set; }

    /// <summary>The map it dropped on.</summary>
    public int? Map { get; set; }
}

/// <summary>
/// Loot the game announced for the character itself, from the lines it writes when
/// one drops.
/// <para>Those lines are local: the same client announces everyone's in the same world,
/// so which ones are the character's is worked out from the entity id each names
/// against the spawns on the map.</para>
/// </summary>
public sealed class DropLog
{
    /// <summary>Drops older than this many days are removed on save, so the file does not
    /// grow without bound.</summary>
    const int KeepDays = 90;

    /// <summary>How close a drop must follow a kill to be counted as the kill's: a swing
    /// that found nothing and the next that did are a few seconds apart at most.</summary>
    static readonly TimeSpan FromKill = TimeSpan.FromSeconds(3);

    string? _file;

    readonly List<DropRecord> _drops;
    readonly HashSet<int> _seen;
    (DateTime Time, string MonsterId)? _lastKill;
    bool _dirty;

    public DropLog(string? file)
    {
        _file = file;
        _drops = Load(_file);
        _seen = [];
    }

    public IReadOnlyList<DropRecord> Drops => _drops;

    public void Consume(GameEvent gameEvent, World world)
    {
        switch (gameEvent)
        {
            // A map change is a fresh object id space.
            case MapEntered:
                _seen.Clear();
                break;
            case Died died when world.Find(died.TargetId) is { Kind: EntityKind.Monster, MonsterId: { } monsterId }:
                _lastKill = (died.Time, monsterId);
                break;
            case LootDropped { } line when Earnings.IsMine(line, world):
                // Every client in a shared world announces every drop, so the same drop
                // can arrive two or three times; the ids cannot repeat within a map.
                if (_seen.Add(line.ObjectId))
                {
                    _drops.Add(new DropRecord
                    {
                        Time = line.Time,
                        Name = line.Name,
                        Rarity = line.Rarity,
                        Chance = line.Chance,
                        Type = line.Type,
                        Monster = _lastKill is not null
                            && (line.Time - _lastKill.Value.Time).Duration() is { } gap
                            && gap <= FromKill
                            ? _lastKill.Value.MonsterId : null,
                        Map = world.MapId
                    });
                    _dirty = true;
                }
                break;
        }
    }

    public void Reset()
    {
        _drops.Clear();
        _dirty = true;
        Save();
    }

    static List<DropRecord> Load(string? file)
    {
        try
        {
            return file is not null && File.Exists(file)
                ? JsonSerializer.Deserialize<List<DropRecord>>(File.ReadAllText(file)) ?? []
                : [];
        }
        catch (Exception) { return []; }
    }

    public void Save()
    {
        if (_file is null || !_dirty) return;
        var cutoff = DateTime.Now.Date.AddDays(-KeepDays);
        _drops.RemoveAll(drop => drop.Time < cutoff);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(_drops));
            File.Move(_file + ".tmp", _file, overwrite: true);
            _dirty = false;
        }
        catch (Exception) { }
    }
}

/// <summary>
/// One monster's kills and rewards on the current map, with its level when known.
/// </summary>
public sealed class MonsterEarnings
{
    public string MonsterId { get; init; } = "";
    public int? Level { get; set; }
    public int Kills { get; set; }
    public long Exp { get; set; }
    public long JobExp { get; set; }
    public long Gold { get; set; }
}
