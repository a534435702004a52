/*
 * Decodes a sequence of named values from a WireReader by walking a FieldShape schema. Decode
 * handles dictionaries and repeated fields, DecodeSingle builds a Record for shapes with nested
 * fields, and Leaf reads one primitive by codec name. The same reader is passed by ref through
 * every call, so each read advances the caller's position and values must be read in schema order.
 * Early stops travel upward as private exceptions, which DecodeAll and TryDecode turn into partial
 * results that DecodedValues, Record and ValueText then expose for lookup and display.
 */
using System.Numerics;

namespace Zenmelio.Protocol;

/// <summary>Decodes values by walking a field schema.</summary>
public static class ValueDecoder
{
    /// <summary>The capture stores a null reference as this index rather than by flag.</summary>
    private const int NullObjectId = 65535;

    /// <summary>Bounds a damaged length prefix.</summary>
    private const int MaxElements = 100_000;

    /// <remarks>Returns what was decoded, with <see cref="DecodedValues.Complete"/> false, when decoding stops early rather than throwing.</remarks>
    public static DecodedValues DecodeAll(IReadOnlyList<FieldShape> shapes, ref WireReader reader)
    {
        // Values keep schema order and field names; a field that fails outright is left out, so
        // the list can be shorter than the shapes.
        var values = new List<KeyValuePair<string, object?>>(shapes.Count);
        foreach (FieldShape shape in shapes)
        {
            try { values.Add(new KeyValuePair<string, object?>(shape.Name, Decode(shape, ref reader))); }
            catch (StopException) { return new DecodedValues(values, false); }
            catch (PartialRecordException partial)
            {
                // A partially decoded record or list is still kept under its field name before
                // decoding stops, since nothing after it can be located on the wire.
                values.Add(new KeyValuePair<string, object?>(shape.Name, partial.Record));
                return new DecodedValues(values, false);
            }
            catch (Exception error) when (error is WireException or OverflowException or ArgumentException)
            { return new DecodedValues(values, false); }
        }
        return new DecodedValues(values, true);
    }

    /// <remarks>Returns false when the value could not be decoded; a value of which only the leading fields decoded is returned with complete set false and a <see cref="Record"/> whose Partial flag is set, or a list that ends in one.</remarks>
    public static bool TryDecode(FieldShape shape, ref WireReader reader, out object? value, out bool complete)
    {
        // Overflow from a checked cast and a WireException from a bad length both end up here as a
        // plain false, the same as an unknown codec.
        try { value = Decode(shape, ref reader); complete = true; return true; }
        catch (StopException) { value = null; complete = false; return false; }
        catch (PartialRecordException partial) { value = partial.Record; complete = false; return true; }
        catch (Exception error) when (error is WireException or OverflowException or ArgumentException)
        { value = null; complete = false; return false; }
    }

    private static Object? Decode(FieldShape shape, ref WireReader reader)
    {
        // A dictionary reads a count, then for each entry a key decoded as a leaf with the key
        // codec, then a value decoded from the shape itself.
        if (shape.DictionaryKey is { } key)
        {
            int count = reader.Count();
            // A negative count is returned as a null collection rather than an empty one.
            if (count < 0) return null;
            if (count > MaxElements) throw new WireException($"dictionary of {count} entries");
            // Capacity is capped at 256, so a count up to MaxElements reserves no more memory than
            // the elements actually read.
            var pairs = new List<KeyValuePair<object, object?>>(Math.Min(count, 256));
            for (int i = 0; i < count; i++)
            {
                object? entryKey = Leaf(key, ref reader);
                // If an entry's value stops part-way, the pairs read so far plus that partial
                // value are rethrown as one partial dictionary, so the caller keeps every earlier
                // entry.
                try { pairs.Add(new KeyValuePair<object, object?>(entryKey, DecodeSingle(shape, ref reader))); }
                catch (PartialRecordException partial) { pairs.Add(new KeyValuePair<object, object?>(entryKey, partial.Record)); throw new PartialRecordException(pairs); }
            }
            return pairs;
        }
        if (shape.Repeated)
        {
            int count = reader.Count();
            if (count < 0) return null;
            if (count > MaxElements) throw new WireException($"list of {count} elements");
            var list = new List<Object?>(Math.Min(count, 256));
            // With count 5 and the third element partial, the rethrown list holds two full
            // elements and one partial record.
            try { for (int i = 0; i < count; i++) list.Add(DecodeSingle(shape, ref reader)); }
            catch (PartialRecordException partial) { list.Add(partial.Record); throw new PartialRecordException(list); }
            return list;
        }
        return DecodeSingle(shape, ref reader);
    }

