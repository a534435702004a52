/*
 * Party records with a leader id and read-only member list, where member archetype, level and map
 * may be null.
 */
using System.Collections.Generic;

namespace Zenmelio.Game;

public sealed record PartyMember(
    string Name,
    string PlayerId,
    int ObjectId,
    int? Archetype,
    int? Level,
    int? MapId);

public sealed record PartyInfo(
    int PartyId,
    string LeaderId,
    IReadOnlyList<PartyMember> Members,
    int? ExpShare = null,
    int? DropShare = null);
