/*
 * Writes transport messages and connection events to a binary file after a six-byte header, and
 * reads them back as a lazy sequence in file order. Each record starts with its tick count and a
 * tag byte, 0 for a message and anything else for a connection change, and Read uses that tag to
 * pick the layout. Writes and Dispose lock the same writer, so records from different threads
 * never interleave.
 */
using System.Text;

namespace Zenmelio.Capture;

/// <summary>
/// Records a transcript that can be replayed without a game and without a driver.
/// </summary>
public sealed class CaptureFileWriter : IDisposable
{
    private static readonly byte[] Magic = "LGCAP1"u8.ToArray();
    private readonly BinaryWriter _writer;

    public CaptureFileWriter(string path)
    {
        _writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        _writer.Write(Magic);
    }

    public void Write(TransportMessage message)
    {
        // The lock keeps every field of one record contiguous when several threads write at once.
        lock (_writer)
        {
            _writer.Write(message.Time.Ticks);
            _writer.Write((byte)0);
            _writer.Write((byte)message.Direction);
            _writer.Write((byte)message.Delivery);
            _writer.Write(message.Channel);
            // BinaryWriter prefixes the string with its length, which ReadString uses to read it
            // back.
            _writer.Write(message.ConnectionKey);
            // The length prefix tells Read how many payload bytes follow.
            _writer.Write(message.Payload.Length);
            _writer.Write(message.Payload);
        }
    }

    public void Write(ConnectionEvent change)
    {
        lock (_writer)
        {
            _writer.Write(change.Time.Ticks);
            _writer.Write((byte)1);
            _writer.Write(change.ConnectionKey);
            _writer.Write((byte)change.Change);
        }
    }

    public void Dispose()
    {
        lock (_writer)
        {
            // Taking the lock makes Dispose wait for any record still being written.
            _writer.Dispose();
        }
    }

    /// <summary>Yields the recorded messages and connection changes in order.</summary>
    public static IEnumerable<object> Read(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
        // A short or mismatched header throws on the first enumeration, before any record is
        // yielded.
        if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
        {
            throw new InvalidDataException("Not a Zenmelio capture file.");
        }

        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            object record;
            try
            {
                var time = new DateTime(reader.ReadInt64());

                if (reader.ReadByte() == 0)
                {
                    var direction = (Direction)reader.ReadByte();
                    var delivery = (Delivery)reader.ReadByte();
                    var channel = reader.ReadByte();
                    var key = reader.ReadString();
                    var length = reader.ReadInt32();
                    var payload = reader.ReadBytes(length);
                    // ReadBytes returns fewer bytes at the end of the stream instead of throwing,
                    // so a short payload joins the truncated-record path below.
                    if (payload.Length != length)
                    {
                        throw new EndOfStreamException();
                    }

                    record = new TransportMessage(time, direction, key, delivery, channel, payload);
                }
                else
                {
                    var key = reader.ReadString();
                    record = new ConnectionEvent(time, key, (ConnectionChange)reader.ReadByte());
                }
            }
            catch (EndOfStreamException)
            {
                // A record cut off at the end of the file ends the sequence quietly, keeping every
                // earlier record.
                yield break;
            }

            yield return record;
        }
    }
}
