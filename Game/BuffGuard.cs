namespace Zenmelio.Game;

/// <summary>One required buff and what the roster thinks of it right now.</summary>
public sealed record GuardedBuff(string Id, GuardState State, StatusView? Status);

/// <summary>
/// Checks the loaded area's required-buff list against the status list already in hand.
/// This neither touches the world nor marshals anything: it is a lookup.
/// </summary>
public static class BuffGuard
{
    /// <summary>
    /// Classifies each wanted id, in the order given. <paramref name="warnSeconds"/> zero
    /// (or lower) means nothing is ever "expiring" — the user has switched the check off.
    /// </summary>
    public static List<GuardedBuff> Check(IReadOnlyList<StatusView> statuses,
                                          IEnumerable<string> wanted, double warnSeconds)
    {
        var found = new List<GuardedBuff>();

        foreach (var id in wanted)
        {
            var status = statuses.FirstOrDefault(view => view.Id == id);

            var state = status == null ? GuardState.Missing
                        : warnSeconds > 0 && status.SecondsLeft is { } seconds
                          && seconds <= warnSeconds
                            ? GuardState.Expiring
                            : GuardState.Present;

            found.Add(new GuardedBuff(id, state, status));
        }

        return found;
    }
}
