namespace Zenmelio.Game;

/// <summary>
/// Which windows are open right now.
/// 
/// An entry is dropped when the window closes, when the map changes, or once it has been open too long
/// to still be trusted.
/// </summary>
public sealed class GameUiWatch
{
    private readonly Dictionary<GameUi, DateTime> _open = new();

    public void Consume(GameEvent gameEvent)
    {
        switch (gameEvent)
        {
            case GameUiChanged { Open: true } window:
                _open[window.Ui] = window.Time;
                break;
            case GameUiChanged window:
                _open.Remove(window.Ui);
                break;
            // Moving the avatar is in everything, it is not a window opening
            case PlayerMoved move when _open.TryGetValue(GameUi.Other, out var since) && move.Time - since > IgnoreMovesFor:
                _open.Remove(GameUi.Other);
                break;
            case MapEntered:
                _open.Clear();
                break;
        }
    }

    public void SeenOnScreen() => _open.Remove(GameUi.Other);

    private static readonly TimeSpan ClosedAtMost = TimeSpan.FromMinutes(10);

    /// <summary>Where nobody says a window is closed - there is no check anyone could run, and only closing says it</summary>
    private static readonly TimeSpan OpenOnlyLasts = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan IgnoreMovesFor = TimeSpan.FromSeconds(0.5);

    public IReadOnlyCollection<GameUi> OpenNow => _open.Keys.ToList();

    /// <param name="counts">
    /// Which of the open windows count for the caller; without it, any open window does
    /// </param>
    public bool AnyOpen(DateTime now, Func<GameUi, bool>? counts = null)
    {
        foreach (var (ui, since) in _open.ToList())
        {
            var staleness = ui == GameUi.Other ? OpenOnlyLasts : ClosedAtMost;
            if (now - since > staleness)
                _open.Remove(ui);
        }
        return counts is not null ? _open.Keys.Any(counts) : _open.Count > 0;
    }
}