    private static Object? DecodeSingle(FieldShape shape, ref WireReader reader)
    {
        if (shape.Fields is { Count: > 0 } fields)
        {
            // For a nullable nested shape a leading bool true means null, and no fields follow on
            // the wire.
            if (shape.Nullable && reader.Bool()) return null;
            var record = new Record();
            foreach (FieldShape field in fields)
            {
                // Only a StopException or a nested partial becomes a partial record here; a
                // WireException, OverflowException or ArgumentException from a field passes up
                // unchanged and this record is discarded.
                try { record.Add(field.Name, Decode(field, ref reader)); }
                catch (StopException) { record.Partial = true; throw new PartialRecordException(record); }
                catch (PartialRecordException inner)
                {
                    // The nested record stopped part-way; keep what it decoded and stop this one too.
                    record.Add(field.Name, inner.Record);
                    record.Partial = true;
                    throw new PartialRecordException(record);
                }
            }
            // Even after every listed field is read, a Prefix shape raises the partial exception,
            // so each enclosing record and list unwinds and the top-level result reports Complete
            // false.
            if (shape.Prefix) { record.Partial = true; throw new PartialRecordException(record); }
            // A Nullable wrapper with a single Value member unwraps to that value.
            if (fields.Count == 1 && fields[0].Name == "Value" && shape.TypeName.StartsWith("Nullable", StringComparison.Ordinal)) return record["Value"];
            return record;
        }
        // A shape without a codec falls back to its type name: "System.Int32" maps to
        // "packedInt32", while an unmapped name gives null, which Leaf rejects with StopException.
        return Leaf(shape.Codec ?? CodecFromType(shape.TypeName), ref reader);
    }

    /// <summary>
    /// Checked casts turn an out-of-range varint into OverflowException, while i8 reinterprets the
    /// byte so that 200 becomes -56. Vector components are read X, Y, Z because C# evaluates
    /// arguments left to right. An unknown or null codec throws StopException, which stops decoding
    /// because the value's length is unknown.
    /// </summary>
    private static Object? Leaf(string codec, ref WireReader reader) => codec switch
    {
        "packedInt32" => checked((int)reader.VarS()),
        "packedInt64" => reader.VarS(),
        "packedUInt32" => checked((uint)reader.VarU()),
        "packedUInt64" => reader.VarU(),
        "stringUtf8Packed" => reader.String(),
        "boolean" => reader.Bool(),
        "float32" => reader.F32(),
        "float64" => reader.F64(),
        "u8" => reader.U8(),
        "i8" => unchecked((sbyte)reader.U8()),
        "u16" => reader.U16(),
        "i16" => reader.I16(),
        "guid" => new Guid(reader.Take(16)),
        "bytes" => reader.Bytes(),
        "vector3" => new Vector3(reader.F32(), reader.F32(), reader.F32()),
        "vector2" => new Vector2(reader.F32(), reader.F32()),
        "vector3IntPacked" => (checked((int)reader.VarS()), checked((int)reader.VarS()), checked((int)reader.VarS())),
        "networkObject" => ReadNetworkObject(ref reader),
        "stringArray" => Array(ref reader, (ref WireReader r) => r.String()),
        "int32Array" => Array(ref reader, (ref WireReader r) => checked((int)r.VarS())),
        "uint16Array" => Array(ref reader, (ref WireReader r) => r.U16()),
        _ => throw new StopException(),
    };

    private static object? ReadNetworkObject(ref WireReader reader)
    {
        int index = checked((int)reader.VarS());
        // The null index carries no spawned flag, so only the index is consumed.
        if (index == NullObjectId) return null;
        return new ObjectRef(index, reader.Bool());
    }

    /// <summary>
    /// Arrays use the same count rules as lists: negative gives null and more than MaxElements
    /// throws.
    /// </summary>
    private static List<Object?> Array(ref WireReader reader, ElementReader element)
    {
        int count = reader.Count();
        if (count < 0) return null;
        if (count > MaxElements) throw new WireException($"array of {count} elements");
        var list = new List<Object?>(Math.Min(count, 256));
        for (int i = 0; i < count; i++) list.Add(element(ref reader));
        return list;
    }

    private delegate Object? ElementReader(ref WireReader reader);

    /// <remarks>Maps a .NET type name to a codec name, or returns null when none applies.</remarks>
    internal static string? CodecFromType(string typeName) => typeName.Replace("System.", "") switch
    {
        "int" or "Int32" => "packedInt32",
        "uint" or "UInt32" => "packedUInt32",
        "long" or "Int64" => "packedInt64",
        "ulong" or "UInt64" => "packedUInt64",
        "byte" or "Byte" => "u8",
        "sbyte" or "SByte" => "i8",
        "short" or "Int16" => "i16",
        "ushort" or "UInt16" => "u16",
        "float" or "Single" => "float32",
        "double" or "Double" => "float64",
        "bool" or "Boolean" => "boolean",
        "string" or "String" => "stringUtf8Packed",
        "Guid" => "guid",
        "Byte[]" => "bytes",
        "String[]" => "stringArray",
        "Int32[]" => "int32Array",
        "UInt16[]" => "uint16Array",
        var other when other.StartsWith("ArraySegment`1[[Byte", StringComparison.Ordinal) => "bytes",
        var other when other.StartsWith("Collections.Generic.List`1[[String,", StringComparison.Ordinal) => "stringArray",
        var other when other.StartsWith("Collections.Generic.List`1[[Int32,", StringComparison.Ordinal) => "int32Array",
        _ => null,
    };

