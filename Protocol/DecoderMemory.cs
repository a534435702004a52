/*
 * Holds state as one connection string and three lists of plain settable records; each string and
 * list starts empty rather than null, so a new instance can be filled at once.
 */
using System.Collections.Generic;

namespace Zenmelio.Protocol;

public sealed class DecoderMemory
{
    public string Connection { get; set; } = "";
    public List<ObjectEntry> Objects { get; set; } = new();
    public List<LinkEntry> Links { get; set; } = new();
    public List<GuessEntry> Guessed { get; set; } = new();

    public sealed class ObjectEntry
    {
        public int Id { get; set; }
        public int CollectionId { get; set; }
        public int PrefabId { get; set; }
    }

    public sealed class LinkEntry
    {
        /// <summary>
        /// This Id is a ushort, as in GuessEntry, while ObjectEntry uses int, so ids here are
        /// limited to 0 through 65535.
        /// </summary>
        public ushort Id { get; set; }
        public int ObjectId { get; set; }
        public byte Component { get; set; }
        public int Hash { get; set; }
        public int Kind { get; set; }
    }

    public sealed class GuessEntry
    {
        public ushort Id { get; set; }
        public int Hash { get; set; }
        public string Behaviour { get; set; } = "";
        public string Method { get; set; } = "";
    }
}
