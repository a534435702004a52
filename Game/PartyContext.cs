namespace Zenmelio.Game;

/// <summary>Who a hunt was in: how many members, and how drops and experience were split</summary>
public sealed record PartyContext(int Members, PartyShare? DropShare, PartyShare? ExpShare)
{
    public static readonly PartyContext Solo = new(1, null, null);

    public string Key => $"{Members}|{DropShare}|{ExpShare}";

    /// <summary>20% more experience for every member beyond the first</summary>
    public int ExpBonusPercent => 20 * (Members - 1);

    /// <summary>10% more drops for every member beyond the first</summary>
    public int DropBonusPercent => 10 * (Members - 1);
}

/// <summary>What hunting in one party setup earned, over how long, with how many in it</summary>
public sealed class PartyEarningStat
{
    public int Members { get; set; } = 1;
    public PartyShare? DropShare { get; set; }
    public PartyShare? ExpShare { get; set; }
    public double ActiveSeconds { get; set; }
    public int Kills { get; set; }
    public long Exp { get; set; }
    public long JobExp { get; set; }
    public long Gold { get; set; }
    public int[] Drops { get; set; } = new int[4];   // commons, uncommon, rare, epic
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }

    public PartyContext Context => new(Members, DropShare, ExpShare);
    public double Hours => ActiveSeconds / 3600d;
    public double GoldPerHour => Hours > 0.01 ? Gold / Hours : 0;
    public double ExpPerHour => Hours > 0.01 ? Exp / Hours : 0;
    public double JobExpPerHour => Hours > 0.01 ? JobExp / Hours : 0;
    public double KillsPerHour => Hours > 0.01 ? Kills / Hours : 0;
    public double GoldPerKill => Kills > 0 ? (double)Gold / Kills : 0;
    public double RareDropsPerHour => Hours > 0.01 ? (Drops[1] + Drops[2] + Drops[3]) / Hours : 0;
    public double DropsPerHour => Hours > 0.01 ? Drops.Sum() / Hours : 0;

    public void Add(PartyEarningStat other)
    {
        ActiveSeconds += other.ActiveSeconds;
        Kills += other.Kills;
        Exp += other.Exp;
        JobExp += other.JobExp;
        Gold += other.Gold;
        for (var i = 0; i < Drops.Length; i++)
            Drops[i] += other.Drops[i];
    }
}