    /// <summary>
    /// StopException means no value could be read; PartialRecordException carries the record, list
    /// or dictionary built before the stop.
    /// </summary>
    private sealed class StopException : Exception;
    private sealed class PartialRecordException(object record) : Exception
    {
        public object Record { get; } = record;
    }
}

/// <summary>
/// Members keep insertion order and may repeat a name; the indexer returns the first match.
/// </summary>
public sealed class Record
{
    public IReadOnlyList<KeyValuePair<string, object?>> Members => _members;
    public bool Partial { get; internal set; }
    internal void Add(string name, object? value) => _members.Add(new KeyValuePair<string, object?>(name, value));
    /// <summary>
    /// An absent name and a stored null both give null here.
    /// </summary>
    public object? this[string name] => _members.FirstOrDefault(member => member.Key == name).Value;
    /// <summary>
    /// A partial record prints a trailing ellipsis, for example {A=1, B="x", …}.
    /// </summary>
    public override string ToString() => "{" + string.Join(", ", _members.Select(member => member.Key + "=" + ValueText.Format(member.Value))) + (Partial ? ", …" : "") + "}";
    private readonly List<KeyValuePair<string, object?>> _members = [];
}

/// <remarks>A reference to a network object; <see cref="Spawned"/> tells a spawned instance from a prefab.</remarks>
public readonly record struct ObjectRef(int ObjectId, bool Spawned)
{
    public override string ToString() => Spawned ? $"#{ObjectId}" : $"prefab {ObjectId}";
}

public sealed class DecodedValues(IReadOnlyList<KeyValuePair<string, object?>> values, bool complete)
{
    /// <summary>
    /// A shared empty result that reports itself complete.
    /// </summary>
    public static readonly DecodedValues Empty = new([], true);
    public IReadOnlyList<KeyValuePair<string, object?>> Values => values;
    public bool Complete => complete;
    public object? this[string name] => values.FirstOrDefault(value => value.Key == name).Value;

    /// <summary>
    /// Each dotted segment after the first steps into a Record, so "Player.Stats.Level" walks two
    /// nested records; lists and dictionaries cannot be stepped into, and any missing or non-record
    /// step gives null.
    /// </summary>
    public object? Path(string path)
    {
        string[] parts = path.Split('.');
        object? current = this[parts[0]];
        foreach (string part in parts.Skip(1))
        {
            if (current is not Record record) return null;
            current = record[part];
        }
        return current;
    }

    /// <summary>
    /// Any integer type widens to long; a ulong above long.MaxValue, a non-integer value, or a
    /// missing path gives null.
    /// </summary>
    public long? Integer(string path) => Path(path) switch
    {
        long value => value,
        int value => value,
        ulong value when value <= long.MaxValue => (long)value,
        uint value => value,
        byte value => value,
        sbyte value => value,
        ushort value => value,
        short value => value,
        _ => null,
    };

    /// <summary>
    /// Returns null when the value is missing or is not a string.
    /// </summary>
    public string? Text(string path) => Path(path) as string;
    /// <summary>
    /// An incomplete result ends in " …" after the values that did decode.
    /// </summary>
    public override string ToString() => string.Join(", ", values.Select(value => value.Key + "=" + ValueText.Format(value.Value))) + (complete ? "" : " …");
}

public static class ValueText
{
    /// <summary>
    /// The byte[] arm must stay ahead of the IList arm, since arrays implement IList. Lists show
    /// their first eight items, so a ten-item list ends in ", … 10]". Floats and doubles keep at
    /// most three decimals, so 1.23456 prints as 1.235; types without an arm, such as Vector2, use
    /// their own ToString.
    /// </summary>
    public static string Format(object? value) => value switch
    {
        null => "null",
        string text => "\"" + text + "\"",
        byte[] bytes => $"bytes[{bytes.Length}]",
        Record record => record.ToString(),
        System.Collections.IList list => "[" + string.Join(", ", list.Cast<object?>().Take(8).Select(Format)) + (list.Count > 8 ? $", … {list.Count}" : "") + "]",
        float single => single.ToString("0.###"),
        double dbl => dbl.ToString("0.###"),
        Vector3 vector => $"({vector.X:0.##}, {vector.Y:0.##}, {vector.Z:0.##})",
        _ => value.ToString() ?? "",
    };
}
