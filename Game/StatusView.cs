/*
 * Immutable display data for one status effect, including remaining and total duration.
 */
namespace Zenmelio.Game;

public sealed record StatusView(
    string Id,
    StatusKind Kind,
    string? Icon,
    double? SecondsLeft,
    double TotalSeconds,
    int Stacks,
    int Level);
